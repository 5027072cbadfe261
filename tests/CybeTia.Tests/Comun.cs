using CybeTia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CybeTia.Tests;

/// <summary>Un reloj que solo avanza cuando la prueba lo mueve.</summary>
internal sealed class RelojFijo : TimeProvider
{
    public DateTimeOffset Ahora { get; set; } = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Ahora;
}

/// <summary>Un mapeo sobre un archivo temporal propio, sin respaldo SQL.</summary>
internal sealed class MapeoTemporal : IDisposable
{
    public string Archivo { get; } = Path.Combine(Path.GetTempPath(), $"mapeo-{Guid.NewGuid():n}.json");

    public MapeoDeSlots Nuevo(int slots = 5) => new(
        Options.Create(new OpcionesMapeo { ArchivoDeEstado = Archivo, SlotsPorCamara = slots }),
        NullLogger<MapeoDeSlots>.Instance,
        new RespaldoSql(Options.Create(new OpcionesRespaldoSql { Habilitado = false }), NullLogger<RespaldoSql>.Instance));

    public void Dispose() => File.Delete(Archivo);
}
