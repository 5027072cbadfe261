namespace CybeTia.Instalador.Nucleo;

public enum EstadoDeRequisito
{
    Cumple,
    /// <summary>Conviene revisarlo, pero no impide instalar.</summary>
    Advertencia,
    /// <summary>Impide instalar.</summary>
    Error,
}
