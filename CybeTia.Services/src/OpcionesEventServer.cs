namespace CybeTia.Services;

/// <summary>Donde escucha los eventos analiticos el Event Server de XProtect (seccion EventServer).</summary>
public sealed class OpcionesEventServer
{
    public string Host { get; set; } = "localhost";
    public int Puerto { get; set; } = 9090;
    public bool UsarTls { get; set; }
}
