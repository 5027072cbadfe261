namespace Licenciamiento.Nucleo;

/// <summary>Resultado de validar un archivo de licencia: aceptado o rechazado.</summary>
public sealed class ResultadoDeValidacion
{
    /// <summary>Respuesta afirmativa.</summary>
    public bool EsValida { get; init; }

    /// <summary>Por qué se rechaza cuando no es válido.</summary>
    public MotivoDeRechazo Motivo { get; init; }

    /// <summary>Texto legible del resultado.</summary>
    public string Detalle { get; init; } = "";

    /// <summary>Huella de la máquina actual.</summary>
    public string HuellaActual { get; init; } = "";

    /// <summary>La licencia, solo si la firma fue legítima.</summary>
    public Licencia? Licencia { get; init; }

    /// <summary>
    /// Advertencia no bloqueante (hoy: el SLC de XProtect cambió) para registrar; nunca hace
    /// rechazar por sí sola. Null cuando no hay nada que señalar.
    /// </summary>
    public string? Advertencia { get; init; }

    /// <summary>Construye un rechazo, en versión abreviada.</summary>
    public static ResultadoDeValidacion Rechazo(MotivoDeRechazo motivo, string detalle,
        string huellaActual, Licencia? lic = null) =>
        new() { EsValida = false, Motivo = motivo, Detalle = detalle, HuellaActual = huellaActual, Licencia = lic };
}
