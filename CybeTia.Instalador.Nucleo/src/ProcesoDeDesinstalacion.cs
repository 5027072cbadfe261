namespace CybeTia.Instalador.Nucleo;

public sealed class ResultadoDeDesinstalacion
{
    public bool Exito { get; internal set; }
    public string? Error { get; internal set; }
    /// <summary>Lo que se dejó en la carpeta: la configuración y los datos, por si se reinstala.</summary>
    public List<string> Conservados { get; } = [];
    public List<string> Avisos { get; } = [];
}

/// <summary>
/// Deshace el registro del puente.
///
/// Los datos del operador — configuración, mapeo, licencia, certificado, registros — no se borran a menos que
/// se pida: al reinstalar hay que conservarlos, y borrarlos sin preguntar perdería la licencia y el mapeo de
/// cámaras. El resto de los archivos sí se borra.
/// </summary>
public sealed class ProcesoDeDesinstalacion
{
    public static readonly IReadOnlyList<string> Pasos =
    [
        "Cerrar el icono de la bandeja",
        "Quitar el inicio automático del icono",
        "Detener y quitar el servicio",
        "Quitar la regla de firewall del panel",
        "Quitar el certificado del panel",
        "Quitar el programa de la lista de Windows",
        "Borrar los archivos",
    ];

    /// <summary>Es dato del operador: se conserva salvo que se pida borrar los datos.</summary>
    public static bool EsDato(string rutaRelativa)
    {
        var r = rutaRelativa.Replace('\\', '/');
        return r.StartsWith(ProcesoDeInstalacion.ArchivoDeConfiguracion, StringComparison.OrdinalIgnoreCase)
            || r.StartsWith(ProcesoDeInstalacion.ArchivoDeMapeo, StringComparison.OrdinalIgnoreCase)
            || r.Equals("licencia.lic", StringComparison.OrdinalIgnoreCase)
            || r.StartsWith("certificado-panel.", StringComparison.OrdinalIgnoreCase)
            || r.StartsWith("logs/", StringComparison.OrdinalIgnoreCase);
    }

    private readonly IOperaciones _ops;
    private readonly string _carpeta;
    private readonly bool _borrarDatos;

    public ProcesoDeDesinstalacion(IOperaciones ops, string carpetaDeInstalacion, bool borrarDatos)
        => (_ops, _carpeta, _borrarDatos) = (ops, carpetaDeInstalacion, borrarDatos);

    public ResultadoDeDesinstalacion Ejecutar(IProgress<EventoDeInstalacion> progreso)
    {
        var resultado = new ResultadoDeDesinstalacion();
        var acciones = new Action<Action<string>>[]
        {
            registrar => { _ops.CerrarProceso(Producto.ProcesoDeBandeja); registrar("Icono cerrado."); },
            registrar => { _ops.QuitarInicioAutomatico(Producto.InicioAutomaticoDeBandeja); registrar("Inicio automático quitado."); },
            registrar => QuitarServicio(registrar),
            registrar => { _ops.QuitarReglaDeFirewall(Producto.ReglaDeFirewall); registrar("Regla quitada (si existía)."); },
            registrar => QuitarCertificado(registrar),
            registrar => { _ops.QuitarDesinstalador(Producto.ClaveDeDesinstalacion); registrar("Quitado de Aplicaciones instaladas."); },
            registrar => BorrarArchivos(resultado, registrar),
        };

        for (var i = 0; i < acciones.Length; i++)
        {
            progreso.Report(new EventoDeInstalacion(i, EstadoDePaso.EnCurso, Pasos[i]));
            var avisosAntes = resultado.Avisos.Count;
            try
            {
                acciones[i](m => progreso.Report(new EventoDeInstalacion(-1, EstadoDePaso.EnCurso, m)));
            }
            catch (ProcesoDeInstalacion.PasoOmitido omitido)
            {
                progreso.Report(new EventoDeInstalacion(i, EstadoDePaso.Omitido, omitido.Message));
                continue;
            }
            catch (Exception e)
            {
                resultado.Error = $"{Pasos[i]}: {ProcesoDeInstalacion.Describir(e)}";
                progreso.Report(new EventoDeInstalacion(i, EstadoDePaso.Error, ProcesoDeInstalacion.Describir(e)));
                return resultado;
            }
            progreso.Report(new EventoDeInstalacion(i, resultado.Avisos.Count > avisosAntes ? EstadoDePaso.CompletadoConAviso : EstadoDePaso.Completado, "Listo."));
        }

        resultado.Exito = true;
        return resultado;
    }

    private void QuitarServicio(Action<string> registrar)
    {
        if (_ops.ConsultarServicio(Producto.NombreDelServicio) == EstadoDeServicio.NoInstalado)
            throw new ProcesoDeInstalacion.PasoOmitido("El servicio no estaba instalado.");
        _ops.DetenerYEliminarServicio(Producto.NombreDelServicio);
        registrar("Servicio detenido y quitado.");
    }

    private void QuitarCertificado(Action<string> registrar)
    {
        var cer = Path.Combine(_carpeta, "certificado-panel.cer");
        if (!File.Exists(cer)) throw new ProcesoDeInstalacion.PasoOmitido("No había certificado del panel.");

        // El huella se calcula del .cer en vez de escribirlo a mano: escribirlo mal habría sacado de
        // confianza el certificado de otra cosa.
        using var certificado = new System.Security.Cryptography.X509Certificates.X509Certificate2(cer);
        _ops.QuitarCertificadoDeConfianza(certificado.Thumbprint);
        registrar("Certificado quitado de las entidades de confianza.");
    }

    private void BorrarArchivos(ResultadoDeDesinstalacion resultado, Action<string> registrar)
    {
        if (!Directory.Exists(_carpeta)) throw new ProcesoDeInstalacion.PasoOmitido("La carpeta de instalación ya no existe.");

        if (_borrarDatos)
        {
            _ops.EliminarCarpeta(_carpeta);
            registrar("Carpeta de instalación borrada, con la configuración y los datos.");
            return;
        }

        foreach (var archivo in Directory.EnumerateFiles(_carpeta, "*", SearchOption.AllDirectories).ToList())
        {
            var rel = Path.GetRelativePath(_carpeta, archivo);
            if (EsDato(rel)) continue;
            _ops.EliminarArchivo(archivo);
        }

        // Las subcarpetas que quedaron vacías se quitan, de la más profunda a la menos; lo que queda en la
        // carpeta se informa como conservado.
        foreach (var d in Directory.EnumerateDirectories(_carpeta, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).ToList())
            if (!Directory.EnumerateFileSystemEntries(d).Any()) _ops.EliminarCarpeta(d);
        foreach (var entrada in Directory.EnumerateFileSystemEntries(_carpeta))
            resultado.Conservados.Add(Path.GetRelativePath(_carpeta, entrada));

        registrar($"Se conservó la configuración y los datos en {_carpeta}.");
    }
}
