using Licenciamiento.Nucleo;
using CybeTia.Models;
using CybeTia.Services;
using Microsoft.AspNetCore.Http;
using Serilog;

// CybeTia — escucha, corrige y reenvía a Milestone los eventos de zona que mandan las cámaras Elmebex.

// Modo --huella: imprime la huella exacta de esta PC (la que hay que enviar para licenciar) y sale sin arrancar.
if (args.Contains("--huella"))
{
    // The fingerprint mode runs before the logger and the licence check, so an unlicensed machine
    // can still print the value needed to license it.
    var (huella, fuentes) = HuellaDeMaquina.Calcular();
    Console.WriteLine("Huella de este servidor: " + HuellaDeMaquina.Formatear(huella));
    Console.WriteLine("Valor exacto: " + huella);
    Console.WriteLine("Fuentes: " + string.Join(", ", fuentes));
    return;
}

// A bootstrap logger lets licence messages reach the console before the host exists. UseSerilog
// replaces it once the host is built.
Serilog.Log.Logger = new Serilog.LoggerConfiguration()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateBootstrapLogger();

// Licencia antes de levantar nada.
GuardiaDeArranque.ExigirOAbortar("CybeTia", m => Serilog.Log.Warning("{Licencia}", m));
// The content root is pinned to the executable's folder because a Windows service does not start
// with its working directory there. Without this, the configuration and static files would not be
// found.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Host.UseWindowsService(o => o.ServiceName = "CybeTia");
builder.Host.UseSerilog((ctx, cfg) => cfg.ReadFrom.Configuration(ctx.Configuration).WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "hzb-.log"), rollingInterval: Serilog.RollingInterval.Day, retainedFileCountLimit: 30,
        fileSizeLimitBytes: 50_000_000, rollOnFileSizeLimit: true, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));

// Each options class binds to its own configuration section. A missing section leaves that class
// at its defaults rather than failing.
builder.Services.Configure<OpcionesEventServer>(builder.Configuration.GetSection("EventServer"));
builder.Services.Configure<OpcionesMipHelper>(builder.Configuration.GetSection("MipHelper"));
builder.Services.Configure<OpcionesMapeo>(builder.Configuration.GetSection("Mapeo"));
builder.Services.Configure<OpcionesPuente>(builder.Configuration.GetSection("Puente"));
builder.Services.Configure<OpcionesMantenimiento>(builder.Configuration.GetSection("Mantenimiento"));
builder.Services.Configure<OpcionesPanel>(builder.Configuration.GetSection("Panel"));
builder.Services.Configure<OpcionesRespaldoSql>(builder.Configuration.GetSection("RespaldoSql"));

builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<AnalyticsEventSink>();
// The interface is forwarded to the same singleton, so injecting either the interface or the
// concrete type gives one shared instance.
builder.Services.AddSingleton<IEventSink>(sp => sp.GetRequiredService<AnalyticsEventSink>());
builder.Services.AddSingleton<MipHelperClient>();
// The same instance serves both as the client and as the inventory.
builder.Services.AddSingleton<IInventario>(sp => sp.GetRequiredService<MipHelperClient>());
builder.Services.AddSingleton<RespaldoSql>();
builder.Services.AddSingleton<MapeoDeSlots>();

// Controlador único de todas las conexiones que el puente abre a las cámaras.
builder.Services.AddSingleton(sp =>
{
    var o = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<OpcionesPuente>>().Value;
    // The limits are read once, when the singleton is built. Later configuration changes take
    // effect only after a restart.
    return new PuertaDeConexion(o.ConexionesSimultaneas, TimeSpan.FromMilliseconds(o.MsEntreConexiones));
});

// El diagnóstico del administrador: a qué cámaras ya no se conecta el puente.
builder.Services.AddSingleton<SaludDelPuente>();

// Reinicio y parada desde el panel: la parada la pide el ciclo de vida del host; el reinicio sale con codigo 1
// (por defecto) para que la recuperacion del servicio de Windows lo vuelva a arrancar.
builder.Services.AddSingleton(sp => new ReinicioDelServicio(
    sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<OpcionesPuente>>(),
    sp.GetRequiredService<ILogger<ReinicioDelServicio>>(),
    detener: () => sp.GetRequiredService<IHostApplicationLifetime>().StopApplication()));

