using CybeTia.Models;

namespace CybeTia.Services;

/// <summary>
/// Un cambio de una zona privada: su estado o su disponibilidad.
///   GrupoRetenido — la zona quedó con su número anterior que el NVR todavía
///                   usa en otra parte; su mensaje se retiene
/// </summary>
public sealed record ActividadDeZona(
    long Secuencia,
    string CamaraId,
    EspacioDeIndices Espacio,
    int Indice,
    bool Activo,
    DateTimeOffset Momento,
    string Evento,
    string Resultado,
    int? Grupo = null,
    bool GrupoRetenido = false);
