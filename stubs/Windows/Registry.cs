// Stand-in for Windows' registry (Microsoft.Win32), compiled into PrideDor on every OS but Windows.
// HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography holds MachineGuid, which is the text of Linux's
// /etc/machine-id; PRIDEDOR_MACHINE_ID names another file to read instead.
using System;
using System.IO;

namespace Microsoft.Win32;

internal enum RegistryHive
{
    LocalMachine
}

internal enum RegistryView
{
    Registry32,
    Registry64
}

internal sealed class RegistryKey : IDisposable
{
    private const string Cryptography = @"SOFTWARE\Microsoft\Cryptography";
    private readonly string nombre;

    private RegistryKey(string nombre) => this.nombre = nombre;

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view) => new("");

    public RegistryKey? OpenSubKey(string name, bool writable) =>
        nombre == "" && string.Equals(name, Cryptography, StringComparison.OrdinalIgnoreCase) ? new(Cryptography) : null;

    // No value when the file is absent.
    public object? GetValue(string name)
    {
        string ruta = Environment.GetEnvironmentVariable("PRIDEDOR_MACHINE_ID") ?? "/etc/machine-id";
        return nombre == Cryptography && name == "MachineGuid" && File.Exists(ruta) ? File.ReadAllText(ruta).Trim() : null;
    }

    public void Dispose()
    {
    }
}
