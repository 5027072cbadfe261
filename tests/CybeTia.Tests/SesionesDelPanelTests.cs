/*
 * Covers panel login sessions against a fake validator. It checks eight-hour token lifetime and
 * per-source lockout after failed attempts. It checks an allow list that falls back to the
 * configured VMS user when empty. It checks the outcomes when the validator has no server or no
 * user is configured. The validator counts its calls, so a test can check how many attempts
 * reached it.
 */
using CybeTia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CybeTia.Tests;

public sealed class SesionesDelPanelTests
{
    /// <summary>Milestone de la prueba: "operador"/"clave" y "otro"/"clave" valen; null es sin servidor.</summary>
    private sealed class Validador : IValidadorDeUsuario
    {
        public bool SinServidor { get; set; }
        public int Consultas { get; private set; }
        public Task<bool?> ValidarAsync(string usuario, string clave, CancellationToken ct = default)
        {
            Consultas++;
            // A null result stands for no server. Otherwise only the password "clave" is valid,
            // for "operador" or "otro" in any letter case.
            return Task.FromResult<bool?>(SinServidor ? null : clave == "clave" && usuario.ToLowerInvariant() is "operador" or "otro");
        }
    }

    private readonly RelojFijo _reloj = new();
    private readonly Validador _validador = new();

    /// <summary>
    /// With an empty allow list, the configured VMS user is the one allowed. With neither set,
    /// login reports SinUsuarioConfigurado.
    /// </summary>
    private SesionesDelPanel Sesiones(string[] permitidos, string? usuarioDelVms = null) => new(
        Options.Create(new OpcionesPanel { UsuariosPermitidos = permitidos, HorasDeSesion = 8 }),
        Options.Create(new OpcionesMipHelper { Usuario = usuarioDelVms }),
        _validador, NullLogger<SesionesDelPanel>.Instance, _reloj);

    [Fact]
    public async Task UnaSesionValeHastaQueVenceOSeCierra()
    {
        var s = Sesiones([], usuarioDelVms: "operador");

        // The user name is trimmed but keeps its letter case, so UsuarioDe returns "Operador".
        var (resultado, token) = await s.IniciarAsync(" Operador ", "clave", "10.0.0.9");
        var (_, otro) = await s.IniciarAsync("operador", "clave", "10.0.0.9");
        // At 7.9 hours the token is still valid. Another 0.2 hours passes the eight-hour limit, so
        // the first token expires on its own while the second is closed explicitly.
        _reloj.Ahora += TimeSpan.FromHours(7.9);
        var antes = s.UsuarioDe(token);
        _reloj.Ahora += TimeSpan.FromHours(0.2);
        s.Cerrar(otro);

        Assert.Equal(ResultadoDeLogin.Ok, resultado);
        Assert.Equal("Operador", antes);
        Assert.Null(s.UsuarioDe(token));
        Assert.Null(s.UsuarioDe(otro));
    }

    [Fact]
    public async Task CincoFallosBloqueanEseOrigenDosMinutosAunConLaClaveBuena()
    {
        var s = Sesiones(["operador"]);
        for (var i = 0; i < 5; i++)
            Assert.Equal(ResultadoDeLogin.Rechazado, (await s.IniciarAsync("operador", "mala", "10.0.0.9")).Resultado);

        var bloqueado = await s.IniciarAsync("operador", "clave", "10.0.0.9");
        var otroOrigen = await s.IniciarAsync("operador", "clave", "10.0.0.8");
        _reloj.Ahora += TimeSpan.FromMinutes(2);
        var despues = await s.IniciarAsync("operador", "clave", "10.0.0.9");

        Assert.Equal(ResultadoDeLogin.Bloqueado, bloqueado.Resultado);
        Assert.Equal(ResultadoDeLogin.Ok, otroOrigen.Resultado);
        Assert.Equal(ResultadoDeLogin.Ok, despues.Resultado);
        Assert.Equal(7, _validador.Consultas);
    }

    [Fact]
    public async Task UnUsuarioValidoFueraDeLaListaNoEntraYCuentaComoFallo()
    {
        var s = Sesiones(["operador"]);
        // A valid user outside the allow list is refused and counts as a failure. That fifth
        // failure locks the source, even for an allowed user.
        for (var i = 0; i < 4; i++) await s.IniciarAsync("otro", "clave", "10.0.0.9");

        var noPermitido = await s.IniciarAsync("otro", "clave", "10.0.0.9");
        var bloqueado = await s.IniciarAsync("operador", "clave", "10.0.0.9");

        Assert.Equal((ResultadoDeLogin.NoPermitido, (string?)null), noPermitido);
        Assert.Equal(ResultadoDeLogin.Bloqueado, bloqueado.Resultado);
    }

    [Fact]
    public async Task SinServidorOSinUsuarioConfiguradoNoSeAbreSesionNiSeCuentaFallo()
    {
        var sinLista = Sesiones([]);
        var s = Sesiones(["operador"]);
        _validador.SinServidor = true;

        var sinUsuario = await sinLista.IniciarAsync("operador", "clave", "10.0.0.9");
        // Five attempts without a server do not count toward the lockout, so the good attempt
        // afterwards succeeds.
        for (var i = 0; i < 5; i++)
            Assert.Equal(ResultadoDeLogin.SinServidor, (await s.IniciarAsync("operador", "clave", "10.0.0.9")).Resultado);
        _validador.SinServidor = false;

        Assert.Equal(ResultadoDeLogin.SinUsuarioConfigurado, sinUsuario.Resultado);
        Assert.Equal(ResultadoDeLogin.Ok, (await s.IniciarAsync("operador", "clave", "10.0.0.9")).Resultado);
    }
}
