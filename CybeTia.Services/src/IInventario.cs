using CybeTia.Models;

namespace CybeTia.Services;

/// <summary>El inventario de XProtect: camaras con credencial, carpetas y tipos de evento.</summary>
public interface IInventario
{
    /// <summary>Null si no se pudo leer el inventario (distinto de cero camaras).</summary>
    Task<IReadOnlyList<CamaraElmebex>?> ObtenerCamarasElmebexAsync(CancellationToken ct);

    /// <summary>Las carpetas de la ultima lectura; null si no hay ninguna todavia.</summary>
    Task<IReadOnlyList<CarpetaDeVideo>?> ObtenerCarpetasAsync(CancellationToken ct);

    Task AsegurarTiposDeEventoAsync(IEnumerable<string> nombres, CancellationToken ct);
}
