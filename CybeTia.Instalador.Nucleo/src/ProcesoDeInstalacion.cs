using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Licenciamiento.Nucleo;

namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Orquesta la instalación: copia de archivos, configuración, permisos, servicio,
/// firewall, inicio automático y verificación del servicio contra XProtect.
/// Toda la operativa del sistema queda detrás de <see cref="IOperaciones"/>.
/// </summary>
public sealed class ProcesoDeInstalacion
{
    public const string ArchivoDeMapeo = "mapeo-slots.json";
    public const string ArchivoDeConfiguracion = "appsettings.json";

    /// <summary>
    /// Veces que se intenta arrancar el servicio.
    /// </summary>
    internal const int IntentosDeInicio = 3;
    internal static readonly TimeSpan EsperaEntreIntentos = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Lo que el servicio tiene que seguir corriendo después de pedirle el
    /// arranque para que el arranque cuente como exitoso.
    /// </summary>
    internal static readonly TimeSpan EsperaDeArranque = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Lo que se espera a que el servicio informe en su registro el primer
    /// inventario de cámaras.
    /// </summary>
    internal static readonly TimeSpan EsperaDeInventario = TimeSpan.FromSeconds(45);

    public static readonly IReadOnlyList<string> Pasos =
    [
        "Detener la instalación anterior",
        "Copiar los archivos",
        "Instalar la licencia",
        "Configurar la conexión con XProtect",
        "Otorgar permisos a la cuenta del servicio",
        "Crear el servicio de Windows",
        "Abrir el puerto del panel en el firewall",
        "Instalar el icono de la bandeja",
        "Iniciar el servicio",
        "Verificar la conexión con XProtect",
    ];

    private readonly IOperaciones _ops;
    private readonly OpcionesDeInstalacion _opciones;
    private readonly string _carpetaDelPaquete;
    private readonly string _rutaDeLicencia;
    private readonly Func<string, ResultadoDeValidacion> _validarLicencia;
    /// <summary>Cuándo se pidió el arranque; la verificación lee solo lo que el servicio escribió desde entonces.</summary>
    private DateTime _servicioIniciadoA;

    public ProcesoDeInstalacion(
        IOperaciones ops,
        OpcionesDeInstalacion opciones,
        string carpetaDelPaquete,
        string rutaDeLicencia,
        Func<string, ResultadoDeValidacion>? validarLicencia = null)
    {
        _ops = ops;
        _opciones = opciones;
        _carpetaDelPaquete = carpetaDelPaquete;
        _rutaDeLicencia = rutaDeLicencia;
        _validarLicencia = validarLicencia ?? (ruta => GuardiaDeArranque.Verificar(Producto.ModuloDeLicencia, ruta));
    }

