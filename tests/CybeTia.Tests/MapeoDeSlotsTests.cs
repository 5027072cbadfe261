/*
 * Exercises the slot map's persistence and reconciliation over a private temp file. Slots survive
 * when a new instance reads the same file. A corrupt file is left untouched and read again on the
 * next call. A full camera leaves new zones unassigned. Absence dates decide which cameras are
 * forgotten. Each test builds fresh MapeoDeSlots instances on the same file to stand in for
 * restarts.
 */
using System.Text.Json;
using CybeTia.Models;
using CybeTia.Services;

namespace CybeTia.Tests;

public sealed class MapeoDeSlotsTests : IDisposable
{
    private readonly MapeoTemporal _temporal = new();

    public void Dispose() => _temporal.Dispose();

    private static ZonaDescubierta Area(int i) => new(EspacioDeIndices.Area, i);

    private static async Task<int?> SlotDe(MapeoDeSlots m, string camara, EspacioDeIndices e, int i) =>
        (await m.ResolverAsync(camara, e, i))?.Slot;

    [Fact]
    public async Task LosSlotsSeConservanEntreArranquesYLoQueDesapareceGuardaElSuyo()
    {
        var primero = _temporal.Nuevo();
        // Areas get slots in discovery order, so area 4 takes 1 and area 2 takes 2. Lines are
        // numbered separately, and each camera has its own numbering, so cam2's area 2 also gets
        // slot 1.
        await primero.ReconciliarAsync("cam1", [Area(4), Area(2), new(EspacioDeIndices.Linea, 2)]);
        await primero.ReconciliarAsync("cam2", [Area(2)]);

        // Otro arranque lee el archivo: el area 4 ya no esta, el area 9 es nueva.
        var segundo = _temporal.Nuevo();
        // After the reload, missing area 4 keeps slot 1 and area 2 keeps 2, while new area 9 takes
        // the next free slot, 3. The missing zone's record stays, flagged as not seen in the
        // camera.
        await segundo.ReconciliarAsync("cam1", [Area(2), Area(9)]);

        Assert.Equal(1, await SlotDe(segundo, "cam1", EspacioDeIndices.Area, 4));
        Assert.Equal(2, await SlotDe(segundo, "cam1", EspacioDeIndices.Area, 2));
        Assert.Equal(3, await SlotDe(segundo, "cam1", EspacioDeIndices.Area, 9));
        Assert.Equal(1, await SlotDe(segundo, "cam1", EspacioDeIndices.Linea, 2));
        Assert.Equal(1, await SlotDe(segundo, "cam2", EspacioDeIndices.Area, 2));
        Assert.False((await segundo.ResolverAsync("cam1", EspacioDeIndices.Area, 4))!.VistaEnLaCamara);
    }

    [Fact]
    public async Task UnArchivoIlegibleNoSePisaYSeVuelveALeerEnLaOperacionSiguiente()
    {
        await _temporal.Nuevo().ReconciliarAsync("cam1", [Area(1), Area(2)]);
        var guardado = File.ReadAllText(_temporal.Archivo);
        // Cutting the JSON in half makes it unparseable.
        File.WriteAllText(_temporal.Archivo, guardado[..(guardado.Length / 2)]);
        var mapeo = _temporal.Nuevo();

        // Reconcile throws the JsonException instead of starting empty, and the file still holds
        // the truncated text, so the saved slots are not overwritten.
        await Assert.ThrowsAnyAsync<JsonException>(() => mapeo.ReconciliarAsync("cam1", [Area(2)]));
        Assert.Equal(guardado[..(guardado.Length / 2)], File.ReadAllText(_temporal.Archivo));

        // Reparado el archivo, la operacion siguiente lo lee y conserva los slots.
        File.WriteAllText(_temporal.Archivo, guardado);
        // The same instance reads the file again, so the failed read was not cached.
        await mapeo.ReconciliarAsync("cam1", [Area(2)]);
        Assert.Equal(2, await SlotDe(mapeo, "cam1", EspacioDeIndices.Area, 2));
        Assert.Equal(1, await SlotDe(mapeo, "cam1", EspacioDeIndices.Area, 1));
    }

    [Fact]
    public async Task ConLosSlotsLlenosLaZonaNuevaQuedaSinLugarYSinRegistro()
    {
        var m = _temporal.Nuevo(slots: 2);

        // With two slots, areas 1 and 2 fill them. Area 3 is returned as having no place, and no
        // record exists for ResolverAsync to find.
        var sinLugar = await m.ReconciliarAsync("cam1", [Area(1), Area(2), Area(3)]);

        Assert.Equal([Area(3)], sinLugar);
        Assert.Null(await m.ResolverAsync("cam1", EspacioDeIndices.Area, 3));
    }

    [Fact]
    public async Task LasAusenciasGuardanSuPrimeraFechaYSoloLasViejasSeOlvidan()
    {
        var m = _temporal.Nuevo();
        await m.ReconciliarAsync("cam1", [Area(1)]);
        await m.ReconciliarAsync("cam2", [Area(1)]);
        await m.ReconciliarAsync("cam3", [Area(1)]);
        var t0 = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        // The result tells whether anything changed. The first call marks cam1 and cam2 absent
        // from t0. The second clears cam1, which is back, and leaves cam2 at t0. The third changes
        // nothing and returns false.
        Assert.True(await m.MarcarAusenciasAsync(new HashSet<string> { "cam3" }, t0));
        Assert.True(await m.MarcarAusenciasAsync(new HashSet<string> { "cam1", "cam3" }, t0.AddDays(10)));
        Assert.False(await m.MarcarAusenciasAsync(new HashSet<string> { "cam1", "cam3" }, t0.AddDays(20)));
        // Only cam2 has been absent since before day 5, so it alone is forgotten; cam3 was never
        // absent.
        var olvidadas = await m.OlvidarAusentesAsync(t0.AddDays(5));

        Assert.Equal(["cam2"], olvidadas);
        Assert.Equal(["cam1", "cam3"], (await m.TodasAsync()).Select(a => a.CamaraId).Order());
        // A fresh instance reading the file sees cam1's cleared absence, so the change was saved.
        Assert.Null((await _temporal.Nuevo().ResolverAsync("cam1", EspacioDeIndices.Area, 1))!.AusenteDesde);
    }
}