// La sesión del panel se valida contra Milestone.
builder.Services.AddSingleton<IValidadorDeUsuario, ValidadorEnMilestone>();
builder.Services.AddSingleton<SesionesDelPanel>();
builder.Services.AddSingleton<GestorDePollers>();
// The hosted service is resolved from the singleton, so the endpoints read the same instance whose
// loops are running. Registering the type twice would create two separate instances.
builder.Services.AddHostedService(sp => sp.GetRequiredService<GestorDePollers>());
builder.Services.AddSingleton<MantenimientoPeriodico>();
// This uses the same pattern as the pollers, so the maintenance report endpoint sees the running
// instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<MantenimientoPeriodico>());
builder.Services.ConfigureHttpJsonOptions(o => { o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()); o.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase; });

var urls = builder.Configuration["Urls"] ?? "";
// A certificate is obtained or created only when some configured URL uses HTTPS. Plain HTTP setups
// never touch it.
if (urls.Contains("https://", StringComparison.OrdinalIgnoreCase))
{
    var cert = CertificadoDelPanel.ObtenerOCrear(AppContext.BaseDirectory);
    Serilog.Log.Information("Panel con HTTPS: certificado autofirmado {Huella}, vence {Vence:yyyy-MM-dd}", cert.Thumbprint, cert.NotAfter);
    builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
}

var app = builder.Build();

const string CookieSesion = "hzb_sesion";