    public ResultadoDeInstalacion Ejecutar(IProgress<EventoDeInstalacion> progreso)
    {
        var resultado = new ResultadoDeInstalacion();
        var destino = _opciones.RutaDeInstalacion;

        var pasos = new Action<Action<string>>[]
        {
            registrar => DetenerAnterior(registrar),
            registrar => CopiarArchivos(destino, registrar),
            registrar => InstalarLicencia(destino, registrar),
            registrar => Configurar(destino, registrar),
            registrar => OtorgarPermisos(destino, registrar),
            registrar => CrearServicio(destino, registrar),
            registrar => AbrirFirewall(registrar),
            registrar => InstalarBandeja(destino, registrar),
            registrar => IniciarServicio(destino, registrar),
            registrar => VerificarConexion(destino, resultado, registrar),
        };

        for (var paso = 0; paso < pasos.Length; paso++)
        {
            // The step index reported here is the same index into Pasos, so the array of step
            // actions and Pasos must stay in the same order and length.
            progreso.Report(new EventoDeInstalacion(paso, EstadoDePaso.EnCurso, Pasos[paso]));

            // Counting warnings before the step lets only the ones this step added decide between
            // CompletadoConAviso and Completado.
            var avisosAntes = resultado.Avisos.Count;
            try
            {
                // Free-form progress lines go out with index -1 so the listener can tell them from
                // step state changes.
                pasos[paso](mensaje => progreso.Report(new EventoDeInstalacion(-1, EstadoDePaso.EnCurso, mensaje)));
            }
            catch (PasoOmitido omitido)
            {
                // A skipped step is not a failure: the loop goes on with the next step and the
                // result can still end as success.
                progreso.Report(new EventoDeInstalacion(paso, EstadoDePaso.Omitido, omitido.Message));
                continue;
            }
            catch (Exception ex)
            {
                // Describir recorre InnerException para que el mensaje incluya
                // también la causa
                var mensajeDelError = Describir(ex);
                resultado.Error = $"{Pasos[paso]}: {mensajeDelError}";
                progreso.Report(new EventoDeInstalacion(paso, EstadoDePaso.Error, mensajeDelError));
                // The first failing step ends the installation; later steps never run, and Exito
                // stays false.
                return resultado;
            }

            var huboAvisos = resultado.Avisos.Count > avisosAntes;
            progreso.Report(new EventoDeInstalacion(paso, huboAvisos ? EstadoDePaso.CompletadoConAviso : EstadoDePaso.Completado,
                huboAvisos ? string.Join(" ", resultado.Avisos.Skip(avisosAntes)) : "Listo."));
        }

        // The panel URL uses the machine address only when the panel is reachable from the
        // network; otherwise it points to localhost.
        resultado.UrlDelPanel = _opciones.PanelAccesibleDesdeLaRed
            ? $"https://{_ops.DireccionLocal()}:{_opciones.PuertoDelPanel}"
            : $"https://localhost:{_opciones.PuertoDelPanel}";
        resultado.Exito = true;
        return resultado;
    }

    private void DetenerAnterior(Action<string> registrar)
    {
        if (_ops.ConsultarServicio(Producto.NombreDelServicio) == EstadoDeServicio.NoInstalado)
        {
            // With no previous service there is nothing to stop, so the step is reported as
            // skipped rather than done.
            throw new PasoOmitido("No había una instalación anterior.");
        }
        registrar("Deteniendo y quitando el servicio existente...");
        _ops.DetenerYEliminarServicio(Producto.NombreDelServicio);
    }

