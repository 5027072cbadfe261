using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;

namespace CybeTia.Services;

/// <summary>
/// El reinicio que pide el panel, aislado en una clase para poder cubrirlo: levantar la web
/// para probarlo toma el 5050, que el servicio ya tiene tomado.
/// </summary>
public sealed class ReinicioDelServicio
{
    /// <summary>Entre dos pedidos</summary>
    public static readonly TimeSpan EsperaMinimaEntrePedidos = TimeSpan.FromSeconds(30);

    private readonly ILogger<ReinicioDelServicio> _log;
    private readonly OpcionesPuente _cfg;
    private readonly Func<bool> _esServicio;
    private readonly Action _salir;
    private readonly Action _detener;
    private readonly TimeProvider _reloj;
    private readonly TimeSpan _demora;
    private readonly object _candado = new();
    private DateTimeOffset _ultimoPedido = DateTimeOffset.MinValue;

    public ReinicioDelServicio(
        IOptions<OpcionesPuente> opciones,
        ILogger<ReinicioDelServicio> log,
        Func<bool>? esServicio = null,
        Action? salir = null,
        Action? detener = null,
        TimeProvider? reloj = null,
        TimeSpan? demora = null)
    {
        _log = log;
        _cfg = opciones.Value;
        _esServicio = esServicio ?? WindowsServiceHelpers.IsWindowsService;
        // By default a restart ends the process with exit code 1, so the Windows Service recovery
        // settings can start it again; the log is flushed first so the last lines are kept.
        _salir = salir ?? (() => { Log.CloseAndFlush(); Environment.Exit(1); });
        // By default a stop only flushes the log; it does not end the process.
        _detener = detener ?? (() => Log.CloseAndFlush());
        _reloj = reloj ?? TimeProvider.System;
        _demora = demora ?? TimeSpan.FromMilliseconds(800);
    }

    public ResultadoDeReinicio Solicitar(string origen) => Pedir(origen, "Reinicio", _salir);

    public ResultadoDeReinicio SolicitarParada(string origen) => Pedir(origen, "Parada", _detener);

    private ResultadoDeReinicio Pedir(string origen, string que, Action accion)
    {
        // Checking the setting and whether this is a service before the lock means a rejected
        // request never uses up the 30 s window.
        if (!_cfg.PermitirReinicioDesdeElPanel) return ResultadoDeReinicio.Deshabilitado;
        if (!_esServicio()) return ResultadoDeReinicio.NoEsServicio;

        lock (_candado)
        {
            var ahora = _reloj.GetUtcNow();
            // The window is shared by restarts and stops: a stop inside the 30 s after a restart
            // returns Reciente.
            if (ahora - _ultimoPedido < EsperaMinimaEntrePedidos) return ResultadoDeReinicio.Reciente;
            _ultimoPedido = ahora;
        }

        _log.LogWarning("{Que} del servicio pedida desde {Origen}", que, origen);

        // En segundo plano: la respuesta tiene que llegar antes de salir o no se entera el operador.
        _ = Task.Run(async () =>
        {
            // The delay lets the HTTP response be written before the action runs; 800 ms by
            // default.
            await Task.Delay(_demora);
            accion();
        });

        return ResultadoDeReinicio.Aceptado;
    }
}
