/*
 * Drives GestorDePollers directly through ProcesarAsync with zone events for one camera. It uses a
 * real slot map over a temp file and a sink that only records event type names. Zones are first
 * registered with ReconciliarAsync so that the map assigns slots. The manager then resolves each
 * event's zone to its slot and group and decides whether to send, drop or hold the event. Each
 * outcome is recorded in the activity list that ActividadDesde reads. The anti-bounce time and
 * whether end events are sent come from the options built in Gestor.
 */
using CybeTia.Models;
using CybeTia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CybeTia.Tests;

public sealed class GestorDePollersTests : IDisposable
{
    private sealed class SinkQueAnota : IEventSink
    {
        public List<string> Enviados { get; } = new();
        public Task<bool> EnviarAsync(string tipo, string camaraId, string descripcion, DateTimeOffset momento, CancellationToken ct = default)
        {
            // The lock keeps concurrent calls from corrupting the list. Returning true makes every
            // send count as accepted.
            lock (Enviados) Enviados.Add(tipo);
            return Task.FromResult(true);
        }
    }

    private readonly MapeoTemporal _temporal = new();
    private readonly MapeoDeSlots _mapeo;
    private readonly SinkQueAnota _sink = new();
    private readonly CamaraElmebex _camara = new() { CamaraId = "cam1", Nombre = "Entrada", Ip = "127.0.0.1" };
    private readonly EstadoDeCamara _estado = new() { CamaraId = "cam1", Nombre = "Entrada", Ip = "127.0.0.1" };

    /// <summary>
    /// Each test gets its own map over a fresh temp file, which Dispose deletes.
    /// </summary>
    public GestorDePollersTests() => _mapeo = _temporal.Nuevo();

    public void Dispose() => _temporal.Dispose();

    /// <summary>
    /// The first argument is null. These tests only call ProcesarAsync, ActividadDesde and
    /// CambioDeGrupo, which run with it null. Anti-bounce defaults to 0 ms, so no start is dropped.
    /// </summary>
    private GestorDePollers Gestor(int msAntiRebote = 0, bool fines = true) => new(
        null!, _mapeo, _sink, new PuertaDeConexion(1, TimeSpan.Zero),
        Options.Create(new OpcionesPuente { MsAntiRebote = msAntiRebote, EmitirEventosDeFin = fines }),
        NullLogger<GestorDePollers>.Instance);

    private Task Evento(GestorDePollers g, Deteccion d, int indice, bool activo) =>
        g.ProcesarAsync(_camara, new EventoDeZona(d, indice, activo, DateTimeOffset.UtcNow), _estado);

    private async Task Descubrir(params ZonaDescubierta[] zonas) => await _mapeo.ReconciliarAsync("cam1", zonas);

    [Fact]
    public async Task InicioYFinDeAreaYLineaSalenConElTipoDeSuSlot()
    {
        // Area 7 toma el slot 1 y area 3 el 2; la linea 4 el slot 1 de su propio espacio.
        await Descubrir(new(EspacioDeIndices.Area, 7), new(EspacioDeIndices.Area, 3), new(EspacioDeIndices.Linea, 4));
        var g = Gestor();

        await Evento(g, Deteccion.Intrusion, 3, true);
        await Evento(g, Deteccion.Intrusion, 3, false);
        await Evento(g, Deteccion.CruceDeLinea, 4, true);

        Assert.Equal(new[] { "Elmebex Intrusion_2", "Elmebex Intrusion_2 End", "Elmebex Line Crossing_1" }, _sink.Enviados);
        Assert.All(g.ActividadDesde(0), a => Assert.Equal("enviado", a.Resultado));
        Assert.NotNull(_estado.UltimoEvento);
    }

    [Fact]
    public async Task SinSlotYDeshabilitadaNoSeEnvianPeroQuedanEnLaActividad()
    {
        await Descubrir(new ZonaDescubierta(EspacioDeIndices.Area, 1));
        // Disabling area 1 keeps its slot. Index 9 was never discovered, so it has no slot at all.
        await _mapeo.ActualizarAsync("cam1", EspacioDeIndices.Area, 1, null, habilitada: false);
        var g = Gestor();

        await Evento(g, Deteccion.Intrusion, 1, true);
        await Evento(g, Deteccion.Intrusion, 9, true);

        Assert.Empty(_sink.Enviados);
        // Neither event reaches the sink, yet each appears in the activity, in event order, with
        // its reason.
        Assert.Equal(new[] { "deshabilitada", "sin-asignar" }, g.ActividadDesde(0).Select(a => a.Resultado));
    }

