using System.Collections.Concurrent;
using CybeTia.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CybeTia.Services;

/// <summary>
/// Mantiene un poller por camara del inventario que lee el stream de eventos
/// SUNAPI y traduce los disparos de zona a tipos de evento hacia XProtect.
/// </summary>
public sealed class GestorDePollers : BackgroundService
{
    private readonly IInventario _inventario;
    private readonly MapeoDeSlots _mapeo;
    private readonly IEventSink _sink;
    private readonly PuertaDeConexion _puerta;
    private readonly ILogger<GestorDePollers> _log;
    private readonly OpcionesPuente _cfg;
    private readonly ConcurrentDictionary<string, EstadoDeCamara> _estados = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pollers = new();
    // Ultimo disparo traducido por (camara, tipo, indice): anti-rebote
    private readonly ConcurrentDictionary<string, DateTimeOffset> _ultimoDisparo = new();

    // Bitacora en memoria de los ultimos eventos traducidos
    private readonly ConcurrentQueue<string> _bitacora = new();
    // Un pedido de lectura a la vez por camara: la proxima vuelta del relector
    // lo atiende (no se acumulan pedidos).
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _pedidos = new();

    private readonly ConcurrentQueue<ActividadDeZona> _actividad = new();
    // (camara|grupo) -> zonas activas (espacio|indice) de ese grupo
    private readonly ConcurrentDictionary<string, HashSet<string>> _activosPorGrupo = new();
    private long _secuenciaDeActividad;
    private volatile IReadOnlyList<CarpetaDeVideo> _carpetas = Array.Empty<CarpetaDeVideo>();

    public GestorDePollers(
        IInventario inventario,
        MapeoDeSlots mapeo,
        IEventSink sink,
        PuertaDeConexion puerta,
        IOptions<OpcionesPuente> opciones,
        ILogger<GestorDePollers> log,
        SaludDelPuente? salud = null)
    {
        _inventario = inventario;
        _mapeo = mapeo;
        _sink = sink;
        _puerta = puerta;
        _log = log;
        _cfg = opciones.Value;
        // Sin el (tests) se queda en una instancia propia
        Salud = salud ?? new SaludDelPuente();
    }

    /// <summary>Estado de cada camara conocida.</summary>
    public IReadOnlyCollection<EstadoDeCamara> Estados => _estados.Values.ToList();

    /// <summary>Ultimas lineas de la bitacora en vivo.</summary>
    public IReadOnlyCollection<string> Bitacora => _bitacora.ToList();

    public int PollersActivos => _pollers.Count;

    /// <summary>Rutas de las carpetas que contienen la camara.</summary>
    public IReadOnlyList<string[]> CarpetasDe(string camaraId) =>
        _carpetas
            .Where(c => c.CamaraIds.Contains(camaraId))
            .Select(c => c.Ruta.ToArray())
            .ToList();

    /// <summary>Ultima secuencia de actividad: sirve de cursor para pedir lo nuevo.</summary>
    public long UltimaActividad => Interlocked.Read(ref _secuenciaDeActividad);

    /// <summary>Actividad posterior a la secuencia dada (primero lo mas antiguo).</summary>
    public IReadOnlyList<ActividadDeZona> ActividadDesde(long secuencia) =>
        _actividad.Where(a => a.Secuencia > secuencia).ToList();

    /// <summary>Pedido de lectura de la camara, si existe.</summary>
    internal SemaphoreSlim? PedidoDe(string camaraId) =>
        _pedidos.GetValueOrDefault(camaraId);

