/*
 * Checks the entry point's exit code for bad arguments, challenge-link parsing, and the hardware
 * hash from HuellaEquipo.Leer. The hash tests point PRIDEDOR_UUID and PRIDEDOR_MACHINE_ID at files
 * in a per-instance temporary folder and compare the result with fixed SHA-256 hex strings. The
 * folder is deleted after each test.
 */
using Xunit;

namespace PrideDor.Tests;

public class ActivacionPruebas
{
    private static readonly string Reto = new('a', 64);

    /// <summary>
    /// Invokes the assembly's entry point through reflection, passing the arguments as its string
    /// array, and unboxes the int exit code.
    /// </summary>
    private static int Ejecutar(params string[] args) => (int)typeof(Program).Assembly.EntryPoint!.Invoke(null, [args])!;

    [Fact]
    public void ArgumentosOEnlaceInvalidosDevuelven1()
    {
        // Each call expects exit code 1: no argument, an extra argument, another scheme, a
        // 63-character challenge, and a trailing slash.
        Assert.Equal(1, Ejecutar());
        Assert.Equal(1, Ejecutar("solrevex-token://verificar/" + Reto, "otro"));
        Assert.Equal(1, Ejecutar("otro-token://verificar/" + Reto));
        Assert.Equal(1, Ejecutar("solrevex-token://verificar/" + Reto[1..]));
        Assert.Equal(1, Ejecutar("solrevex-token://verificar/" + Reto + "/"));
    }

    [Fact]
    public void RetoEnMayusculasSeTomaEnMinusculas()
    {
        Assert.True(Activacion.TryParse("solrevex-token://verificar/" + Reto.ToUpperInvariant(), out string? reto));
        Assert.Equal(Reto, reto);
    }
}

// The stand-in for WMI and the registry reads the files that PRIDEDOR_UUID and PRIDEDOR_MACHINE_ID
// name; the expected hashes were worked out with sha256sum.
public class HuellaEquipoPruebas : IDisposable
{
    internal const string Uuid = "4C4C4544-0042-3510-8051-B4C04F565A31";
    internal const string HuellaUuid = "e921253b04115ae8410ee47a019074af9b5e991e2a2ea0da78ba494e45fddf68";
    private const string HuellaMachineGuid = "c621b2109f1e6fde25bafdf5e2ebd2e3c01ffc5d6bca95d75b6f4b14ccf201ad";

    private readonly string carpeta = Directory.CreateTempSubdirectory().FullName;

    // A null text leaves the file absent.
    private string Leer(string? uuid, string? machineId)
    {
        // Both variables are set even when the text is null, so the reader looks at a path with no
        // file rather than falling back to its default system file. These variables are
        // process-wide and stay set after the call.
        foreach (var (variable, texto) in new[] { ("PRIDEDOR_UUID", uuid), ("PRIDEDOR_MACHINE_ID", machineId) })
        {
            string ruta = Path.Combine(carpeta, variable);
            if (texto is not null) File.WriteAllText(ruta, texto + "\n");
            Environment.SetEnvironmentVariable(variable, ruta);
        }
        return HuellaEquipo.Leer();
    }

    [Fact]
    public void UuidValidoDaLaHuellaDelUuid() => Assert.Equal(HuellaUuid, Leer(Uuid, "0123456789abcdef0123456789abcdef"));

    /// <summary>
    /// Each of these UUID texts, like an absent file, is expected to be rejected, so the hash comes
    /// from the machine-id text instead.
    /// </summary>
    [Theory]
    [InlineData("03000200-0400-0500-0006-000700080009")]
    [InlineData("00020003-0004-0005-0006-000700080009")]
    [InlineData("ffffffff-ffff-ffff-ffff-ffffffffffff")]
    [InlineData("00000000-0000-0000-0000-000000000000")]
    [InlineData(null)]
    public void SinUuidValidoUsaMachineGuid(string? uuid) => Assert.Equal(HuellaMachineGuid, Leer(uuid, "0123456789abcdef0123456789abcdef"));

    [Fact]
    public void SinUuidNiMachineGuidFalla() => Assert.Throws<InvalidOperationException>(() => Leer(null, null));

    public void Dispose() => Directory.Delete(carpeta, true);
}
