using CybeTia.Models;

namespace CybeTia.Services;

/// <summary>Una zona o linea de una camara y el slot (tipo de evento) que tiene asignado.</summary>
public sealed class AsignacionDeSlot
{
    public string CamaraId { get; set; } = "";
    public EspacioDeIndices Espacio { get; set; }
    public int IndiceEnCamara { get; set; }
    public int Slot { get; set; }
    public string? NombreAmigable { get; set; }
    public bool Habilitada { get; set; } = true;
    public bool VistaEnLaCamara { get; set; } = true;
    public DateTimeOffset Asignada { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Grupo 1 a 5, o null sin grupo.</summary>
    public int? Grupo { get; set; }
    /// <summary>Desde cuando la camara falta del inventario; null si esta.</summary>
    public DateTimeOffset? AusenteDesde { get; set; }

    /// <summary>"Elmebex Intrusion_N" o "Elmebex Line Crossing_N", con " End" para el fin.</summary>
    public string TipoDeEvento(bool activo) =>
        $"{(Espacio == EspacioDeIndices.Area ? Deteccion.Intrusion : Deteccion.CruceDeLinea).NombreBase()}_{Slot}{(activo ? "" : " End")}";

    /// <summary>El tipo del grupo ("Elmebex Zona_G", con " End" para el fin); null sin grupo.</summary>
    public string? TipoDeEventoDeGrupo(bool activo) =>
        Grupo is { } g ? NombreDeGrupo(g) + (activo ? "" : " End") : null;

    public static string NombreDeGrupo(int grupo) => $"Elmebex Zona_{grupo}";

    /// <summary>El nombre que le dio el operador, o camara, espacio e indice.</summary>
    public string NombreParaMostrar(string nombreDeCamara) =>
        NombreAmigable ?? $"{nombreDeCamara} {(Espacio == EspacioDeIndices.Area ? "area" : "linea")} {IndiceEnCamara}";
}
