namespace CybeTia.Services;

/// <summary>POST /api/zona: nombre y habilitacion de una zona o linea (null deja lo que habia).</summary>
public sealed record ActualizacionDeZona(string CamaraId, string Espacio, int IndiceEnCamara, string? Nombre, bool? Habilitada);
