/*
 * Validates one link argument, hashes a hardware identifier for the machine and posts both to a
 * verification endpoint, then turns the result into an exit code. Main parses the link through
 * Activacion. Verificar then reads the fingerprint from HuellaEquipo on a worker thread and sends
 * it through VerificadorApi. Exit codes: 0 for a 204 response, 1 for bad arguments, 2 for any
 * exception, 3 for any other status.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrideDor;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        string? reto = null;
        // With no arguments reto stays null, so the last check also returns 1.
        if (args.Length > 1 || args.Length == 1 && !Activacion.TryParse(args[0], out reto) || reto is null)
            return 1;
        // Any exception, including a fingerprint timeout or a network failure, becomes exit code
        // 2.
        try { return Verificar(reto).GetAwaiter().GetResult(); }
        catch (Exception) { return 2; }
    }

    private static async Task<int> Verificar(string reto)
    {
        // WaitAsync throws TimeoutException after 12 seconds, but the hardware read keeps running
        // on its thread.
        string huella = await Task.Run(HuellaEquipo.Leer).WaitAsync(TimeSpan.FromSeconds(12)).ConfigureAwait(false);
        var (estado, _) = await VerificadorApi.EnviarAsync(reto, huella, CancellationToken.None).ConfigureAwait(false);
        // Only 204 counts as approval, and the message from EnviarAsync is discarded here.
        return estado == (int)HttpStatusCode.NoContent ? 0 : 3;
    }
}

internal static class VerificadorApi
{
    /// <summary>
    /// When the environment variable is set, it replaces the built-in endpoint. It is read once,
    /// when the class is first used.
    /// </summary>
    private static readonly Uri Endpoint = new(Environment.GetEnvironmentVariable("PRIDEDOR_VERIFICACION") ?? "https://verificacion.example/EquipoVerificar.ashx");
    /// <summary>
    /// Redirects are not followed, so a 3xx response comes back as is, gets the generic message and
    /// gives exit code 3.
    /// </summary>
    private static readonly HttpClient Cliente = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    public static async Task<(int Estado, string Mensaje)> EnviarAsync(string reto, string huella, CancellationToken cancelar)
    {
        // Drops build metadata after '+', so "1.2.0+abc" becomes "1.2.0". Without the attribute
        // the chain is null and "0.1.0" is sent.
        string version = typeof(VerificadorApi).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "0.1.0";
        using var solicitud = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = JsonContent.Create(new
            {
                reto,
                hardwareHash = huella,
                hardwareSource = "uuid-v1",
                clientVersion = version
            })
        };
        // Only the headers are awaited, because the result depends on the status code alone.
        using var respuesta = await Cliente.SendAsync(solicitud, HttpCompletionOption.ResponseHeadersRead, cancelar);
        string mensaje = respuesta.StatusCode switch
        {
            HttpStatusCode.NoContent => "Verificación aprobada. Regresa al navegador para iniciar sesión.",
            HttpStatusCode.Forbidden => "El equipo no está autorizado. Regresa al navegador.",
            HttpStatusCode.Gone => "El intento venció o ya se usó. Inicia una nueva verificación desde la web.",
            HttpStatusCode.UpgradeRequired => "Actualiza PrideDor desde la página de acceso.",
            HttpStatusCode.TooManyRequests => "Demasiados intentos. Espera antes de volver a verificar.",
            HttpStatusCode.NotFound => "La ruta de verificación aún no está disponible en el servidor.",
            _ => "El servidor no pudo verificar el equipo. Regresa al navegador."
        };
        return ((int)respuesta.StatusCode, mensaje);
    }
}

// Recibe el enlace del protocolo pridedor y no usa el navegador ni el portapapeles.
internal static class Activacion
{
    public static bool TryParse(string enlace, out string? reto)
    {
        // \A and \z make the whole argument match: scheme, host and exactly 64 hex digits.
        // IgnoreCase also accepts an upper-case scheme.
        var r = Regex.Match(enlace, @"\Asolrevex-token://verificar/([0-9a-fA-F]{64})\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Upper-case digits are lower-cased, so the server gets one form of the challenge.
        reto = r.Success ? r.Groups[1].Value.ToLowerInvariant() : null;
        return r.Success;
    }
}

internal static class HuellaEquipo
{
    private static readonly Guid TodosF = new("ffffffff-ffff-ffff-ffff-ffffffffffff");
    private static readonly Guid Generico1 = new("03000200-0400-0500-0006-000700080009");
    private static readonly Guid Generico2 = new("00020003-0004-0005-0006-000700080009");

    public static string Leer()
    {
        Exception? errorUuid = null;
        // Only the listed exception types lead to the MachineGuid fallback. Any other exception
        // escapes Leer.
        try
        {
            // A null result (no usable row) falls through to MachineGuid without recording an
            // error.
            if (LeerUuid() is { } uuid) return CalcularHuella("solrevex/uuid/v1:", uuid);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Management.ManagementException or
                                       System.Runtime.InteropServices.COMException or System.Security.SecurityException or
                                       TimeoutException)
        { errorUuid = e; }

        try
        {
            Guid guid = LeerMachineGuid();
            return CalcularHuella("solrevex/machineguid/v1:", guid);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.IO.IOException or
                                       System.Security.SecurityException or InvalidOperationException)
        {
            // If both reads threw, both errors are kept in an AggregateException. If LeerUuid only
            // returned null, just the registry error is wrapped.
            throw new InvalidOperationException("No se pudo obtener un UUID ni un MachineGuid válido.", errorUuid is null ? e : new AggregateException(errorUuid, e));
        }
    }

    private static Guid? LeerUuid()
    {
        using var buscador = new System.Management.ManagementObjectSearcher(@"root\CIMV2", "SELECT UUID FROM Win32_ComputerSystemProduct");
        // The WMI query is capped at 8 seconds, inside the 12 seconds the caller waits.
        buscador.Options.Timeout = TimeSpan.FromSeconds(8);
        using var resultados = buscador.Get();
        foreach (System.Management.ManagementObject fila in resultados)
        using (fila)
        {
            // The first row whose UUID is valid and not one of the two fixed GUIDs wins.
            if (Guid.TryParse(fila["UUID"] as string, out Guid uuid) && EsValido(uuid) && uuid != Generico1 && uuid != Generico2)
                return uuid;
        }
        return null; // Devuelve F/F o un UUID genérico; entonces useremos MachineGuid.
    }

    private static Guid LeerMachineGuid()
    {
        // The 64-bit view on a 64-bit OS makes a 32-bit process read the real key, not a
        // redirected one.
        var vista = Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32;
        using var máquina = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, vista);
        using var clave = máquina.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
        // A missing key leaves clave null, so TryParse fails and the same exception is thrown.
        if (!Guid.TryParse(clave?.GetValue("MachineGuid") as string, out Guid guid) || !EsValido(guid))
            throw new InvalidOperationException("MachineGuid no está disponible o es inválido.");
        return guid;
    }

    private static bool EsValido(Guid id) => id != Guid.Empty && id != TodosF;
    /// <summary>
    /// The prefix separates the two sources, so the same GUID hashes differently under each.
    /// SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters.
    /// </summary>
    private static string CalcularHuella(string prefijo, Guid id) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(prefijo + id.ToString("D"))));
}
