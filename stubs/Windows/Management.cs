// Stand-in for Windows' WMI (the System.Management package), compiled into PrideDor on every OS but
// Windows. It answers the one query that HuellaEquipo makes, Win32_ComputerSystemProduct, with the
// firmware's system UUID as Linux shows it; PRIDEDOR_UUID names another file to read instead.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management;

internal class ManagementException : Exception
{
}

internal sealed class EnumerationOptions
{
    public TimeSpan Timeout { get; set; }
}

internal sealed class ManagementObjectSearcher : IDisposable
{
    public ManagementObjectSearcher(string scope, string query)
    {
    }

    public EnumerationOptions Options { get; } = new();

    // One row when the file is there, none when it is absent; a file that may not be read throws
    // UnauthorizedAccessException, as reading it does.
    public ManagementObjectCollection Get()
    {
        string ruta = Environment.GetEnvironmentVariable("PRIDEDOR_UUID") ?? "/sys/class/dmi/id/product_uuid";
        var filas = new List<ManagementObject>();
        if (File.Exists(ruta))
            filas.Add(new ManagementObject(File.ReadAllText(ruta).Trim()));
        return new ManagementObjectCollection(filas);
    }

    public void Dispose()
    {
    }
}

internal sealed class ManagementObjectCollection(List<ManagementObject> filas) : IEnumerable, IDisposable
{
    public IEnumerator GetEnumerator() => filas.GetEnumerator();

    public void Dispose()
    {
    }
}

internal sealed class ManagementObject(string uuid) : IDisposable
{
    public object? this[string propiedad] => propiedad == "UUID" ? uuid : null;

    public void Dispose()
    {
    }
}
