/*
 * Tests the license verifier end to end by signing licenses with a test RSA key, writing them to a
 * per-test temporary folder and validating them against a fixed date and this machine's
 * fingerprint. Helpers build a default license, write it under the startup guard's file name and
 * run the verifier with the public half of the key. The cases cover acceptance, the order of
 * rejection reasons, wildcard modules, SLC warnings, key-loading failures and fingerprint
 * formatting.
 */
using System.Security.Cryptography;
using Licenciamiento.Nucleo;

namespace Licenciamiento.Nucleo.Tests;

public sealed class VerificadorDeLicenciaTests : IDisposable
{
    /// <summary>
    /// Shared by every test; licenses are signed with its private half.
    /// </summary>
    private static readonly RSA _clave = RSA.Create(3072);
    /// <summary>
    /// Injected as the verifier's clock so expiry checks do not depend on the real date.
    /// </summary>
    private static readonly DateTimeOffset _hoy = new(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each test instance gets its own folder, which Dispose deletes recursively.
    /// </summary>
    private readonly string _carpeta = Directory.CreateTempSubdirectory("lic-").FullName;
    private readonly string _huella = HuellaDeMaquina.Calcular().Huella;

    public void Dispose() => Directory.Delete(_carpeta, true);

    /// <summary>
    /// Passed as a key factory; it imports only the public key info, so the verifier never receives
    /// private parameters.
    /// </summary>
    private static RSA ClavePublica()
    {
        var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(_clave.ExportSubjectPublicKeyInfo(), out _);
        return rsa;
    }

    private string Escribir(string contenido)
    {
        // Always the same file name, so each call overwrites the previous license; every write is
        // validated before the next one.
        string ruta = Path.Combine(_carpeta, GuardiaDeArranque.NombreArchivo);
        File.WriteAllText(ruta, contenido);
        return ruta;
    }

    /// <summary>
    /// Defaults to this machine's fingerprint, no expiry and the single module "CybeTia".
    /// </summary>
    private Licencia Nueva(string? huella = null, DateTimeOffset? vence = null, params string[] modulos) => new()
    {
        Cliente = "Cliente de prueba",
        Huella = huella ?? _huella,
        Emitida = _hoy,
        Vence = vence,
        Modulos = modulos.Length == 0 ? ["CybeTia"] : modulos
    };

    /// <summary>
    /// Always asks for module "CybeTia"; the optional SLC provider is handed straight to the
    /// verifier.
    /// </summary>
    private ResultadoDeValidacion Validar(string ruta, Func<string?>? slc = null) =>
        new VerificadorDeLicencia(ClavePublica, () => _hoy, slc).Validar(ruta, "CybeTia");

    [Fact]
    public void UnaLicenciaFirmadaParaEstaMaquinaEsValida()
    {
        // Con saltos de línea alrededor, como la deja un editor.
        string ruta = Escribir("\n" + FormatoDeLicencia.Serializar(Nueva(vence: _hoy.AddDays(1)), _clave) + "\r\n");

        var r = Validar(ruta);

        Assert.True(r.EsValida, r.Detalle);
        Assert.Equal(MotivoDeRechazo.Ninguno, r.Motivo);
        Assert.Equal("Cliente de prueba", r.Licencia!.Cliente);
        Assert.Null(r.Advertencia);
    }

    [Fact]
    public void CadaRechazoSeInformaEnElOrdenDelVerificador()
    {
        // Same length and hex shape as a real fingerprint but different from this machine's.
        string ajena = new('a', 64);
        using var otra = RSA.Create(2048);
        string firmada = FormatoDeLicencia.Serializar(Nueva(), _clave);
        // Takes the first dot-separated part of the "Otro" license and the second part of the
        // valid one, so the signature does not cover the content.
        string alterada = FormatoDeLicencia.Serializar(Nueva(modulos: "Otro"), _clave).Split('.')[0] + "." + firmada.Split('.')[1];

        Assert.Equal(MotivoDeRechazo.ArchivoNoEncontrado, Validar(Path.Combine(_carpeta, "no.lic")).Motivo);
        Assert.Equal(MotivoDeRechazo.FirmaInvalida, Validar(Escribir(alterada)).Motivo);
        Assert.Equal(MotivoDeRechazo.FirmaInvalida, Validar(Escribir(FormatoDeLicencia.Serializar(Nueva(), otra))).Motivo);
        Assert.Equal(MotivoDeRechazo.FirmaInvalida, Validar(Escribir("sin-punto")).Motivo);
        // Otra huella, vencida y sin el módulo: gana la huella, luego el vencimiento.
        Assert.Equal(MotivoDeRechazo.HuellaNoCoincide,
            Validar(Escribir(FormatoDeLicencia.Serializar(Nueva(ajena, _hoy.AddDays(-1), "Otro"), _clave))).Motivo);
        // Right machine, expired and without the module: expiry wins over the module check.
        Assert.Equal(MotivoDeRechazo.Vencida,
            Validar(Escribir(FormatoDeLicencia.Serializar(Nueva(vence: _hoy.AddDays(-1), modulos: "Otro"), _clave))).Motivo);
        Assert.Equal(MotivoDeRechazo.ModuloNoHabilitado,
            Validar(Escribir(FormatoDeLicencia.Serializar(Nueva(modulos: "Otro"), _clave))).Motivo);
        // Cada rechazo lleva la huella de esta máquina para pedir una licencia nueva.
        Assert.Equal(_huella, Validar(Path.Combine(_carpeta, "no.lic")).HuellaActual);
    }

    [Fact]
    public void ElComodinHabilitaCualquierModuloYLaHuellaNoDistingueMayusculas()
    {
        // Uppercase fingerprint, no expiry and the "*" module must still validate.
        var r = Validar(Escribir(FormatoDeLicencia.Serializar(Nueva(_huella.ToUpperInvariant(), null, "*"), _clave)));

        Assert.True(r.EsValida, r.Detalle);
    }

    [Fact]
    public void UnSlcDistintoSoloAdvierte()
    {
        var lic = Nueva();
        lic.SlcObservado = "SLC-1";
        string ruta = Escribir(FormatoDeLicencia.Serializar(lic, _clave));

        var distinto = Validar(ruta, () => "SLC-2");
        // A whitespace-only SLC produces no warning.
        var vacio = Validar(ruta, () => " ");

        Assert.True(distinto.EsValida);
        Assert.Contains("SLC-2", distinto.Advertencia);
        Assert.Null(vacio.Advertencia);
    }

    [Fact]
    public void UnaClaveQueNoCargaEsFirmaInvalida()
    {
        string ruta = Escribir(FormatoDeLicencia.Serializar(Nueva(), _clave));

        // The key factory throws; the verifier reports this as an invalid signature and keeps the
        // exception message in Detalle.
        var r = new VerificadorDeLicencia(() => throw new CryptographicException("rota")).Validar(ruta, "CybeTia");

        Assert.Equal(MotivoDeRechazo.FirmaInvalida, r.Motivo);
        Assert.Contains("rota", r.Detalle);
    }

    [Fact]
    public void LaClaveDelFabricanteRechazaUnaLicenciaQueNoFirmo()
    {
        string ruta = Escribir(FormatoDeLicencia.Serializar(Nueva(), _clave));

        // The guard checks with its own built-in key, not the test key, so the signature fails.
        var r = GuardiaDeArranque.Verificar("CybeTia", ruta);

        Assert.Equal(MotivoDeRechazo.FirmaInvalida, r.Motivo);
    }

    [Fact]
    public void LaHuellaSeFormateaEnBloquesDeCuatro()
    {
        // Uppercases and groups by four, leaving a shorter last group; already formatted input
        // comes back unchanged.
        Assert.Equal("A1B2-C3D4-E5", HuellaDeMaquina.Formatear("a1b2c3d4e5"));
        Assert.Equal("A1B2-C3D4-E5", HuellaDeMaquina.Formatear("A1B2-C3D4-E5"));
        Assert.Matches("^[0-9a-f]{64}$", _huella);
    }
}
