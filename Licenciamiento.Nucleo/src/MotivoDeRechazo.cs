namespace Licenciamiento.Nucleo;

/// <summary>
/// Código que informa exactamente por qué se rechaza una licencia, y no solo "válida o no".
/// </summary>
public enum MotivoDeRechazo
{
    /// <summary>No hubo rechazo.</summary>
    Ninguno = 0,

    /// <summary>El archivo de licencia no existe en la ruta esperada.</summary>
    ArchivoNoEncontrado,

    /// <summary>No se pudo leer el archivo de licencia.</summary>
    FormatoInvalido,

    /// <summary>La firma no es válida, el contenedor está corrupto o no se pudo cargar la clave pública.</summary>
    FirmaInvalida,

    /// <summary>La licencia se emitió para otra máquina.</summary>
    HuellaNoCoincide,

    /// <summary>La fecha actual superó la fecha de vencimiento.</summary>
    Vencida,

    /// <summary>La licencia no habilita el módulo solicitado.</summary>
    ModuloNoHabilitado
}