    private void CopiarArchivos(string destino, Action<string> registrar)
    {
        Directory.CreateDirectory(destino);

        var carpetaDocs = Path.Combine(destino, "wwwroot", "docs");
        try
        {
            // Docs are removed first so pages dropped from the new package don't survive an
            // upgrade; failure to remove them is tolerated.
            if (Directory.Exists(carpetaDocs)) Directory.Delete(carpetaDocs, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        var copiados = 0;
        foreach (var archivo in Directory.EnumerateFiles(_carpetaDelPaquete, "*", SearchOption.AllDirectories))
        {
            var relativo = Path.GetRelativePath(_carpetaDelPaquete, archivo);
            var destinoDelArchivo = Path.Combine(destino, relativo);

            // The tray executable may be running; it is renamed out of the way before the copy
            // below overwrites its path.
            if (relativo == Path.Combine(Producto.CarpetaDeBandeja, Producto.EjecutableDeBandeja))
            {
                ApartarEjecutableEnUso(destinoDelArchivo);
            }

            // Mantiene el mapeo de zonas al actualizar versión
            if (relativo == ArchivoDeMapeo && File.Exists(destinoDelArchivo)) continue;
            // appsettings.json se trata aparte: preserva la configuración del cliente
            if (relativo == ArchivoDeConfiguracion && File.Exists(destinoDelArchivo))
            {
                ConservarConfiguracion(archivo, destinoDelArchivo, registrar);
                continue;
            }

            // Relative paths can include subfolders that don't exist yet in the destination.
            Directory.CreateDirectory(Path.GetDirectoryName(destinoDelArchivo)!);
            File.Copy(archivo, destinoDelArchivo, overwrite: true);
            copiados++;
        }
        registrar($"{copiados} archivos copiados a {destino}.");

        // Runs after the copy so that the backup just made by ConservarConfiguracion is also
        // covered.
        CerrarCopiasConContrasena(destino, registrar);
        InstalarDesinstalador(destino, registrar);
        if (File.Exists(Path.Combine(destino, ArchivoDeMapeo)))
            registrar("Se conservó el mapeo de zonas existente.");
    }

    /// <summary>
    /// Libera el ejecutable de la bandeja para poder reemplazarlo durante una
    /// actualización. No se puede borrar un .exe en uso, pero sí
    /// renombrarlo.
    /// </summary>
    private void ApartarEjecutableEnUso(string ruta)
    {
        var carpeta = Path.GetDirectoryName(ruta)!;
        // On a first install the tray folder doesn't exist yet, so there is nothing to move aside.
        if (!Directory.Exists(carpeta)) return;

        // Renombrados en una instalación anterior y ya sin proceso atado
        foreach (var viejo in Directory.EnumerateFiles(carpeta, Path.GetFileName(ruta) + ".viejo-*"))
        {
            try { File.Delete(viejo); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        if (!File.Exists(ruta)) return;
        try
        {
            // The timestamp suffix matches the ".viejo-*" pattern swept above, so the next install
            // deletes this file once no process holds it.
            File.Move(ruta, $"{ruta}.viejo-{DateTime.Now:yyyyMMddHHmmss}");
        }
        catch (IOException)
        {
            // If even renaming fails, the tray process is closed so the copy can overwrite the
            // file.
            _ops.CerrarProceso(Producto.ProcesoDeBandeja);
        }
    }

    /// <summary>
    /// Copia el instalador junto al producto y lo registra como desinstalador
    /// de Windows. Si algo falla solo advierte: la instalación ya está completa.
    /// </summary>
    private void InstalarDesinstalador(string destino, Action<string> registrar)
    {
        // Without a known installer path there is nothing to register, and the step is left
        // silent.
        if (string.IsNullOrEmpty(_opciones.EjecutableDelInstalador) ||
            !File.Exists(_opciones.EjecutableDelInstalador)) return;

        try
        {
            var enDestino = Path.Combine(destino, Producto.ArchivoDelDesinstalador);
            // When the installer is already running from the destination, copying it onto itself
            // is skipped.
            if (!EsElMismoArchivo(_opciones.EjecutableDelInstalador, enDestino))
            {
                File.Copy(_opciones.EjecutableDelInstalador, enDestino, overwrite: true);
            }

            _ops.RegistrarDesinstalador(Producto.ClaveDeDesinstalacion, Producto.NombreCorto,
                Producto.Version, enDestino, destino);
            registrar("Desinstalador agregado a Aplicaciones instaladas de Windows.");
        }
        catch (Exception ex)
        {
            registrar($"No se pudo registrar el desinstalador ({Describir(ex)}).");
        }
    }

    /// <summary>
    /// Copias con contrasena anteriores: las deja en el mismo ACL que
    /// <c>appsettings.json</c>, no las borra.
    /// </summary>
    private void CerrarCopiasConContrasena(string destino, Action<string> registrar)
    {
        var cerradas = 0;
        foreach (var copia in Directory.EnumerateFiles(destino, ArchivoDeConfiguracion + ".bak-*"))
        {
            // Only backups that hold a password get restricted; the others are left as they are.
            if (!ConfiguradorDeAppsettings.GuardaContrasena(File.ReadAllText(copia))) continue;
            _ops.RestringirArchivo(copia, _opciones.CuentaDelServicio);
            cerradas++;
        }
        if (cerradas > 0)
            registrar($"Se restringió el acceso a {cerradas} copia(s) de configuración anteriores que guardaban una contraseña.");
    }

    /// <summary>
    /// Conserva la configuración instalada, le agrega las claves nuevas del
    /// paquete y deja una copia de respaldo de la anterior.
    /// </summary>
    private void ConservarConfiguracion(string delPaquete, string instalado, Action<string> registrar)
    {
        // The backup is written before the merge so the previous file survives even if the merge
        // or the write fails.
        var respaldo = $"{instalado}.bak-{DateTime.Now:yyyyMMddHHmmss}";
        File.Copy(instalado, respaldo, overwrite: true);
        if (ConfiguradorDeAppsettings.GuardaContrasena(File.ReadAllText(respaldo)))
        {
            _ops.RestringirArchivo(respaldo, _opciones.CuentaDelServicio);
        }

        try
        {
            var combinacion = ConfiguradorDeAppsettings.ConservarExistente(
                File.ReadAllText(instalado), File.ReadAllText(delPaquete));
            File.WriteAllText(instalado, combinacion.Json);

            registrar(combinacion.ClavesAgregadas.Count == 0
                ? $"Se conservó la configuración existente (copia en {Path.GetFileName(respaldo)})."
                : $"Se conservó la configuración existente y se agregaron {combinacion.ClavesAgregadas.Count} claves nuevas " +
                  $"({string.Join(", ", combinacion.ClavesAgregadas.Take(6))}{(combinacion.ClavesAgregadas.Count > 6 ? ", …" : "")}). " +
                  $"Copia en {Path.GetFileName(respaldo)}.");
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // An unreadable installed file is replaced by the package one; the backup above keeps
            // the original.
            File.Copy(delPaquete, instalado, overwrite: true);
            registrar($"El appsettings.json instalado no se pudo leer: se usó el del paquete. El anterior quedó en {Path.GetFileName(respaldo)}.");
        }
    }

    private void InstalarLicencia(string destino, Action<string> registrar)
    {
        var destinoDeLicencia = Path.Combine(destino, "licencia.lic");
        // Validation runs on the copied file, so a copy that is damaged or refused fails this
        // step. The licence kept by a previous installation is validated where it is.
        if (!EsElMismoArchivo(_rutaDeLicencia, destinoDeLicencia))
        {
            File.Copy(_rutaDeLicencia, destinoDeLicencia, overwrite: true);
        }

        var resultado = _validarLicencia(destinoDeLicencia);
        if (!resultado.EsValida)
        {
            throw new InvalidOperationException(
                $"La licencia copiada no es válida ({resultado.Motivo}): {resultado.Detalle}");
        }
        registrar($"Licencia de '{resultado.Licencia?.Cliente}' instalada en {destinoDeLicencia}.");
    }

    private static bool EsElMismoArchivo(string uno, string otro) =>
        string.Equals(Path.GetFullPath(uno), Path.GetFullPath(otro), StringComparison.OrdinalIgnoreCase);

    private void Configurar(string destino, Action<string> registrar)
    {
        var archivo = Path.Combine(destino, ArchivoDeConfiguracion);
        // Runs after CopiarArchivos, which guarantees appsettings.json exists in the destination.
        var json = ConfiguradorDeAppsettings.Actualizar(File.ReadAllText(archivo), _opciones);
        File.WriteAllText(archivo, json);

        registrar($"Panel en el puerto {_opciones.PuertoDelPanel}, Event Server en {_opciones.HostDelEventServer}:{_opciones.PuertoDelEventServer}, VMS {_opciones.UriDelVms}.");

        if (_opciones.UsaUsuarioBasico)
        {
            // El archivo guarda la contraseña de la cuenta básica
            _ops.RestringirArchivo(archivo, _opciones.CuentaDelServicio);
            registrar(
                $"Acceso a XProtect con el usuario básico '{_opciones.UsuarioDelVms.Trim()}' " +
                $"({(_opciones.PermitirHttp ? "se admite http" : "solo https")}). " +
                "El archivo de configuración quedó legible solo para administradores y el servicio.");
        }
        else
        {
            registrar("Acceso a XProtect con la identidad de Windows de la cuenta del servicio.");
        }
    }

    private void OtorgarPermisos(string destino, Action<string> registrar)
    {
        // Compared by exact text, so only the literal "LocalSystem" skips granting permissions.
        if (_opciones.CuentaDelServicio == OpcionesDeInstalacion.CuentaLocalSystem)
        {
            throw new PasoOmitido("LocalSystem ya tiene acceso completo.");
        }
        _ops.OtorgarPermisos(destino, _opciones.CuentaDelServicio);
        registrar($"Permiso de modificación otorgado a {_opciones.CuentaDelServicio}.");
    }

    private void CrearServicio(string destino, Action<string> registrar)
    {
        _ops.CrearServicio(
            Producto.NombreDelServicio,
            Producto.NombreCorto,
            Path.Combine(destino, "CybeTia.exe"),
            _opciones.CuentaDelServicio,
            // Solo una cuenta de usuario lleva contraseña
            _opciones.EsCuentaDeUsuario ? _opciones.PasswordDelServicio : null,
            Producto.DescripcionDelServicio);
        registrar($"Servicio '{Producto.NombreDelServicio}' creado con inicio automático y reinicio ante fallas.");
    }

    private void AbrirFirewall(Action<string> registrar)
    {
        if (!_opciones.PanelAccesibleDesdeLaRed)
        {
            // The rule is removed so a rule left by a previous network-wide install stops exposing
            // the port.
            _ops.QuitarReglaDeFirewall(Producto.ReglaDeFirewall);
            throw new PasoOmitido("El panel solo se abre desde este equipo: no se abre ningún puerto.");
        }
        // Checked only when the panel is network-reachable; the local-only case already returned
        // above.
        if (!_opciones.AbrirFirewall)
        {
            throw new PasoOmitido("Desactivado en las opciones.");
        }
        _ops.ConfigurarFirewall(Producto.ReglaDeFirewall, _opciones.PuertoDelPanel);
        registrar($"Regla '{Producto.ReglaDeFirewall}' creada para el puerto TCP {_opciones.PuertoDelPanel}.");
    }

    private void InstalarBandeja(string destino, Action<string> registrar)
    {
        var ejecutable = Path.Combine(
            destino, Producto.CarpetaDeBandeja, Producto.EjecutableDeBandeja);
        if (!File.Exists(ejecutable))
        {
            throw new PasoOmitido("Este paquete no incluye el icono de la bandeja.");
        }

        _ops.RegistrarInicioAutomatico(Producto.InicioAutomaticoDeBandeja, ejecutable);
        _ops.IniciarEnLaSesionDelUsuario(ejecutable);
        registrar("Icono registrado para iniciarse con cada usuario y abierto en esta sesión.");
    }

    private void IniciarServicio(string destino, Action<string> registrar)
    {
        // Lee de antemano los archivos instalados para que el primer arranque
        // no tenga que esperar al disco.
        PrecargarArchivos(destino, registrar);

        // Logs written from this moment on are the ones attributed to this start attempt.
        var iniciadoA = _servicioIniciadoA = DateTime.Now;
        for (var intento = 1; ; intento++)
        {
            try
            {
                _ops.IniciarServicio(Producto.NombreDelServicio);
            }
            catch (Exception ex)
            {
                // El servicio a veces queda "Running" aunque la consulta que
                // pidió el arranque haya vencido: se confirma antes de rendirse.
                if (_ops.ConsultarServicio(Producto.NombreDelServicio) == EstadoDeServicio.Corriendo)
                {
                    registrar("El servicio terminó de arrancar con demora.");
                    break;
                }
                if (intento >= IntentosDeInicio)
                {
                    throw new InvalidOperationException(
                        FalloDeInicio(destino, iniciadoA, ex));
                }

                registrar($"El servicio no arrancó a tiempo (intento {intento} de {IntentosDeInicio}): {Describir(ex)} Se reintenta.");
                // The service process name is used to kill a half-started process before retrying.
                _ops.CerrarProceso(Producto.ProcesoDelServicio);
                _ops.Esperar(EsperaEntreIntentos);
                continue;
            }
            break;
        }

        registrar("Servicio iniciado, comprobando que se mantenga en ejecución...");
        // With a 1 s step and 12 s EsperaDeArranque, this checks the state 12 times; any
        // non-running state fails the step.
        for (var espera = TimeSpan.Zero; espera < EsperaDeArranque; espera += TimeSpan.FromSeconds(1))
        {
            _ops.Esperar(TimeSpan.FromSeconds(1));
            if (_ops.ConsultarServicio(Producto.NombreDelServicio) != EstadoDeServicio.Corriendo)
            {
                throw new InvalidOperationException(MotivoDeCaida(destino, iniciadoA));
            }
        }

        // Done after the stability check because the service generates the certificate file
        // itself.
        ConfiarEnElCertificadoDelPanel(destino, registrar);
    }

    /// <summary>
    /// Agrega a las entidades de confianza del equipo el certificado
    /// autofirmado que el servicio generó para el panel https. Si falta o
    /// Windows no lo permite, el panel sigue abriendo, solo con la
    /// advertencia del navegador.
    /// </summary>
    private void ConfiarEnElCertificadoDelPanel(string destino, Action<string> registrar)
    {
        var cer = Path.Combine(destino, "certificado-panel.cer");
        if (!File.Exists(cer))
        {
            registrar("El servicio todavía no generó el certificado del panel: el navegador va a mostrar una advertencia.");
            return;
        }
        try
        {
            _ops.ConfiarEnCertificado(cer);
            registrar("Certificado autofirmado del panel agregado a las entidades de confianza de este equipo.");
        }
        catch (Exception ex)
        {
            registrar($"No se pudo confiar en el certificado del panel ({Describir(ex)}). El navegador va a mostrar una advertencia.");
        }
    }

    /// <summary>
    /// Lee todos los archivos instalados para que queden en la caché de
    /// disco antes del primer arranque.
    /// </summary>
    private static void PrecargarArchivos(string destino, Action<string> registrar)
    {
        long bytes = 0;
        var archivos = 0;
        // A single 1 MB buffer is reused for every file; the count shown is in whole MB, so 1.5 MB
        // shows as 1.
        var buffer = new byte[1024 * 1024];
        foreach (var archivo in Directory.EnumerateFiles(destino, "*", SearchOption.AllDirectories))
        {
            try
            {
                // ReadWrite sharing allows reading files another process still has open for
                // writing.
                using var stream = new FileStream(archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                int leidos;
                while ((leidos = stream.Read(buffer, 0, buffer.Length)) > 0) bytes += leidos;
                archivos++;
            }
            catch (IOException)
            {
                // Algún archivo lo tiene tomado otro proceso: se omite
            }
            catch (UnauthorizedAccessException) { }
        }
        registrar($"Se leyeron {archivos} archivos ({bytes / (1024 * 1024)} MB) para acelerar el primer arranque.");
    }

    /// <summary>
    /// Mensaje de la excepción seguido de los de sus causas internas que no
    /// lo repiten.
    /// </summary>
    internal static string Describir(Exception ex)
    {
        var partes = new List<string> { ex.Message.Trim() };
        for (var causa = ex.InnerException; causa is not null; causa = causa.InnerException)
        {
            // Se omiten los mensajes repetidos
            if (!partes.Contains(causa.Message.Trim())) partes.Add(causa.Message.Trim());
        }
        // Example: "A" with causes "A" and "B" gives "A (B)".
        return partes.Count == 1
            ? partes[0]
            : $"{partes[0]} ({string.Join(" — ", partes.Skip(1))})";
    }

    private static string FalloDeInicio(string destino, DateTime desde, Exception ex)
    {
        var mensaje = $"El servicio no arrancó tras {IntentosDeInicio} intentos. Causa informada por Windows: {Describir(ex)}";

        var rechazo = Path.Combine(destino, GuardiaDeArranque.ArchivoDeRechazos);
        // The 2 s slack accepts a rejection written just before the start time was taken; older
        // rejections are ignored.
        if (File.Exists(rechazo) && File.GetLastWriteTime(rechazo) >= desde.AddSeconds(-2))
        {
            var ultimo = File.ReadLines(rechazo).LastOrDefault(l => l.Trim().Length > 0);
            if (ultimo is not null) mensaje += $" Licencia: {ultimo}";
        }

        // Los últimos errores y advertencias que el servicio escribió desde este arranque
        var avisos = DesdeElArranque(LeerLogMasReciente(Path.Combine(destino, "logs")), desde)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(l => l.Contains("[ERR]") || l.Contains("[WRN]") || l.Contains("[FTL]"))
            .TakeLast(3)
            .Select(l => l.Trim())
            .ToList();
        mensaje += avisos.Count > 0
            ? $" Últimos avisos del servicio: {string.Join(" | ", avisos)}"
            : " El servicio no llegó a escribir en su registro: suele ser un antivirus o un disco lento.";

        // Windows already shows the start failure, so the message points to a manual start instead
        // of a reinstall.
        return mensaje + " No hace falta reinstalar: esperá un minuto y ejecutá «Start-Service CybeTia».";
    }

    /// <summary>Explica por qué el servicio se detuvo después de iniciar.</summary>
    private static string MotivoDeCaida(string destino, DateTime desde)
    {
        var rechazo = Path.Combine(destino, GuardiaDeArranque.ArchivoDeRechazos);
        if (File.Exists(rechazo) && File.GetLastWriteTime(rechazo) >= desde.AddSeconds(-2))
        {
            var ultimo = File.ReadLines(rechazo).LastOrDefault(l => l.Trim().Length > 0);
            if (ultimo is not null) return $"El servicio se detuvo por la licencia. {ultimo}";
        }
        return $"El servicio se detuvo después de iniciar. Revisá los registros en {Path.Combine(destino, "logs")}.";
    }

    /// <summary>
    /// Espera el primer inventario de cámaras en el registro del servicio y traduce
    /// la falla más común: credenciales sin rol Administrators (VMO61008).
    /// </summary>
    private void VerificarConexion(string destino, ResultadoDeInstalacion resultado, Action<string> registrar)
    {
        registrar("Esperando el primer inventario de cámaras...");
        var carpetaDeLogs = Path.Combine(destino, "logs");

        var registro = "";
        for (var espera = TimeSpan.Zero; espera < EsperaDeInventario; espera += TimeSpan.FromSeconds(1))
        {
            registro = DesdeElArranque(LeerLogMasReciente(carpetaDeLogs), _servicioIniciadoA);
            // Any of these lines ends the wait early; otherwise the last read after 45 s is used.
            if (Regex.IsMatch(registro, @"Inventario: \d+ camaras|VMO61008|sufficient permissions|MipHelper devolvio error"))
            {
                break;
            }
            _ops.Esperar(TimeSpan.FromSeconds(1));
        }

        var error = Regex.Match(registro, @"MipHelper devolvio error: (.*)");
        // The permission rejection takes precedence over the generic MipHelper error.
        if (Regex.IsMatch(registro, @"VMO61008|sufficient permissions"))
        {
            resultado.Avisos.Add(_opciones.UsaUsuarioBasico
                ? $"XProtect rechaza al usuario básico '{_opciones.UsuarioDelVms.Trim()}' por falta de permisos: el servicio funciona pero no ve ninguna cámara. " +
                  "Agregalo al rol Administrators en Management Client > Seguridad > Roles y reiniciá el servicio."
                : $"XProtect rechaza a la cuenta '{_opciones.CuentaDelServicio}' por falta de permisos: el servicio funciona pero no ve ninguna cámara. " +
                  "Agregala al rol Administrators (Management Client > Seguridad > Roles; si el Management Server está en otro equipo, agregá la cuenta del equipo, DOMINIO\\NOMBRE$), " +
                  "o configurá un usuario básico administrador desde Opciones avanzadas. Después reiniciá el servicio.");
        }
        else if (error.Success)
        {
            var detalle = error.Groups[1].Value.Trim();
            resultado.Avisos.Add(_opciones.UsaUsuarioBasico
                ? $"No se pudo leer el inventario de XProtect con el usuario básico '{_opciones.UsuarioDelVms.Trim()}'{(detalle.Length > 0 ? ": " + detalle : "")}. Revisá " +
                  "usuario y contraseña; si el servidor no tiene https " +
                  "(o es anterior a 2021 R1), reinstalá marcando «Permitir conexión sin cifrar (http)»."
                : $"No se pudo leer el inventario de XProtect{(detalle.Length > 0 ? ": " + detalle : "")}. Revisá la dirección del VMS y los registros del servicio.");
        }

        var inventario = Regex.Match(registro, @"Inventario: (\d+) camaras");
        if (inventario.Success)
        {
            // The regex allows only digits, but a number too large for int would throw and fail
            // this step.
            resultado.CamarasDetectadas = int.Parse(inventario.Groups[1].Value);
            if (resultado.CamarasDetectadas == 0)
            {
                resultado.Avisos.Add("No se detectaron cámaras Elmebex con credenciales legibles. Verificá que haya hardware Elmebex habilitado en el Recording Server.");
            }
            else
            {
                registrar($"{resultado.CamarasDetectadas} cámaras Elmebex detectadas.");
            }
        }
        else if (resultado.Avisos.Count == 0)
        {
            resultado.Avisos.Add("El servicio está en ejecución, pero todavía no informó el inventario de cámaras. Revisá el panel en unos minutos.");
        }

        var tiposDeEvento = Regex.Match(registro, @"Analytics Event Types: (\d+) creados, (\d+) ya existian");
        if (tiposDeEvento.Success)
        {
            registrar($"Tipos de evento analítico listos ({tiposDeEvento.Groups[1].Value} creados, {tiposDeEvento.Groups[2].Value} existentes).");
        }
    }

    /// <summary>
    /// Las líneas del registro escritas desde <paramref name="desde"/>, con la holgura de 2 s de la licencia: el
    /// registro es diario y guarda el inventario de arranques anteriores. Las líneas sin hora (una excepción) quedan.
    /// </summary>
    internal static string DesdeElArranque(string registro, DateTime desde) => string.Join("\n", registro.Split('\n').Where(l =>
        !(l.Length >= 23 && DateTime.TryParseExact(l.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var momento) && momento < desde.AddSeconds(-2))));

    /// <summary>
    /// Lee el registro más reciente aunque el servicio lo tenga abierto para
    /// escribir.
    /// </summary>
    internal static string LeerLogMasReciente(string carpeta)
    {
        if (!Directory.Exists(carpeta)) return "";
        var dir = new DirectoryInfo(carpeta);
        // Only the most recently written .log file is read.
        var archivo = dir.GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (archivo is null) return "";
        try
        {
            using var stream = new FileStream(archivo.FullName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var lector = new StreamReader(stream);
            return lector.ReadToEnd();
        }
        catch (IOException)
        {
            // A read error counts as an empty log, so the caller keeps waiting.
            return "";
        }
    }

    /// <summary>Un paso que no corresponde hacer en esta instalación.</summary>
    internal sealed class PasoOmitido : Exception
    {
        public PasoOmitido(string motivo) : base(motivo) { }
    }
}
