namespace CybeTia.Services;

/// <summary>La tabla de slots (seccion Mapeo).</summary>
public sealed class OpcionesMapeo
{
    /// <summary>Relativo a la carpeta del ejecutable.</summary>
    public string ArchivoDeEstado { get; set; } = "mapeo-slots.json";

    /// <summary>Slots por camara y espacio; los tipos de evento existen del 1 al 5.</summary>
    public int SlotsPorCamara { get; set; } = 5;
}
