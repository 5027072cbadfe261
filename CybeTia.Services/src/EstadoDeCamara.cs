namespace CybeTia.Services;

/// <summary>Estado vivo de una cámara, para el monitoreo.</summary>
public sealed class EstadoDeCamara
{
    /// <summary>
    /// Identity fields are required and init-only, so every status must be built with them set and
    /// they stay fixed afterwards.
    /// </summary>
    public required string CamaraId { get; init; }
    public required string Nombre { get; init; }
    public required string Ip { get; init; }

    public EstadoCamara Estado { get; set; }
    /// <summary>
    /// Null until the first data arrives; UltimoEvento and UltimaLecturaDeReglas likewise stay null
    /// until their first occurrence.
    /// </summary>
    public DateTimeOffset? UltimoDato { get; set; }
    public DateTimeOffset? UltimoEvento { get; set; }
    public int ErroresSeguidos { get; set; }
    public string? UltimoError { get; set; }
    public int ZonasMapeadas { get; set; }

    /// <summary>Momento de la última lectura de reglas.</summary>
    public DateTimeOffset? UltimaLecturaDeReglas { get; set; }
    /// <summary>
    /// Set while a rule read runs, alongside LecturaPedida, which records a pending request from
    /// monitoring.
    /// </summary>
    public bool LeyendoReglas { get; set; }

    /// <summary>Quien monitorea pidió actualizar las reglas.</summary>
    public bool LecturaPedida { get; set; }

    /// <summary>Desde cuándo no se observa a la cámara.</summary>
    public DateTimeOffset? DetenidaDesde { get; set; }

    /// <summary>Zonas cargadas desde cero en la última lectura.</summary>
    public int ZonasNuevasUltimaLectura { get; set; }

    /// <summary>
    /// Privadas con estado y sin slot: se observan, pero el usuario todavía no
    /// les dio imagen.
    /// </summary>
    public List<string> ZonasSinSlot { get; set; } = [];
}
