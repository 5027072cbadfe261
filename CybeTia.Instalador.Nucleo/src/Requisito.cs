namespace CybeTia.Instalador.Nucleo;

/// <summary>Un requisito de la instalación revisado en este servidor.</summary>
public sealed record Requisito(string Nombre, EstadoDeRequisito Estado, string Detalle)
{
    /// <summary>Sin cumplirlo no se puede seguir.</summary>
    public bool Bloquea => Estado == EstadoDeRequisito.Error;
}
