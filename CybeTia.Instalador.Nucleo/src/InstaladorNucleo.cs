namespace CybeTia.Instalador.Nucleo;

public sealed record EventoDeInstalacion(int Paso, EstadoDePaso Estado, string Mensaje);

public sealed class ResultadoDeInstalacion
{
    /// <summary>
    /// Setters are internal, so only this assembly fills in the result and callers just read it.
    /// </summary>
    public bool Exito { get; internal set; }
    public string? Error { get; internal set; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string UrlDelPanel { get; internal set; } = "";
    /// <summary>Cámaras que el servicio dice ver en el VMS; null si no llegó a consultarse.</summary>
    public int? CamarasDetectadas { get; internal set; }
    /// <summary>Avisos no fatales: pasos omitidos a propósito o errores del cierre sin deshacer.</summary>
    public List<string> Avisos { get; } = [];
}
