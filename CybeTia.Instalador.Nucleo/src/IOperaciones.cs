namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Lo que la instalación y la desinstalación le piden al sistema. En Windows lo hace
/// <see cref="Windows.OperacionesWindows"/>; las pruebas lo reemplazan.
/// </summary>
public interface IOperaciones
{
    EstadoDeServicio ConsultarServicio(string nombre);
    /// <summary>Detiene el servicio y lo quita; sin servicio no hace nada.</summary>
    void DetenerYEliminarServicio(string nombre);
    /// <summary>Crea el servicio con inicio automático y reinicio ante fallas.</summary>
    void CrearServicio(string nombre, string nombreVisible, string ejecutable, string cuenta, string? password, string descripcion);
    /// <summary>Inicia el servicio y espera a que quede en ejecución.</summary>
    void IniciarServicio(string nombre);
    /// <summary>Cierra los procesos con ese nombre (sin ".exe").</summary>
    void CerrarProceso(string nombre);
    void RegistrarInicioAutomatico(string nombre, string ejecutable);
    void QuitarInicioAutomatico(string nombre);
    void IniciarEnLaSesionDelUsuario(string ejecutable);
    void ConfigurarFirewall(string regla, int puerto);
    /// <summary>Quita la regla si existe.</summary>
    void QuitarReglaDeFirewall(string regla);
    void ConfiarEnCertificado(string rutaDelCertificado);
    void QuitarCertificadoDeConfianza(string huella);
    void RegistrarDesinstalador(string clave, string nombre, string version, string ejecutable, string carpeta);
    void QuitarDesinstalador(string clave);
    /// <summary>Deja el archivo legible solo para administradores, SYSTEM y la cuenta del servicio.</summary>
    void RestringirArchivo(string ruta, string cuentaDelServicio);
    /// <summary>Da a la cuenta permiso de modificación sobre la carpeta y lo que contiene.</summary>
    void OtorgarPermisos(string carpeta, string cuenta);
    void EliminarCarpeta(string ruta);
    void EliminarArchivo(string ruta);
    void Esperar(TimeSpan tiempo);
    /// <summary>La dirección con la que se llega a este equipo desde la red.</summary>
    string DireccionLocal();
}
