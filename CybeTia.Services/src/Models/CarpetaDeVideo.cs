namespace CybeTia.Models;

/// <summary>Una carpeta (grupo) de camaras de XProtect: su ruta legible y las camaras que contiene.</summary>
public sealed class CarpetaDeVideo
{
    public string Id { get; init; } = "";
    public IReadOnlyList<string> Ruta { get; init; } = [];
    public IReadOnlyList<string> CamaraIds { get; init; } = [];
}
