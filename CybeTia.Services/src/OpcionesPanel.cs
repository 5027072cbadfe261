namespace CybeTia.Services;

/// <summary>
/// Como se protege el panel. El panel muestra todo lo que el servicio sabe y un POST puede
/// probar credenciales o reiniciar el servicio, asi que NO es un panel para usuarios del
/// monitoreo: es la consola de quien instala y da mantenimiento.
///
/// Por defecto (ver ProteccionDelPanel):
///   1. Solo desde el propio equipo. /health sigue abierto para los monitores.
///   2. Un POST no sale salvo que la pagina le ponga el encabezado X-HZB, y el navegador no
///      lo pone en un envio cruzado.
/// Con SoloLocal apagado, desde otro equipo se pide iniciar sesion.
/// </summary>
public sealed class OpcionesPanel
{
    /// <summary>"Conexion: solo desde el propio equipo". Prendido por defecto.</summary>
    public bool SoloLocal { get; set; } = true;

    /// <summary>Cuentas de Windows que pueden iniciar sesion en el panel.</summary>
    public string[] UsuariosPermitidos { get; set; } = [];

    /// <summary>Cuanto dura una sesion del panel, en horas.</summary>
    public int HorasDeSesion { get; set; } = 8;
}
