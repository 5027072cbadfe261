namespace CybeTia.Models;

/// <summary>Un canal de camara del inventario de XProtect, con lo necesario para hablarle por SUNAPI.</summary>
public sealed class CamaraElmebex
{
    public string CamaraId { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string? HardwareId { get; init; }
    public string Ip { get; init; } = "";
    public string Usuario { get; init; } = "admin";
    public string Password { get; init; } = "";
    /// <summary>Canal SUNAPI (base 0) tal como lo da el inventario.</summary>
    public int Canal { get; init; }
    public string? Modelo { get; init; }
}
