namespace CybeTia.Models;

/// <summary>Lo que detecta la analitica de la camara: intrusion en un area o cruce de una linea.</summary>
public enum Deteccion
{
    Intrusion,
    CruceDeLinea,
}

public static class DeteccionExtensiones
{
    /// <summary>Base del nombre del tipo de evento en XProtect: "{base}_{slot}" y "{base}_{slot} End".</summary>
    public static string NombreBase(this Deteccion deteccion) => deteccion switch
    {
        Deteccion.Intrusion => "Elmebex Intrusion",
        _ => "Elmebex Line Crossing",
    };

    /// <summary>El espacio de indices al que pertenece la deteccion.</summary>
    public static EspacioDeIndices Espacio(this Deteccion deteccion) =>
        deteccion == Deteccion.Intrusion ? EspacioDeIndices.Area : EspacioDeIndices.Linea;
}