    public SaludDelPuente Salud { get; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Tambien sin inventario: son puramente de salida hacia XProtect
        Salud.IniciarFase(FaseDeArranque.TiposDeEvento);
        try
        {
            await AsegurarTiposAsync(ct);
            Salud.TiposDeEventoListos(true);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Salud.TiposDeEventoListos(false);
            _log.LogError(ex, "No se pudieron asegurar los tipos de evento analitico");
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RefrescarInventarioAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogError(ex, "Fallo el refresco de inventario");
            }

            try
            {
                // The refresh is periodic, so cameras added or removed later are picked up on the
                // next pass.
                await Task.Delay(TimeSpan.FromMinutes(_cfg.MinutosEntreRefrescos), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Detener pollers al apagar
        foreach (var cts in _pollers.Values)
            cts.Cancel();
    }

    /// <summary>
    /// Los tipos fijos que el puente asegura al arrancar (hacia XProtect).
    /// </summary>
    private async Task AsegurarTiposAsync(CancellationToken ct)
    {
        // Se leen las asignaciones vigentes; los indices por espacio son fijos
        await _mapeo.TodasAsync();
        // These fixed counts must match the indices and groups that the mapping can assign. Types
        // outside this range are never created.
        const int indicesPorEspacio = 5;
        const int grupos = 5;

        // Por deteccion e indice: inicio y, si se emiten, fin
        var nombres = new List<string>();
        foreach (var det in new[] { Deteccion.Intrusion, Deteccion.CruceDeLinea })
        {
            for (int i = 1; i <= indicesPorEspacio; i++)
            {
                nombres.Add($"{det.NombreBase()}_{i}"); // inicio
                // End types exist only when ends are emitted. ProcesarAsync also drops ends under
                // the same setting.
                if (_cfg.EmitirEventosDeFin)
                    nombres.Add($"{det.NombreBase()}_{i} End");
            }
        }
        // Tipos de los grupos: inicio y, si se emiten, fin
        for (int g = 1; g <= grupos; g++)
        {
            nombres.Add(AsignacionDeSlot.NombreDeGrupo(g)); // inicio
            if (_cfg.EmitirEventosDeFin) nombres.Add(AsignacionDeSlot.NombreDeGrupo(g) + " End");
        }
        await _inventario.AsegurarTiposDeEventoAsync(nombres, ct);
    }

    internal async Task RefrescarInventarioAsync(CancellationToken ct)
    {
        Salud.IniciarFase(FaseDeArranque.Inventario);
        var camaras = await _inventario.ObtenerCamarasElmebexAsync(ct);
        Salud.InventarioObtenido(camaras is not null);
        // Carpetas: una lectura mientras las camaras responden; si el servidor no
        // devuelve la tabla se conserva la anterior
        var carpetas = camaras is not null ? await _inventario.ObtenerCarpetasAsync(ct) : null;
        // Folders are read only when cameras were obtained. A null result keeps the previous
        // table.
        if (carpetas is not null) _carpetas = carpetas;
        // When the inventory is unavailable, nothing is stopped or started, so a transient failure
        // does not tear down working pollers.
        if (camaras is null)
        {
            _log.LogWarning("Inventario no disponible: se conservan los {N} pollers activos", _pollers.Count);
            return;
        }

        var vistas = camaras.Select(c => c.CamaraId).ToHashSet();
        // Absences are marked before pollers are stopped, using the same set of seen ids.
        await _mapeo.MarcarAusenciasAsync(vistas, DateTimeOffset.UtcNow);

        // Apagar pollers de camaras que ya no estan en el inventario
        foreach (var id in _pollers.Keys.Where(k => !vistas.Contains(k)).ToList())
        {
            if (_pollers.TryRemove(id, out var cts))
            {
                // The state is kept, marked Detenida with a timestamp, so LimpiarCamarasQuitadas
                // can remove it after the retention period.
                cts.Cancel();
                cts.Dispose();
                _pedidos.TryRemove(id, out _);
                if (_estados.TryGetValue(id, out var e))
                {
                    e.Estado = EstadoCamara.Detenida;
                    e.DetenidaDesde = DateTimeOffset.UtcNow;
                }
                _log.LogInformation("Poller detenido: {Id}", id);
            }
        }

        // Arrancar pollers nuevos
        foreach (var camara in camaras)
        {
            if (_pollers.ContainsKey(camara.CamaraId)) continue;
            // El token propio se crea antes de tomarlo por ganador: si otro lo
            // gano, se descarta
            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Two refreshes can race on the same camera. Only the TryAdd winner starts a poller,
            // and the loser disposes its unused source.
            if (!_pollers.TryAdd(camara.CamaraId, cts))
            {
                cts.Dispose();
                continue;
            }

            _estados[camara.CamaraId] = new EstadoDeCamara
            {
                CamaraId = camara.CamaraId,
                Nombre = camara.Nombre,
                Ip = camara.Ip,
            };

            // The launch itself is not cancellable. The poller observes cts.Token, which is linked
            // to the service token, so shutdown or removal still stops it.
            _ = Task.Run(() => CorrerPollerAsync(camara, cts.Token), CancellationToken.None);
        }

        // Con el inventario recorrido, arranca la conexion de cada camara
        Salud.IniciarFase(FaseDeArranque.ConectandoCamaras);
    }

    /// <summary>
    /// Una camara: conexion SUNAPI con reconexion y backoff. Al conectar lee las
    /// reglas y las relee en paralelo mientras dura la conexion; los disparos
    /// se traducen aqui mismo, al llegar.
    /// </summary>
    private async Task CorrerPollerAsync(CamaraElmebex camara, CancellationToken ct)
    {
        var estado = _estados[camara.CamaraId];
        var backoff = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                estado.Estado = EstadoCamara.Conectando;
                using var cliente = new SunapiClient(camara, _log);

                // Reglas primero; despues los disparos se traducen al llegar
                var conteo = await LeerReglasAsync(camara, cliente, estado, ct);

                estado.Estado = EstadoCamara.EnLinea;
                estado.ErroresSeguidos = 0;
                estado.UltimoError = null;
                backoff = TimeSpan.FromSeconds(2);

                _log.LogInformation("{Camara} en linea, {N} zonas", camara.Nombre, conteo);

                // Los "activos" del agrupador son por conexion: tras una reconexion
                // el estado inicial vuelve a contar
                OlvidarActivos(camara.CamaraId);

                // Relector de reglas en paralelo mientras dure el stream
                using var lectura = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var relector = Task.Run(() => RelectorDeReglasAsync(camara, cliente, estado, lectura.Token), CancellationToken.None);
                try
                {
                    await foreach (var ev in cliente.LeerEventosAsync(ct))
                    {
                        estado.UltimoDato = DateTimeOffset.UtcNow;
                        await ProcesarAsync(camara, ev, estado);
                    }
                }
                finally
                {
                    // The relector is cancelled and awaited before the using block disposes
                    // cliente, so it never uses a disposed client. Its errors are swallowed
                    // because the stream result decides the reconnect.
                    lectura.Cancel();
                    try { await relector; } catch (Exception) { }
                }

                _log.LogDebug("{Camara}: stream cerrado, reconectando", camara.Nombre);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                estado.Estado = EstadoCamara.Detenida;
                break;
            }
            catch (Exception ex)
            {
                estado.ErroresSeguidos++;
                estado.UltimoError = ex.Message;
                // More than 5 consecutive failures, meaning from the sixth onward, marks the
                // camera as a persistent error. It keeps retrying anyway.
                estado.Estado = estado.ErroresSeguidos > 5
                    ? EstadoCamara.ErrorPersistente
                    : EstadoCamara.Reconectando;

                // El primer fallo queda en Warning; los siguientes, en Debug
                if (estado.ErroresSeguidos == 1)
                    _log.LogWarning(ex, "{Camara}: error en el stream", camara.Nombre);
                else
                    _log.LogDebug("{Camara}: error #{N}: {Msg}",
                        camara.Nombre, estado.ErroresSeguidos, ex.Message);
            }

            try { await Task.Delay(backoff, ct); } catch (OperationCanceledException) { break; }
            // The backoff doubles after each pass and is capped at SegundosBackoffMax: 2, 4, 8, 16
            // s and so on. A successful connect resets it to 2 s.
            backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, _cfg.SegundosBackoffMax));
        }
    }

    /// <summary>
    /// Pide leer ya las reglas de una camara, sin esperar a la lectura programada.
    /// Una sola lectura a la vez por camara; si ya hay una en curso o pedida, la
    /// nueva no se encola.
    /// </summary>
    public ResultadoDeSolicitud SolicitarLecturaDeReglas(string camaraId)
    {
        // The camera needs both a state and a live poller. A stopped camera keeps its state entry
        // until cleanup, but it has no poller.
        if (!_estados.TryGetValue(camaraId, out var estado) || !_pollers.ContainsKey(camaraId))
            return ResultadoDeSolicitud.NoExiste;

        if (estado.Estado != EstadoCamara.EnLinea) return ResultadoDeSolicitud.SinConexion;
        // Reporting "already in progress" here avoids touching the semaphore while a read is
        // running or still waiting to be served.
        if (estado.LeyendoReglas || estado.LecturaPedida) return ResultadoDeSolicitud.YaEnCurso;

        var pedido = _pedidos.GetOrAdd(camaraId, _ => new SemaphoreSlim(0, 1));
        // The flag is set before Release so the relector's finally is what clears it, after the
        // read it triggers.
        estado.LecturaPedida = true;
        // The semaphore has a maximum count of 1. A second Release before the relector consumes
        // the first throws SemaphoreFullException, so pending requests never pile up.
        try { pedido.Release(); }
        catch (SemaphoreFullException) { return ResultadoDeSolicitud.YaEnCurso; }
        return ResultadoDeSolicitud.Aceptada;
    }

    /// <summary>
    /// Una lectura de reglas: descubre las zonas y refresca la asignacion de
    /// slots. Compartida por la lectura de conexion y la periodica.
    /// </summary>
    private async Task<int> LeerReglasAsync(CamaraElmebex camara, SunapiClient cliente, EstadoDeCamara estado, CancellationToken ct)
    {
        estado.LeyendoReglas = true;
        try
        {
            var antes = (await _mapeo.DeCamaraAsync(camara.CamaraId)).Count;
            // El tope corta el descubrimiento y la reconciliacion que le sigue
            IReadOnlyList<ZonaDescubierta> zonas;
            IReadOnlyList<ZonaDescubierta> sinSlot;
            // The gate is held across discovery and reconciliation, which limits how many cameras
            // do this at once. The timeout covers only the time spent inside.
            using (await _puerta.EntrarAsync(ct))
            {
                using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limite.CancelAfter(TimeSpan.FromSeconds(_cfg.SegundosMaxDescubrimiento));
                zonas = await cliente.DescubrirZonasAsync(limite.Token);
                sinSlot = await _mapeo.ReconciliarAsync(camara.CamaraId, zonas);
            }
            var despues = (await _mapeo.DeCamaraAsync(camara.CamaraId)).Count;
            estado.ZonasMapeadas = despues;
            estado.ZonasSinSlot = sinSlot
                .Select(z => $"{z.Espacio} {z.IndiceEnCamara}")
                .ToList();
            // The count is clamped at 0 because reconciliation can leave fewer mappings than
            // before.
            estado.ZonasNuevasUltimaLectura = Math.Max(0, despues - antes);
            estado.UltimaLecturaDeReglas = DateTimeOffset.UtcNow;
            return zonas.Count;
        }
        finally { estado.LeyendoReglas = false; }
    }

    /// <summary>
    /// Relee las reglas de la camara cada cierto intervalo, o antes si llega un
    /// pedido, mientras dura la conexion.
    /// </summary>
    private async Task RelectorDeReglasAsync(CamaraElmebex camara, SunapiClient cliente, EstadoDeCamara estado, CancellationToken ct)
    {
        // A zero or negative setting turns off scheduled rereads. Only on-demand requests then
        // trigger a read.
        var intervalo = TimeSpan.FromMinutes(Math.Max(0, _cfg.MinutosEntreLecturasDeReglas));
        var pedido = _pedidos.GetOrAdd(camara.CamaraId, _ => new SemaphoreSlim(0, 1));
        var primera = true;
        while (!ct.IsCancellationRequested)
        {
            // Programada: la primera apunta con desfase por camara (0-30% del
            // intervalo, al menos 30 s) para no leer todas las camaras a la vez
            // tras un arranque del puente. Un pedido a demanda sustituye la espera.
            var espera = intervalo <= TimeSpan.Zero
                ? Timeout.InfiniteTimeSpan
                : primera
                    ? TimeSpan.FromTicks(Math.Max(
                        DesfaseEscalonado(camara.CamaraId, intervalo).Ticks,
                        TimeSpan.FromSeconds(30).Ticks))
                    : intervalo;
            // Only the first wait uses the staggered offset. Every later wait uses the full
            // interval.
            primera = false;

            bool aPedido;
            try
            {
                aPedido = await EsperarLecturaAsync(pedido, espera, ct);
            }
            catch (OperationCanceledException) { break; }

            try
            {
                var conteo = await LeerReglasAsync(camara, cliente, estado, ct);
                // Lo periodico se calla si no hubo cambios
                if (aPedido || estado.ZonasNuevasUltimaLectura > 0)
                    _log.LogInformation(
                        "{Camara}: reglas releidas ({Motivo}): {Zonas} zonas, {Nuevas} nuevas",
                        camara.Nombre, aPedido ? "a pedido" : "programada", conteo, estado.ZonasNuevasUltimaLectura);
                else
                    _log.LogDebug(
                        "{Camara}: reglas releidas (programada): {Zonas} zonas, sin cambios",
                        camara.Nombre, conteo);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning(
                    "{Camara}: no se pudieron releer las reglas ({Motivo}); se reintenta en la proxima lectura",
                    camara.Nombre, ex.Message);
            }
            finally
            {
                // This clears the request flag even when the read fails, so a new request can be
                // accepted.
                estado.LecturaPedida = false;
            }
        }
    }

    /// <summary>
    /// Desfase estable (fraccion del intervalo) por camara, por hash FNV-1a: las
    /// camaras no releen sus reglas todas a la vez tras un arranque, y cada
    /// una cae en un momento propio y repetible.
    /// </summary>
    internal static TimeSpan DesfaseEscalonado(string camaraId, TimeSpan intervalo)
    {
        if (intervalo <= TimeSpan.Zero) return TimeSpan.Zero;
        unchecked
        {
            // These are the FNV-1a 32-bit offset basis and prime. The unchecked block lets the
            // multiplication wrap modulo 2^32 instead of throwing.
            uint hash = 2166136261;
            foreach (var c in camaraId)
            {
                hash ^= c;
                hash *= 16777619;
            }
            // The hash divided by 2^32 gives a fraction in [0, 1), which scales the interval. For
            // example, a hash of 2147483648 gives 0.5, so a 60-minute interval yields a 30-minute
            // offset. The same id always gives the same offset.
            return TimeSpan.FromTicks((long)(intervalo.Ticks * (hash / 4294967296.0)));
        }
    }

    /// <summary>
    /// Espera hasta que vence la espera o llega un pedido de lectura. Devuelve
    /// true si hubo pedido; lanza si se cancela.
    /// </summary>
    internal static async Task<bool> EsperarLecturaAsync(SemaphoreSlim pedido, TimeSpan espera, CancellationToken ct)
    {
        using var corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // With Timeout.InfiniteTimeSpan the delay never fires, so only a request or cancellation
        // ends the wait.
        var temporizador = Task.Delay(espera, corte.Token);
        var solicitud = pedido.WaitAsync(corte.Token);
        var primero = await Task.WhenAny(temporizador, solicitud);
        var aPedido = primero == solicitud && solicitud.IsCompletedSuccessfully;
        // Cancelling the linked source ends whichever of the delay or the wait is still pending.
        corte.Cancel();
        // Both tasks are awaited so that no WaitAsync is left pending. A pending one could
        // silently take the next Release meant for a later wait.
        try { await Task.WhenAll(temporizador, solicitud); } catch (OperationCanceledException) { }
        ct.ThrowIfCancellationRequested();
        // A request can win the semaphore even after corte is cancelled. In that case WaitAsync
        // has already taken the permit, so returning true keeps that request from being lost.
        return aPedido || solicitud.IsCompletedSuccessfully;
    }

    internal async Task ProcesarAsync(CamaraElmebex camara, EventoDeZona evento, EstadoDeCamara estado)
    {
        var espacio = evento.Deteccion.Espacio();
        var asignacion = await _mapeo.ResolverAsync(camara.CamaraId, espacio, evento.IndiceEnCamara);

        if (asignacion is null)
        {
            // Zona sin slot: se registra en el panel y no se envia a XProtect
            RegistrarActividad(camara, espacio, evento, "(sin asignar)", "sin-asignar");
            return;
        }

        var tipo = asignacion.TipoDeEvento(evento.Activo);

        // Deshabilitada: el puente no envia la senal
        if (!asignacion.Habilitada)
        {
            RegistrarActividad(camara, espacio, evento, tipo, "deshabilitada", asignacion.Grupo);
            return;
        }

        // Sin eventos de fin configurados, los fines se omiten
        if (!evento.Activo && !_cfg.EmitirEventosDeFin) return;

        // Anti-rebote: un inicio en menos de MsAntiRebote de otro del mismo (camara, tipo, indice) se descarta
        if (evento.Activo && _cfg.MsAntiRebote > 0)
        {
            // The key starts with the camera id and a separator, which lets cleanup remove it by
            // prefix.
            var claveAntiRebote = $"{camara.CamaraId}|{evento.Deteccion}|{evento.IndiceEnCamara}";
            var ahora = DateTimeOffset.UtcNow;
            if (_ultimoDisparo.TryGetValue(claveAntiRebote, out var ultimo) &&
                (ahora - ultimo).TotalMilliseconds < _cfg.MsAntiRebote)
            {
                RegistrarActividad(camara, espacio, evento, tipo, "rebote", asignacion.Grupo);
                return;
            }
            // Only starts update the timestamp, so ends are never debounced. A bounced start does
            // not move the timestamp, which keeps the window anchored at the last start that was
            // sent.
            _ultimoDisparo[claveAntiRebote] = ahora;
        }

        // Fusion en el agrupador: la senal de grupo es un OR a nivel de puente
        // sobre sus zonas activas. grupoRetenido = el OR sigue en alto tras este fin.
        string? tipoDeGrupo = null;
        bool grupoRetenido = false;
        if (asignacion.Grupo is int grupoN)
        {
            var activosDelGrupo = _activosPorGrupo.GetOrAdd($"{camara.CamaraId}|{grupoN}", _ => new HashSet<string>());
            var claveDeZona = $"{evento.Deteccion.Espacio()}|{evento.IndiceEnCamara}";
            bool siguenAbiertas;
            // The HashSet is not thread-safe, and several events for the same group can be
            // processed concurrently.
            lock (activosDelGrupo)
            {
                if (evento.Activo) activosDelGrupo.Add(claveDeZona);
                else activosDelGrupo.Remove(claveDeZona);
                siguenAbiertas = activosDelGrupo.Count > 0;
            }
            // The group goes low only when its last active zone ends. An earlier end sends only
            // the zone's own type.
            if (!evento.Activo && siguenAbiertas)
                grupoRetenido = true; // el OR sigue en alto: el grupo no baja
            else
                tipoDeGrupo = asignacion.TipoDeEventoDeGrupo(evento.Activo);
        }

        // Etiqueta descriptiva para el evento
        var etiqueta = asignacion.NombreParaMostrar(camara.Nombre);
        var queEs = evento.Deteccion.Espacio() == EspacioDeIndices.Area ? "area" : "linea";
        var ok = await _sink.EnviarAsync(tipo, camara.CamaraId,
            $"{etiqueta} ({queEs} {evento.IndiceEnCamara} de la camara -> slot {asignacion.Slot})",
            evento.Momento);
        // The result is sent only if both sends were accepted. A skipped group send counts as
        // accepted.
        var grupoOk = true;
        if (tipoDeGrupo is not null)
        {
            grupoOk = await _sink.EnviarAsync(tipoDeGrupo, camara.CamaraId,
                $"{etiqueta} ({queEs} {evento.IndiceEnCamara} de la camara -> grupo {AsignacionDeSlot.NombreDeGrupo(asignacion.Grupo!.Value)})",
                evento.Momento);
        }

        estado.UltimoEvento = DateTimeOffset.UtcNow;
        var marca = tipoDeGrupo is null ? tipo : tipo + " + " + tipoDeGrupo;
        RegistrarActividad(camara, espacio, evento, marca,
            ok && grupoOk ? "enviado" : "rechazado", asignacion.Grupo, grupoRetenido);
        var hora = evento.Momento.LocalDateTime.ToString("HH:mm:ss");
        var dir = evento.Activo ? "INICIO" : " fin  ";
        Anotar($"{hora}  {dir}  {camara.Nombre}  {marca}  [{etiqueta}]{(ok && grupoOk ? "" : "  << RECHAZADO")}");
    }

    /// <summary>
    /// Anota cada senal de zona con su tipo y resultado (enviada, rechazada,
    /// rebote, deshabilitada o sin asignar) en la actividad reciente.
    /// </summary>
    private void RegistrarActividad(
        CamaraElmebex camara, EspacioDeIndices espacio, EventoDeZona evento,
        string tipo, string resultado, int? grupo = null, bool grupoRetenido = false)
    {
        // Increment makes sequences unique and ordered across concurrent pollers, which
        // ActividadDesde relies on.
        long secuencia = Interlocked.Increment(ref _secuenciaDeActividad);
        _actividad.Enqueue(new ActividadDeZona(
            Secuencia: secuencia, CamaraId: camara.CamaraId, Espacio: espacio,
            Indice: evento.IndiceEnCamara, Activo: evento.Activo,
            Momento: DateTimeOffset.UtcNow, Evento: tipo, Resultado: resultado,
            Grupo: grupo, GrupoRetenido: grupoRetenido));
        // Activity is capped at the newest 500 entries. Sequence numbers keep increasing, so a
        // cursor stays valid after trimming.
        while (_actividad.Count > 500)
            _actividad.TryDequeue(out _);
    }

    /// <summary>
    /// Retira el rastro local (estado, pedido, activos del agrupador y marcas de
    /// anti-rebote) de las camaras que ya no estan en el inventario y llevan mas
    /// de <paramref name="retencion"/> detenidas. Devuelve los retiros.
    /// </summary>
    public int LimpiarCamarasQuitadas(DateTimeOffset ahora, TimeSpan retencion)
    {
        // Only cameras stopped longer than the retention period, and with no poller that came back
        // in the meantime, are removed.
        var retirar = _estados.Values
            .Where(e => e.Estado == EstadoCamara.Detenida
                        && e.DetenidaDesde is { } desde && ahora - desde > retencion
                        && !_pollers.ContainsKey(e.CamaraId))
            .Select(e => e.CamaraId)
            .ToList();
        foreach (var id in retirar)
        {
            _estados.TryRemove(id, out _);
            _pedidos.TryRemove(id, out _);
            OlvidarActivos(id);
            // The separator in the prefix keeps a removal for "cam1" from also matching keys of
            // "cam10".
            foreach (var clave in _ultimoDisparo.Keys.Where(k => k.StartsWith(id + "|", StringComparison.Ordinal)).ToList())
                _ultimoDisparo.TryRemove(clave, out _);
        }
        return retirar.Count;
    }

    /// <summary>
    /// Olvida las zonas activas de la camara en todos sus grupos del agrupador.
    /// </summary>
    internal void OlvidarActivos(string camaraId)
    {
        // Keys are "camera|group", so this clears every group of the camera.
        foreach (var clave in _activosPorGrupo.Keys.Where(k => k.StartsWith(camaraId + "|", StringComparison.Ordinal)).ToList())
            _activosPorGrupo.TryRemove(clave, out _);
    }

    /// <summary>
    /// El grupo de una zona cambio: la zona se quita de las zonas activas de
    /// todos los grupos de la camara.
    /// </summary>
    public void CambioDeGrupo(string camaraId, EspacioDeIndices espacio, int indice)
    {
        var claveDeZona = $"{espacio}|{indice}";
        foreach (var (clave, activos) in _activosPorGrupo)
        {
            if (!clave.StartsWith(camaraId + "|", StringComparison.Ordinal)) continue;
            // The zone is removed from every group of the camera because its previous group is not
            // known here.
            lock (activos) activos.Remove(claveDeZona);
        }
    }

    private void Anotar(string linea)
    {
        // The log is capped at the newest 300 lines.
        _bitacora.Enqueue(linea);
        // Bitacora corta en memoria
        while (_bitacora.Count > 300)
            _bitacora.TryDequeue(out _);
    }
}