    [Fact]
    public async Task UnInicioDentroDelAntiReboteSeDescartaYLosFinesNo()
    {
        await Descubrir(new ZonaDescubierta(EspacioDeIndices.Area, 1));
        // The events are only moments apart, so a 60-second window puts the second start inside
        // it.
        var g = Gestor(msAntiRebote: 60_000);

        await Evento(g, Deteccion.Intrusion, 1, true);
        await Evento(g, Deteccion.Intrusion, 1, false);
        await Evento(g, Deteccion.Intrusion, 1, true);
        await Evento(g, Deteccion.Intrusion, 1, false);

        // Only the second start is dropped and both ends are sent, so the sink receives an end
        // with no accepted start before it. The third activity entry, the dropped start, is marked
        // rebote.
        Assert.Equal(new[] { "Elmebex Intrusion_1", "Elmebex Intrusion_1 End", "Elmebex Intrusion_1 End" }, _sink.Enviados);
        Assert.Equal("rebote", g.ActividadDesde(0).ElementAt(2).Resultado);
    }

    [Fact]
    public async Task SinEventosDeFinLosFinesSeOmiten()
    {
        await Descubrir(new ZonaDescubierta(EspacioDeIndices.Area, 1));
        // With EmitirEventosDeFin false, only the start reaches the sink.
        var g = Gestor(fines: false);

        await Evento(g, Deteccion.Intrusion, 1, true);
        await Evento(g, Deteccion.Intrusion, 1, false);

        Assert.Equal(new[] { "Elmebex Intrusion_1" }, _sink.Enviados);
    }

    [Fact]
    public async Task ElGrupoEsUnOrYSoloBajaConElFinDeSuUltimaZona()
    {
        await Descubrir(new(EspacioDeIndices.Area, 1), new(EspacioDeIndices.Linea, 1));
        await _mapeo.AsignarGrupoAsync("cam1", EspacioDeIndices.Area, 1, 2);
        await _mapeo.AsignarGrupoAsync("cam1", EspacioDeIndices.Linea, 1, 2);
        var g = Gestor();

        await Evento(g, Deteccion.Intrusion, 1, true);
        await Evento(g, Deteccion.CruceDeLinea, 1, true);
        await Evento(g, Deteccion.Intrusion, 1, false);
        // The area's end comes while the line is still active, so that activity entry is marked as
        // holding the group instead of ending it.
        Assert.True(g.ActividadDesde(0).Last().GrupoRetenido);
        await Evento(g, Deteccion.CruceDeLinea, 1, false);

        // Each zone start is followed by a group start, even when the group is already up. The
        // group end follows only the end of the last active zone.
        Assert.Equal(new[]
        {
            "Elmebex Intrusion_1", "Elmebex Zona_2",
            "Elmebex Line Crossing_1", "Elmebex Zona_2",
            "Elmebex Intrusion_1 End",
            "Elmebex Line Crossing_1 End", "Elmebex Zona_2 End",
        }, _sink.Enviados);
    }

    [Fact]
    public async Task TrasUnCambioDeGrupoLaZonaYaNoSostieneElGrupo()
    {
        await Descubrir(new(EspacioDeIndices.Area, 1), new(EspacioDeIndices.Area, 2));
        await _mapeo.AsignarGrupoAsync("cam1", EspacioDeIndices.Area, 1, 1);
        await _mapeo.AsignarGrupoAsync("cam1", EspacioDeIndices.Area, 2, 1);
        var g = Gestor();

        await Evento(g, Deteccion.Intrusion, 1, true);
        await Evento(g, Deteccion.Intrusion, 2, true);
        // Area 1 is reported as regrouped while it is active. After that it no longer holds group
        // 1, so area 2's end is the last one and brings the group down.
        g.CambioDeGrupo("cam1", EspacioDeIndices.Area, 1);
        await Evento(g, Deteccion.Intrusion, 2, false);

        Assert.Equal("Elmebex Zona_1 End", _sink.Enviados.Last());
    }
}
