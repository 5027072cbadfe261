namespace CybeTia.Services;

/// <summary>
/// Opciones de la dinámica del puente que el panel web puede mover.
/// </summary>
public sealed class OpcionesPuente
{
    /// <summary>Cada cuánto se reanuncian las cámaras ya confirmadas.</summary>
    public int MinutosEntreRefrescos { get; set; } = 5;

    /// <summary>Tope defensivo de cámaras que el puente sigue a la vez.</summary>
    public int MaxCamarasConcurrentes { get; set; } = 200;

    /// <summary>Techo del backoff del bucle de eventos.</summary>
    public int SegundosBackoffMax { get; set; } = 120;

    /// <summary>Antirrebote de la detección por polling: evita que una alarma que sale y
    /// entra en pocos milisegundos genere un evento espurio.</summary>
    public int MsAntiRebote { get; set; } = 1000;

    public bool EmitirEventosDeFin { get; set; } = true;

    /// <summary>Cuántas zonas se comprueban a la vez.</summary>
    public int ConexionesSimultaneas { get; set; } = 5;

    /// <summary>Pausa de cortesía entre comprobaciones individuales del polling.</summary>
    public int MsEntreConexiones { get; set; } = 200;

    /// <summary>Techo del descubrimiento en la red.</summary>
    public int SegundosMaxDescubrimiento { get; set; } = 30;

    /// <summary>Cada cuánto se relee la zona de una cámara ya registrada, para que un
    /// cambio de zona no tenga que esperar al reinicio del servicio.</summary>
    public int MinutosEntreLecturasDeReglas { get; set; } = 15;

    /// <summary>Que el panel web pueda reiniciar el servicio. Es una acción de riesgo:
    /// se corta el flujo de eventos mientras arranca. Se desactiva desde aquí.</summary>
    public bool PermitirReinicioDesdeElPanel { get; set; } = true;
}