// El candado del panel: decide quién puede entrar y a qué páginas. Ver ProteccionDelPanel.Evaluar.
app.Use(async (HttpContext contexto, Func<Task> siguiente) =>
{
    // Singletons are resolved from the root provider on every request. This is fine because none
    // of them are scoped.
    var sesiones = app.Services.GetRequiredService<SesionesDelPanel>();
    var token = contexto.Request.Cookies[CookieSesion];
    var ruta = contexto.Request.Path.Value ?? "";
    var veredicto = ProteccionDelPanel.Evaluar(
        contexto.Connection.RemoteIpAddress,
        contexto.Connection.LocalIpAddress,
        contexto.Request.Host.Host,
        contexto.Request.Method,
        contexto.Request.Headers.ContainsKey(ProteccionDelPanel.Encabezado),
        app.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<OpcionesPanel>>().Value.SoloLocal,
        System.Environment.MachineName,
        sesiones.UsuarioDe(token) is not null);

    // La pantalla de entrada y la llave del HTTPS no se pueden exigir con sesión (se pedirían a sí mismas).
    var abierta = ruta.Equals("/login.html", StringComparison.OrdinalIgnoreCase)
               || ruta.Equals("/api/login", StringComparison.OrdinalIgnoreCase)
               || ruta.Equals("/certificado.cer", StringComparison.OrdinalIgnoreCase);
    // The open routes bypass the gate only when the verdict is RequiereLogin. Under any other
    // refusal, the login page and the certificate are blocked too.
    if (veredicto == VeredictoDelPanel.RequiereLogin && abierta)
    {
        await siguiente();
        return;
    }

    // Una pestaña sin sesión no muestra un "No autorizado": vuelve a la entrada.
    if (veredicto == VeredictoDelPanel.RequiereLogin && !ruta.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
    {
        contexto.Response.Redirect("/login.html");
        return;
    }

    // Whatever is still refused ends here. API calls without a session get 401, and every other
    // refusal gets 403 with a plain-text reason.
    if (veredicto != VeredictoDelPanel.Permitido)
    {
        contexto.Response.StatusCode = veredicto == VeredictoDelPanel.RequiereLogin ? StatusCodes.Status401Unauthorized : StatusCodes.Status403Forbidden;
        contexto.Response.ContentType = "text/plain; charset=utf-8";
        await contexto.Response.WriteAsync(ProteccionDelPanel.Motivo(veredicto));
        return;
    }
    await siguiente();
});

// Static files are served after the gate, so the HTML pages themselves are protected. Moving these
// calls above the gate would expose them.
app.UseDefaultFiles();
app.UseStaticFiles();

// Entrar: se compara contra Milestone, que es de todos modos donde se administra el sistema.
app.MapPost("/api/login", async (CredencialesDelPanel c, SesionesDelPanel sesiones, HttpContext http, Microsoft.Extensions.Options.IOptions<OpcionesPanel> panel) =>
{
    // With SoloLocal set, no session is ever issued, even if the gate let the request through.
    if (panel.Value.SoloLocal)
    {
        return Results.Json(new { error = "El acceso desde la red está deshabilitado." }, statusCode: StatusCodes.Status403Forbidden);
    }
    var origen = http.Connection.RemoteIpAddress?.ToString() ?? "desconocido";
    // The remote address goes to the session store as the origin, or "desconocido" when the
    // connection has none.
    var (resultado, token) = await sesiones.IniciarAsync(c.Usuario, c.Clave, origen, http.RequestAborted);
    switch (resultado)
    {
        // MaxAge is clamped to at least one hour. For example, HorasDeSesion of 0 or -3 still
        // yields a one-hour cookie.
        case ResultadoDeLogin.Ok:
            // Cookie HttpOnly: el panel la acompaña sola y el JavaScript no puede leerla. SameSite=Strict corta los
            // disparos cruzados; Secure solo viaja por HTTPS (el panel ya se puede servir con él).
            http.Response.Cookies.Append(CookieSesion, token!, new CookieOptions
            {
                HttpOnly = true,
                Secure = http.Request.IsHttps,
                SameSite = SameSiteMode.Strict,
                Path = "/",
                MaxAge = TimeSpan.FromHours(Math.Max(1, panel.Value.HorasDeSesion)),
            });
            // The echoed user is trimmed, and a null user comes back as an empty string.
            return Results.Ok(new { usuario = (c.Usuario ?? "").Trim() });
        case ResultadoDeLogin.Bloqueado:
            return Results.Json(new { error = "Demasiados intentos fallidos. Esperá unos minutos." }, statusCode: StatusCodes.Status429TooManyRequests);
        case ResultadoDeLogin.SinServidor:
            return Results.Json(new { error = "No se pudo consultar a Milestone para validar el usuario." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        case ResultadoDeLogin.SinUsuarioConfigurado:
            return Results.Json(new { error = "La instalación no tiene un usuario básico configurado." }, statusCode: StatusCodes.Status403Forbidden);
        case ResultadoDeLogin.NoPermitido:
            return Results.Json(new { error = "Ese usuario no tiene permitido el acceso al panel." }, statusCode: StatusCodes.Status403Forbidden);
        default:
            // Any result not listed above is reported as wrong credentials.
            return Results.Json(new { error = "Usuario o contraseña incorrectos." }, statusCode: StatusCodes.Status401Unauthorized);
    }
});

// El certificado que firmó el panel, para que cada navegador pueda confiar en él.
app.MapGet("/certificado.cer", () =>
{
    var ruta = Path.Combine(AppContext.BaseDirectory, CertificadoDelPanel.ArchivoCer);
    // The file is read in full on every request. The endpoint returns 404 until the certificate
    // file exists.
    return File.Exists(ruta) ? Results.File(File.ReadAllBytes(ruta), "application/x-x509-ca-cert", "certificado-panel-elmebex.cer") : Results.NotFound();
});

app.MapPost("/api/logout", (SesionesDelPanel sesiones, HttpContext http) =>
{
    // A request without the cookie passes null to Cerrar.
    sesiones.Cerrar(http.Request.Cookies[CookieSesion]);
    http.Response.Cookies.Delete(CookieSesion);
    return Results.Ok();
});

// Sesión + si el panel se está mirando desde este mismo PC.
app.MapGet("/api/sesion", (SesionesDelPanel sesiones, HttpContext http) =>
    new { local = ProteccionDelPanel.EsEsteEquipo(http.Connection.RemoteIpAddress, http.Connection.LocalIpAddress), usuario = sesiones.UsuarioDe(http.Request.Cookies[CookieSesion]) });

app.MapGet("/api/estado", (GestorDePollers g) => new
{
    servicio = g.Estados.OrderBy(e => e.Nombre),
    generado = DateTimeOffset.Now,
});

// Un resumen para el administrador: si el puente está bien, trabajando o con un problema.
app.MapGet("/api/salud", (GestorDePollers g, AnalyticsEventSink sink,
    Microsoft.Extensions.Options.IOptions<OpcionesMipHelper> mip, Microsoft.Extensions.Options.IOptions<OpcionesEventServer> evt) =>
{
    // The pause state comes from the sink and is combined with the per-camera states into a single
    // snapshot.
    var instantanea = g.Salud.Instantanea(g.Estados, eventServerEnPausa: sink.EnPausa, pausadoHasta: sink.PausadoHasta);
    var servidores = EstadosDeServidores.Armar(g.Salud, sink, mip.Value, evt.Value, DateTimeOffset.UtcNow);
    return new
    {
        nivel = instantanea.Nivel,
        resumen = instantanea.Resumen,
        fase = instantanea.Fase,
        progreso = instantanea.Progreso,
        camarasTotal = instantanea.CamarasTotal,
        camarasEnLinea = instantanea.CamarasEnLinea,
        problemas = instantanea.Problemas,
        momento = instantanea.Momento,
        version = VersionDelServicio.Texto,
        servidores,
    };
});

// El reinicio del puente desde el panel.
app.MapPost("/api/servicio/reiniciar", (ReinicioDelServicio reinicio, HttpContext http) =>
{
    var origen = http.Connection.RemoteIpAddress?.ToString() ?? "desconocido";
    // The 15-second wait is a fixed figure sent to the panel, not a measured value.
    return reinicio.Solicitar(origen) switch
    {
        ResultadoDeReinicio.Aceptado => Results.Json(new
        {
            estado = "aceptado",
            // Cuánto tarda el puente en volver a responder.
            esperaSegundos = 15,
        }, statusCode: StatusCodes.Status202Accepted),
        ResultadoDeReinicio.Reciente => Results.Conflict(new { error = "Ya se pidió un reinicio hace instantes." }),
        ResultadoDeReinicio.NoEsServicio => Results.Conflict(new { error = "El programa no corre como servicio de Windows: reinicielo a mano." }),
        _ => Results.Json(new { error = "El reinicio desde el panel está deshabilitado en la configuración." }, statusCode: StatusCodes.Status403Forbidden),
    };
});

// Detener el puente desde el panel.
app.MapPost("/api/servicio/detener", (ReinicioDelServicio servicio, HttpContext http) =>
{
    var origen = http.Connection.RemoteIpAddress?.ToString() ?? "desconocido";
    // Stop and restart share one request guard, so a recent request of either kind yields
    // Reciente.
    return servicio.SolicitarParada(origen) switch
    {
        ResultadoDeReinicio.Aceptado => Results.Json(new { estado = "aceptado" }, statusCode: StatusCodes.Status202Accepted),
        ResultadoDeReinicio.Reciente => Results.Conflict(new { error = "Ya se pidió una parada o un reinicio hace instantes." }),
        ResultadoDeReinicio.NoEsServicio => Results.Conflict(new { error = "El programa no corre como servicio de Windows: cerralo a mano." }),
        _ => Results.Json(new { error = "Detener el servicio desde el panel está deshabilitado en la configuración." }, statusCode: StatusCodes.Status403Forbidden)
    };
});

// El reporte de la última vuelta del mantenimiento periódico.
app.MapGet("/api/mantenimiento", (MantenimientoPeriodico m) => new { ultimo = m.Ultimo });

// The log is returned in the reverse of the order Bitacora holds it.
app.MapGet("/api/bitacora", (GestorDePollers g) => g.Bitacora.Reverse());

app.MapGet("/api/camaras", async (GestorDePollers g, MapeoDeSlots mapeo) =>
{
    // Las asignaciones se leen una sola vez y se reparten por cámara.
    var asignaciones = await mapeo.TodasAsync();
    return g.Estados.OrderBy(e => e.Nombre).Select(estado => new
    {
        camaraId = estado.CamaraId,
        nombre = estado.Nombre,
        ip = estado.Ip,
        estado = estado.Estado.ToString(),
        ultimoEvento = estado.UltimoEvento,
        ultimoError = estado.UltimoError,
        zonasSinSlot = estado.ZonasSinSlot,
        carpetas = g.CarpetasDe(estado.CamaraId),
        ultimaLecturaDeReglas = estado.UltimaLecturaDeReglas,
        leyendoReglas = estado.LeyendoReglas || estado.LecturaPedida,
        zonasNuevasUltimaLectura = estado.ZonasNuevasUltimaLectura,
        canales = asignaciones.Where(a => a.CamaraId == estado.CamaraId).OrderBy(a => a.Espacio).ThenBy(a => a.Slot).Select(a => new {
            espacio = a.Espacio.ToString(), slot = a.Slot, indice = a.IndiceEnCamara, habilitada = a.Habilitada, vistaPorLaCamara = a.VistaEnLaCamara,
            grupo = a.Grupo, nombre = a.NombreParaMostrar(estado.Nombre), nombreEnCamara = a.NombreAmigable, evento = a.TipoDeEvento(true), eventoDelGrupo = a.TipoDeEventoDeGrupo(true), eventoLibre = a.TipoDeEvento(false),
        }),
    });
});

// Pedir una lectura inmediata de las reglas de una cámara. La lectura real corre en el hilo de la cámara; esto solo
// la despierta.
app.MapPost("/api/camaras/{camaraId}/reglas/actualizar", (string camaraId, GestorDePollers g) => g.SolicitarLecturaDeReglas(camaraId) switch
{
    ResultadoDeSolicitud.Aceptada => Results.Json(new { estado = "aceptada" }, statusCode: StatusCodes.Status202Accepted),
    ResultadoDeSolicitud.YaEnCurso => Results.Ok(new { estado = "en-curso" }),
    ResultadoDeSolicitud.SinConexion => Results.Conflict(new { error = "La cámara no está en línea. Sus reglas se leen solas apenas se conecte." }),
    _ => Results.NotFound(new { error = "No existe esa cámara." }),
});

app.MapPost("/api/zona", async (ActualizacionDeZona cambio, MapeoDeSlots mapeo) =>
{
    // Enum.TryParse ignores case here and also accepts numeric strings. A numeric string not
    // defined in the enum still parses.
    if (!Enum.TryParse<EspacioDeIndices>(cambio.Espacio, ignoreCase: true, out var espacio))
    {
        return Results.BadRequest(new { error = "Espacio invalido" });
    }
    await mapeo.ActualizarAsync(cambio.CamaraId, espacio, cambio.IndiceEnCamara, cambio.Nombre, cambio.Habilitada);
    return Results.Ok();
});

// Asignar o quitar el grupo de una zona o línea; el gestor se entera del cambio.
app.MapPost("/api/zona/grupo", async (AsignacionDeGrupo cambio, MapeoDeSlots mapeo, GestorDePollers g) =>
{
    // This is the same parsing rule as the zone update.
    if (!Enum.TryParse<EspacioDeIndices>(cambio.Espacio, ignoreCase: true, out var espacio))
    {
        return Results.BadRequest(new { error = "Espacio invalido" });
    }
    // Group 0 means "no group" and is stored as null. Valid values run from 0 to 5.
    int? grupo = cambio.Grupo == 0 ? null : cambio.Grupo;
    if (cambio.Grupo is < 0 or > 5)
    {
        return Results.BadRequest(new { error = "El grupo debe estar entre 0 (sin grupo) y 5." });
    }
    var ok = await mapeo.AsignarGrupoAsync(cambio.CamaraId, espacio, cambio.IndiceEnCamara, grupo);
    if (!ok)
    {
        return Results.NotFound(new { error = "No existe esa zona o linea." });
    }
    // The manager is told about the change only after the mapping confirmed that the zone or line
    // exists.
    g.CambioDeGrupo(cambio.CamaraId, espacio, cambio.IndiceEnCamara);
    return Results.Ok();
});

// Without desde, only the latest sequence is returned with an empty list. A client can take that
// as its cursor and then poll with desde set to it.
app.MapGet("/api/actividad", (long? desde, GestorDePollers g) => new
{
    ultima = g.UltimaActividad,
    eventos = (desde is null ? Enumerable.Empty<ActividadDeZona>() : g.ActividadDesde(desde.Value)).Select(a => new { secuencia = a.Secuencia, camaraId = a.CamaraId, espacio = a.Espacio.ToString(), indice = a.Indice, activo = a.Activo, evento = a.Evento, resultado = a.Resultado, grupo = a.Grupo, grupoRetenido = a.GrupoRetenido })
});

// Probar un evento desde el panel.
app.MapPost("/api/probar", async (PruebaDeEvento prueba, AnalyticsEventSink sink) =>
{
    // The reply is always 200. The ok field carries whatever the sink returned for the send.
    return Results.Ok(new { ok = await sink.EnviarAsync(prueba.Tipo, prueba.CamaraId, "Evento de prueba desde el panel", DateTimeOffset.UtcNow) });
});

app.Run();
