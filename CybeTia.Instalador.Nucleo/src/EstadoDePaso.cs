namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Estado de un paso de la instalación o de la desinstalación, con los nombres que muestra la
/// ventana del instalador.
/// </summary>
public enum EstadoDePaso
{
    EnCurso,
    Completado,
    /// <summary>Terminó, pero dejó avisos para revisar.</summary>
    CompletadoConAviso,
    /// <summary>No correspondía hacerlo; la instalación sigue.</summary>
    Omitido,
    /// <summary>Falló: la instalación se detiene en este paso.</summary>
    Error,
}
