namespace CybeTia.Models;

/// <summary>Un area con intrusion o una linea que la camara tiene definida en sus reglas.</summary>
public sealed record ZonaDescubierta(EspacioDeIndices Espacio, int IndiceEnCamara);
