/*
 * Runs one maintenance pass over a slot map holding one camera absent for 31 days and another
 * absent for 29 days, with a 30-day limit. It checks that the pass forgets only the older camera,
 * reports it with no error and keeps the report as Ultimo.
 */
using CybeTia.Models;
using CybeTia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CybeTia.Tests;

public sealed class MantenimientoPeriodicoTests
{
    [Fact]
    public async Task UnaVueltaOlvidaLosSlotsDeLasCamarasAusentesDeMasDelPlazoYLoReporta()
    {
        using var temporal = new MapeoTemporal();
        var mapeo = temporal.Nuevo();
        var reloj = new RelojFijo();
        await mapeo.ReconciliarAsync("vieja", [new ZonaDescubierta(EspacioDeIndices.Area, 1)]);
        await mapeo.ReconciliarAsync("reciente", [new ZonaDescubierta(EspacioDeIndices.Area, 1)]);
        // Cameras missing from the set are marked absent from the given time, and a camera that is
        // already absent keeps its first date. So vieja stays absent since 31 days ago, while
        // reciente is marked from 29 days ago.
        await mapeo.MarcarAusenciasAsync(new HashSet<string> { "reciente" }, reloj.Ahora - TimeSpan.FromDays(31));
        await mapeo.MarcarAusenciasAsync(new HashSet<string>(), reloj.Ahora - TimeSpan.FromDays(29));
        // The manager is built with a null first argument and a null sink, which this pass runs
        // with.
        var gestor = new GestorDePollers(null!, mapeo, null!, new PuertaDeConexion(1, TimeSpan.Zero),
            Options.Create(new OpcionesPuente()), NullLogger<GestorDePollers>.Instance);
        var mantenimiento = new MantenimientoPeriodico(gestor, mapeo, Options.Create(new OpcionesMantenimiento { DiasParaOlvidarAusentes = 30 }),
            NullLogger<MantenimientoPeriodico>.Instance, reloj);

        var reporte = await mantenimiento.VueltaAsync();

        Assert.Equal(["vieja"], reporte.CamarasOlvidadas);
        Assert.Null(reporte.Error);
        Assert.Same(reporte, mantenimiento.Ultimo);
        Assert.Equal(["reciente"], (await mapeo.TodasAsync()).Select(a => a.CamaraId));
    }
}
