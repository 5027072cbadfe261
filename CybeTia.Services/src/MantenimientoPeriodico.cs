using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CybeTia.Services;

/// <summary>Lo que hizo una vuelta del mantenimiento.</summary>
public sealed record ReporteDeMantenimiento(DateTimeOffset Momento, int CamarasRetiradas, IReadOnlyList<string> CamarasOlvidadas, string? Error);

/// <summary>
/// Cada cierto tiempo retira el rastro de las camaras quitadas del inventario y olvida los slots de
/// las que faltan hace mucho; guarda el reporte de la ultima vuelta para el panel.
/// </summary>
public sealed class MantenimientoPeriodico : BackgroundService
{
    private readonly GestorDePollers _gestor;
    private readonly MapeoDeSlots _mapeo;
    private readonly OpcionesMantenimiento _cfg;
    private readonly ILogger<MantenimientoPeriodico> _log;
    private readonly TimeProvider _reloj;

    public MantenimientoPeriodico(GestorDePollers gestor, MapeoDeSlots mapeo, IOptions<OpcionesMantenimiento> opciones,
        ILogger<MantenimientoPeriodico> log, TimeProvider? reloj = null)
    {
        _gestor = gestor;
        _mapeo = mapeo;
        _cfg = opciones.Value;
        _log = log;
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <summary>La ultima vuelta; null antes de la primera.</summary>
    public ReporteDeMantenimiento? Ultimo { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var periodo = TimeSpan.FromMinutes(Math.Max(1, _cfg.MinutosEntreVueltas));
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(periodo, _reloj, ct); }
            catch (OperationCanceledException) { break; }
            await VueltaAsync();
        }
    }

    /// <summary>Una vuelta: nunca lanza, el fallo queda en el reporte.</summary>
    internal async Task<ReporteDeMantenimiento> VueltaAsync()
    {
        var ahora = _reloj.GetUtcNow();
        int retiradas = 0;
        try
        {
            retiradas = _gestor.LimpiarCamarasQuitadas(ahora, TimeSpan.FromHours(_cfg.HorasDeRetencionDeCamaras));
            var olvidadas = await _mapeo.OlvidarAusentesAsync(ahora - TimeSpan.FromDays(_cfg.DiasParaOlvidarAusentes));
            if (retiradas > 0 || olvidadas.Count > 0)
                _log.LogInformation("Mantenimiento: {Retiradas} camaras retiradas, slots olvidados de {Olvidadas}", retiradas, string.Join(", ", olvidadas));
            Ultimo = new ReporteDeMantenimiento(ahora, retiradas, olvidadas, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Fallo la vuelta de mantenimiento");
            Ultimo = new ReporteDeMantenimiento(ahora, retiradas, [], ex.Message);
        }
        return Ultimo;
    }
}
