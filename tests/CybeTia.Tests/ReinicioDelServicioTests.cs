/*
 * Tests the restart request guard with its exit and stop actions replaced by callbacks. Each
 * callback completes a shared TaskCompletionSource, so the test can see which one ran. The fixed
 * clock measures the 30-second window after an accepted request, and a zero delay makes the action
 * run at once.
 */
using CybeTia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CybeTia.Tests;

public sealed class ReinicioDelServicioTests
{
    private readonly RelojFijo _reloj = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test from running inline inside the
    /// callback that completes it.
    /// </summary>
    private readonly TaskCompletionSource<string> _accion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ReinicioDelServicio Reinicio(bool permitido = true, bool esServicio = true) => new(
        Options.Create(new OpcionesPuente { PermitirReinicioDesdeElPanel = permitido }),
        NullLogger<ReinicioDelServicio>.Instance,
        esServicio: () => esServicio,
        salir: () => _accion.TrySetResult("salir"),
        detener: () => _accion.TrySetResult("detener"),
        reloj: _reloj,
        demora: TimeSpan.Zero);

    [Fact]
    public async Task UnReinicioAceptadoSaleYOtroPedidoEnLos30SegundosEsReciente()
    {
        var r = Reinicio();

        Assert.Equal(ResultadoDeReinicio.Aceptado, r.Solicitar("10.0.0.9"));
        // Solicitar ends in the exit callback, and the five-second wait limits how long that may
        // take.
        Assert.Equal("salir", await _accion.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        _reloj.Ahora += TimeSpan.FromSeconds(29);
        // Restart and stop share one window. A stop 29 seconds after an accepted restart is
        // Reciente, and at 30 seconds it is accepted.
        Assert.Equal(ResultadoDeReinicio.Reciente, r.SolicitarParada("10.0.0.9"));
        _reloj.Ahora += TimeSpan.FromSeconds(1);
        Assert.Equal(ResultadoDeReinicio.Aceptado, r.SolicitarParada("10.0.0.9"));
    }

    [Theory]
    [InlineData(false, true, ResultadoDeReinicio.Deshabilitado)]
    [InlineData(true, false, ResultadoDeReinicio.NoEsServicio)]
    public async Task UnPedidoRechazadoNoHaceNadaNiGastaLaVentana(bool permitido, bool esServicio, ResultadoDeReinicio esperado)
    {
        var r = Reinicio(permitido, esServicio);

        Assert.Equal(esperado, r.Solicitar("10.0.0.9"));
        Assert.Equal(esperado, r.SolicitarParada("10.0.0.9"));
        // The short delay gives any scheduled action time to run before the test checks that none
        // did.
        await Task.Delay(50);
        Assert.False(_accion.Task.IsCompleted);
    }
}
