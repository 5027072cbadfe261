using System.Runtime.CompilerServices;

namespace CybeTia.Instalador.Nucleo.Tests;

/// <summary>
/// IOperaciones que anota cada llamada y lleva el estado del servicio como lo haría Windows. Borra de
/// verdad los archivos y carpetas que se le piden; puede fallar en la operación que se elija.
/// </summary>
internal sealed class OperacionesDePrueba(EstadoDeServicio servicio) : IOperaciones
{
    public List<string> Llamadas { get; } = [];
    public string? FallarEn { get; init; }
    /// <summary>Lo que hace el servicio al arrancar (por ejemplo, escribir su registro).</summary>
    public Action? AlIniciar { get; init; }

    private void Anotar(object?[] argumentos, [CallerMemberName] string operacion = "")
    {
        Llamadas.Add($"{operacion}({string.Join(", ", argumentos)})");
        if (operacion == FallarEn) throw new InvalidOperationException($"{operacion} falló");
    }

    public EstadoDeServicio ConsultarServicio(string nombre) { Anotar([nombre]); return servicio; }
    public void DetenerYEliminarServicio(string nombre) { Anotar([nombre]); servicio = EstadoDeServicio.NoInstalado; }
    public void CrearServicio(string nombre, string nombreVisible, string ejecutable, string cuenta, string? password, string descripcion)
    { Anotar([nombre, nombreVisible, ejecutable, cuenta, password]); servicio = EstadoDeServicio.Detenido; }
    public void IniciarServicio(string nombre) { Anotar([nombre]); servicio = EstadoDeServicio.Corriendo; AlIniciar?.Invoke(); }
    public void CerrarProceso(string nombre) => Anotar([nombre]);
    public void RegistrarInicioAutomatico(string nombre, string ejecutable) => Anotar([nombre, ejecutable]);
    public void QuitarInicioAutomatico(string nombre) => Anotar([nombre]);
    public void IniciarEnLaSesionDelUsuario(string ejecutable) => Anotar([ejecutable]);
    public void ConfigurarFirewall(string regla, int puerto) => Anotar([regla, puerto]);
    public void QuitarReglaDeFirewall(string regla) => Anotar([regla]);
    public void ConfiarEnCertificado(string rutaDelCertificado) => Anotar([rutaDelCertificado]);
    public void QuitarCertificadoDeConfianza(string huella) => Anotar([huella]);
    public void RegistrarDesinstalador(string clave, string nombre, string version, string ejecutable, string carpeta) => Anotar([clave, ejecutable]);
    public void QuitarDesinstalador(string clave) => Anotar([clave]);
    public void RestringirArchivo(string ruta, string cuentaDelServicio) => Anotar([Path.GetFileName(ruta), cuentaDelServicio]);
    public void OtorgarPermisos(string carpeta, string cuenta) => Anotar([carpeta, cuenta]);
    public void EliminarCarpeta(string ruta) { Anotar([ruta]); Directory.Delete(ruta, recursive: true); }
    public void EliminarArchivo(string ruta) { Anotar([ruta]); File.Delete(ruta); }
    public void Esperar(TimeSpan tiempo) => Anotar([tiempo]);
    public string DireccionLocal() { Anotar([]); return "10.0.0.5"; }
}

/// <summary>Junta los eventos en el momento, en orden (Progress&lt;T&gt; los entrega después y en otro hilo).</summary>
internal sealed class Eventos : List<EventoDeInstalacion>, IProgress<EventoDeInstalacion>
{
    public void Report(EventoDeInstalacion valor) => Add(valor);

    public IEnumerable<int> Pasos(EstadoDePaso estado) => this.Where(e => e.Paso >= 0 && e.Estado == estado).Select(e => e.Paso);
}
