namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Revisa lo que la instalación necesita: el Management Server y el Event Server de Milestone XProtect
/// en ejecución en este servidor o alcanzables por red en las direcciones de las opciones, y el paquete
/// con lo que se copia.
/// </summary>
public sealed class VerificadorDeRequisitos
{
    // La página de requisitos reconoce la falta de XProtect porque estos nombres dicen "Milestone".
    internal const string ManagementServer = "Milestone XProtect Management Server";
    internal const string EventServer = "Milestone XProtect Event Server";
    internal const string Paquete = "Paquete de instalación";

    /// <summary>Lo que el proceso de instalación usa del paquete.</summary>
    private static readonly string[] ArchivosDelPaquete = ["CybeTia.exe", ProcesoDeInstalacion.ArchivoDeConfiguracion];

    private readonly ISistema _sistema;

    public VerificadorDeRequisitos(ISistema sistema) => _sistema = sistema;

    public IReadOnlyList<Requisito> Verificar(OpcionesDeInstalacion opciones, string carpetaDelPaquete)
    {
        var propias = _sistema.DireccionesPropias();
        var vms = Uri.TryCreate(opciones.UriDelVms, UriKind.Absolute, out var uri)
            ? Servidor(ManagementServer, Producto.ServicioManagementServer, uri.Host, uri.Port, propias)
            : new Requisito(ManagementServer, EstadoDeRequisito.Error,
                $"La dirección del VMS «{opciones.UriDelVms}» no es válida. Corregila en Opciones avanzadas.");
        return
        [
            vms,
            Servidor(EventServer, Producto.ServicioEventServer, opciones.HostDelEventServer, opciones.PuertoDelEventServer, propias),
            RevisarPaquete(carpetaDelPaquete),
        ];
    }

    public static bool PuedeContinuar(IEnumerable<Requisito> requisitos) => !requisitos.Any(r => r.Bloquea);

    /// <summary>
    /// En este equipo alcanza con que el servicio esté en ejecución o que algo responda en el puerto; en
    /// otro equipo, con que responda.
    /// </summary>
    private Requisito Servidor(string nombre, string servicio, string host, int puerto, IReadOnlyList<string> propias)
    {
        var destino = $"{host}:{puerto}";
        if (!DireccionesDelEquipo.EsEsteEquipo(host, propias))
        {
            return _sistema.Responde(host, puerto)
                ? new Requisito(nombre, EstadoDeRequisito.Cumple, $"Responde en {destino}.")
                : new Requisito(nombre, EstadoDeRequisito.Error,
                    $"No responde en {destino}. Revisá la dirección en Opciones avanzadas, que ese servidor esté en ejecución " +
                    $"y que el firewall deje pasar el puerto {puerto}.");
        }

        EstadoDeServicio estado;
        string consulta = "";
        try
        {
            estado = _sistema.EstadoDelServicio(servicio);
        }
        catch (Exception ex)
        {
            // Sin poder consultar el servicio queda la prueba del puerto.
            estado = EstadoDeServicio.NoInstalado;
            consulta = $" (no se pudo consultar el servicio: {ex.Message})";
        }

        if (estado == EstadoDeServicio.Corriendo)
            return new Requisito(nombre, EstadoDeRequisito.Cumple, "Instalado y en ejecución en este servidor.");
        if (_sistema.Responde(host, puerto))
            return new Requisito(nombre, EstadoDeRequisito.Cumple, $"Responde en {destino}.");
        return new Requisito(nombre, EstadoDeRequisito.Error, estado == EstadoDeServicio.NoInstalado
            ? $"No está instalado en este servidor ni responde en {destino}{consulta}. Si está en otro equipo, indicá su dirección en Opciones avanzadas."
            : $"Está instalado en este servidor pero no en ejecución ({estado}). Inicialo («{servicio}» en Servicios) y volvé a verificar.");
    }

    private static Requisito RevisarPaquete(string carpeta)
    {
        if (!Directory.Exists(carpeta))
            return new Requisito(Paquete, EstadoDeRequisito.Error,
                $"No se encontró la carpeta «{carpeta}». Ejecutá el instalador desde la carpeta completa, con la carpeta «{Producto.CarpetaDelPaquete}» al lado.");

        var faltan = ArchivosDelPaquete.Where(a => !File.Exists(Path.Combine(carpeta, a))).ToList();
        if (faltan.Count > 0)
            return new Requisito(Paquete, EstadoDeRequisito.Error, $"Al paquete en {carpeta} le falta: {string.Join(", ", faltan)}.");

        // Sin el asistente MIP el servicio funciona, pero no puede leer el inventario de XProtect.
        return File.Exists(ProbadorDeXProtect.RutaDelSidecar(carpeta))
            ? new Requisito(Paquete, EstadoDeRequisito.Cumple, $"Archivos de la instalación en {carpeta}.")
            : new Requisito(Paquete, EstadoDeRequisito.Advertencia,
                "El paquete no trae MipHelper\\MipHelper.exe: el servicio no va a poder leer las cámaras de XProtect.");
    }
}
