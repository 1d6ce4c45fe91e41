// Stand-in for the verification server, a sign-in service, so PrideDor can be tried on this machine.
// Usage: VerificacionServidor <port> [authorized hardwareHash ...]. It listens on 127.0.0.1 and
// answers a POST to /EquipoVerificar.ashx with 410 when the challenge was already seen, else 204
// when the hardwareHash is authorized, else 403; anything else gets 404. It runs until stopped.
using System.Net;
using System.Text.Json;

var autorizados = args[1..].ToHashSet();
var vistos = new HashSet<string?>();
using var oyente = new HttpListener();
oyente.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
oyente.Start();
Console.WriteLine($"Escuchando en http://127.0.0.1:{args[0]}/EquipoVerificar.ashx");
while (true)
{
    var contexto = oyente.GetContext();
    int estado = 404;
    string? huella = null, reto = null;
    if (contexto.Request.HttpMethod == "POST" && contexto.Request.Url!.AbsolutePath == "/EquipoVerificar.ashx")
    {
        using var json = JsonDocument.Parse(contexto.Request.InputStream);
        reto = json.RootElement.GetProperty("reto").GetString();
        huella = json.RootElement.GetProperty("hardwareHash").GetString();
        estado = !vistos.Add(reto) ? 410 : autorizados.Contains(huella!) ? 204 : 403;
    }
    Console.WriteLine($"{estado} hardwareHash={huella} reto={reto}");
    contexto.Response.StatusCode = estado;
    contexto.Response.Close();
}
