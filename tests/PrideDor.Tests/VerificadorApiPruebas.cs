/*
 * Runs the built program as a separate dotnet process against a local HTTP listener and checks its
 * exit code and the JSON it posts. The expected codes are 0 when approved, 3 for any other answer
 * including a redirect, and 2 when nothing listens. Each test gets its own listener on a free
 * loopback port. MensajeSegunEstado instead calls VerificadorApi.EnviarAsync in this process and
 * pairs each status with the message it must return.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace PrideDor.Tests;

public class VerificadorApiPruebas
{
    /// <summary>
    /// Its first 16 characters are uppercase, and EquipoAprobadoDevuelve0 expects the posted
    /// challenge in lowercase.
    /// </summary>
    private const string Reto = "0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef";

    // A verification server in the test: it answers Estado to a POST to /EquipoVerificar.ashx and
    // 204 to anything else, so a redirect that were followed would be approved.
    private sealed class Servidor : IDisposable
    {
        private readonly HttpListener oyente = new();
        /// <summary>
        /// PuertoLibre runs as this field is initialised, so each Servidor gets its own port.
        /// </summary>
        public readonly string Direccion = $"http://127.0.0.1:{PuertoLibre()}/EquipoVerificar.ashx";
        public int Estado = 204;
        public string? Cuerpo;

        public Servidor()
        {
            oyente.Prefixes.Add(Direccion[..Direccion.LastIndexOf('/')] + "/");
            oyente.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var contexto = await oyente.GetContextAsync();
                    bool ruta = contexto.Request.HttpMethod == "POST" && contexto.Request.Url!.AbsolutePath == "/EquipoVerificar.ashx";
                    // Keeps only the latest matching body; tests read it after the program has
                    // exited.
                    if (ruta) Cuerpo = await new StreamReader(contexto.Request.InputStream).ReadToEndAsync();
                    contexto.Response.StatusCode = ruta ? Estado : 204;
                    // The relative target /aprobado falls outside the route and would get 204, so
                    // exit code 3 for a 302 shows that the redirect is not followed.
                    if (ruta && Estado == 302) contexto.Response.RedirectLocation = "/aprobado";
                    contexto.Response.Close();
                }
            });
        }

        public void Dispose() => oyente.Close();
    }

    private static int PuertoLibre()
    {
        // Port 0 lets the OS pick an unused port, which is read back and then released for the
        // caller to bind.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    // Starts the built program as a browser would, on a computer with HuellaEquipoPruebas.Uuid.
    private static async Task<int> Ejecutar(string verificacion)
    {
        string uuid = Path.GetTempFileName();
        File.WriteAllText(uuid, HuellaEquipoPruebas.Uuid);
        var inicio = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "solrevex-token://verificar/" + Reto]);
        inicio.Environment["PRIDEDOR_VERIFICACION"] = verificacion;
        inicio.Environment["PRIDEDOR_UUID"] = uuid;
        // Points the machine-id reader at a path that is not created here, so the hash can only
        // come from the UUID file.
        inicio.Environment["PRIDEDOR_MACHINE_ID"] = uuid + ".no";
        using var proceso = Process.Start(inicio)!;
        await proceso.WaitForExitAsync();
        File.Delete(uuid);
        return proceso.ExitCode;
    }

    [Fact]
    public async Task EquipoAprobadoDevuelve0()
    {
        using var servidor = new Servidor();
        Assert.Equal(0, await Ejecutar(servidor.Direccion));
        var json = JsonDocument.Parse(servidor.Cuerpo!).RootElement;
        Assert.Equal(Reto.ToLowerInvariant(), json.GetProperty("reto").GetString());
        Assert.Equal(HuellaEquipoPruebas.HuellaUuid, json.GetProperty("hardwareHash").GetString());
        Assert.Equal("uuid-v1", json.GetProperty("hardwareSource").GetString());
        Assert.Equal("1.0.0", json.GetProperty("clientVersion").GetString());
    }

    [Theory]
    [InlineData(403)]
    [InlineData(200)]
    [InlineData(302)]
    public async Task OtraRespuestaDevuelve3(int estado)
    {
        using var servidor = new Servidor { Estado = estado };
        Assert.Equal(3, await Ejecutar(servidor.Direccion));
    }

    [Fact]
    public async Task SinServidorDevuelve2() => Assert.Equal(2, await Ejecutar($"http://127.0.0.1:{PuertoLibre()}/EquipoVerificar.ashx"));

    [Fact]
    public async Task MensajeSegunEstado()
    {
        using var servidor = new Servidor();
        // EnviarAsync runs in this process, so the server address goes into this process's
        // environment rather than a child's.
        Environment.SetEnvironmentVariable("PRIDEDOR_VERIFICACION", servidor.Direccion);
        foreach (var (estado, mensaje) in new[]
        {
            (204, "Verificación aprobada. Regresa al navegador para iniciar sesión."),
            (403, "El equipo no está autorizado. Regresa al navegador."),
            (410, "El intento venció o ya se usó. Inicia una nueva verificación desde la web."),
            (426, "Actualiza PrideDor desde la página de acceso."),
            (429, "Demasiados intentos. Espera antes de volver a verificar."),
            (404, "La ruta de verificación aún no está disponible en el servidor."),
            (500, "El servidor no pudo verificar el equipo. Regresa al navegador.")
        })
        {
            // Changing Estado between the sequential calls reuses one listener for all seven
            // statuses.
            servidor.Estado = estado;
            Assert.Equal((estado, mensaje), await VerificadorApi.EnviarAsync(Reto, HuellaEquipoPruebas.HuellaUuid, CancellationToken.None));
        }
    }
}
