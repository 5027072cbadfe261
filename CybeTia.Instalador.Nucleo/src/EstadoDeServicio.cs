namespace CybeTia.Instalador.Nucleo;

/// <summary>Estado de un servicio de Windows tal como lo informa el administrador de servicios.</summary>
public enum EstadoDeServicio
{
    NoInstalado,
    Detenido,
    /// <summary>Iniciándose, deteniéndose o en pausa.</summary>
    Pendiente,
    Corriendo,
}
