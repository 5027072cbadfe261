namespace CybeTia.Services;

using System.Collections.Concurrent;
using Microsoft.Extensions.Options;

/// <summary>
/// Sesiones del panel. Nada persiste: al reiniciar el puente se rehace el login. La contraseña nunca se guarda; solo
/// el token aleatorio que ir&aacute; en la cookie, con su vencimiento.
/// </summary>
public sealed class SesionesDelPanel
{
    private readonly IOptions<OpcionesPanel> _panel;
    private readonly IOptions<OpcionesMipHelper> _mip;
    private readonly IValidadorDeUsuario _validador;
    private readonly ILogger<SesionesDelPanel> _log;
    private readonly TimeProvider _reloj;

    /// <summary>
    /// The key is the random cookie token, and the value holds the user and the expiry time.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Usuario, DateTimeOffset Vence)> _sesiones = new();
    /// <summary>
    /// Failures are counted per origin. The count is only cleared by a successful login, not when
    /// the window runs out.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Fallas, DateTimeOffset Hasta)> _fallas = new();

    private const int FallasParaBloquear = 5;
    private static readonly TimeSpan Bloqueo = TimeSpan.FromMinutes(2);

    public SesionesDelPanel(
        IOptions<OpcionesPanel> panel,
        IOptions<OpcionesMipHelper> mip,
        IValidadorDeUsuario validador,
        ILogger<SesionesDelPanel> log,
        TimeProvider? reloj = null)
    {
        _panel = panel;
        _mip = mip;
        _validador = validador;
        _log = log;
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <summary>Los usuarios que pueden entrar: lo configurado, o en su defecto el de Milestone.</summary>
    public IReadOnlyList<string> Permitidos()
    {
        var lista = _panel.Value.UsuariosPermitidos.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        if (lista.Count == 0 && !string.IsNullOrWhiteSpace(_mip.Value.Usuario))
        {
            lista.Add(_mip.Value.Usuario);
        }

        return lista;
    }

    /// <summary>
    /// Comprueba las credenciales y, si valen, abre una sesión. El token va en la cookie y la contraseña no se guarda
    /// en ningún sitio.
    /// </summary>
    public async Task<(ResultadoDeLogin Resultado, string? Token)> IniciarAsync(
        string? usuario,
        string? clave,
        string origen,
        CancellationToken ct = default)
    {
        var ahora = _reloj.GetUtcNow();

        // Lo primero, antes que la configuración: tambin corta el sondeo de una credencial inválida
        if (_fallas.TryGetValue(origen, out var bloqueo) && bloqueo.Fallas >= FallasParaBloquear && ahora < bloqueo.Hasta)
        {
            return (ResultadoDeLogin.Bloqueado, null);
        }

        var permitidos = Permitidos();
        if (permitidos.Count == 0)
        {
            return (ResultadoDeLogin.SinUsuarioConfigurado, null);
        }

        // A missing user or password is rejected before Milestone is asked, and it is not counted
        // as a failure.
        if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrEmpty(clave))
        {
            return (ResultadoDeLogin.Rechazado, null);
        }

        var nombre = usuario.Trim();
        var valido = await _validador.ValidarAsync(nombre, clave, ct);
        // When no server is reachable, the failure count stays unchanged.
        if (valido is null)
        {
            return (ResultadoDeLogin.SinServidor, null);
        }

        // Allowed names are compared case-insensitively, after the input has been trimmed.
        if (valido == false || !permitidos.Contains(nombre, StringComparer.OrdinalIgnoreCase))
        {
            // Cuenta también a los usuarios que Milestone sí reconoce, pero que el panel no deja entrar.
            var fallasSeguidas = _fallas.AddOrUpdate(
                origen,
                (1, ahora + Bloqueo),
                (_, v) => (v.Fallas + 1, ahora + Bloqueo));

            _log.LogWarning("Inicio de sesion rechazado en el panel: usuario {Usuario} desde {Origen} ({Fallas} seguidas)", nombre, origen, fallasSeguidas.Fallas);
            return (valido == false ? ResultadoDeLogin.Rechazado : ResultadoDeLogin.NoPermitido, null);
        }

        _fallas.TryRemove(origen, out _);
        // 32 random bytes give a 64-character hex token.
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // The session lasts at least one hour. For example, HorasDeSesion set to 0 or a negative
        // value still gives one hour.
        _sesiones[token] = (nombre, ahora.AddHours(Math.Max(1, _panel.Value.HorasDeSesion)));

        _log.LogInformation("Sesion iniciada en el panel: {Usuario} desde {Origen}", nombre, origen);
        return (ResultadoDeLogin.Ok, token);
    }

    /// <summary>Quien es con ese token, o <c>null</c> si no hay sesion o vencio.</summary>
    public string? UsuarioDe(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_sesiones.TryGetValue(token, out var sesion))
        {
            return null;
        }

        if (_reloj.GetUtcNow() < sesion.Vence)
        {
            return sesion.Usuario;
        }

        // An expired session is only removed when it is looked up. Tokens that are never presented
        // again stay in memory.
        _sesiones.TryRemove(token, out _);
        return null;
    }

    public void Cerrar(string? token)
    {
        if (!string.IsNullOrEmpty(token))
        {
            _sesiones.TryRemove(token, out _);
        }
    }
}
