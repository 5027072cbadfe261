using System.Text.Json;
using System.Text.Json.Serialization;
using CybeTia.Models;
using Microsoft.Extensions.Options;

namespace CybeTia.Services;

/// <summary>
/// Guarda la tabla "que CH de que grabador va a que slot" y la persiste en un JSON.
/// </summary>
/// <remarks>
/// <para>
/// Es el unico sitio que conoce las dos direcciones a la vez una zona de camara
/// (camara X, zona 5) y el slot del conector externo (slot 18). Todo lo demas trabaja
/// con slots.
/// </para>
/// <para>
/// El JSON obliga a hilar fino: los slots no pueden moverse de un arranque al siguiente o
/// el evento de XProtect ira a parar a la zona equivocada.
/// </para>
/// </remarks>
public sealed class MapeoDeSlots
{
    private readonly ILogger<MapeoDeSlots> _log;
    private readonly RespaldoSql _respaldo;

    /// <summary>
    /// Enums are stored as text, so the JSON keeps working if the enum values are reordered.
    /// </summary>
    private static readonly JsonSerializerOptions JsonCfg = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly OpcionesMapeo _cfg;
    private readonly SemaphoreSlim _candado = new(1, 1);
    private List<AsignacionDeSlot> _asignaciones = new();
    private bool _cargado;
    private Task _respaldoEnCurso = Task.CompletedTask;

    public MapeoDeSlots(IOptions<OpcionesMapeo> opciones, ILogger<MapeoDeSlots> log, RespaldoSql respaldo)
    {
        _log = log;  _respaldo = respaldo;
        _cfg = opciones.Value;
    }

    /// <summary>
    /// A relative path is taken from the executable folder, not from the working directory, which
    /// can differ when the process runs as a service.
    /// </summary>
    private string Archivo => Path.IsPathRooted(_cfg.ArchivoDeEstado)
        ? _cfg.ArchivoDeEstado
        : Path.Combine(AppContext.BaseDirectory, _cfg.ArchivoDeEstado);

    /// <summary>
    /// Las lecturas recorren la lista bajo el candado, porque las escrituras la cambian bajo el mismo, y
    /// devuelven una copia.
    /// </summary>
    public async Task<IReadOnlyList<AsignacionDeSlot>> TodasAsync()
    {
        await AsegurarCargadoAsync();
        await _candado.WaitAsync();
        try { return _asignaciones.ToList(); }
        finally { _candado.Release(); }
    }

    public async Task<IReadOnlyList<AsignacionDeSlot>> DeCamaraAsync(string camaraId)
    {
        await AsegurarCargadoAsync();
        await _candado.WaitAsync();
        try { return _asignaciones.Where(a => a.CamaraId == camaraId).ToList(); }
        finally { _candado.Release(); }
    }

    /// <summary>Busca el slot donde se proyecta una zona o linea concreta de una camara.</summary>
    public async Task<AsignacionDeSlot?> ResolverAsync(string camaraId, EspacioDeIndices espacio, int indice)
    {
        await AsegurarCargadoAsync();
        await _candado.WaitAsync();
        try
        {
            return _asignaciones.FirstOrDefault(a =>
                a.CamaraId == camaraId && a.Espacio == espacio && a.IndiceEnCamara == indice);
        }
        finally { _candado.Release(); }
    }

    /// <summary>
    /// Concilia lo descubierto contra lo guardado: reutiliza lo que ya estaba y asigna slot
    /// a lo nuevo. Lo que ha dejado de existir NO se borra: queda marcado como no visto en
    /// la camara.
    /// </summary>
    /// <returns>Zonas nuevas que no han cabido porque ya estan todos los slots ocupados.</returns>
    public async Task<IReadOnlyList<ZonaDescubierta>> ReconciliarAsync(
        string camaraId, IReadOnlyList<ZonaDescubierta> descubiertas)
    {
        // Every write reloads and saves under the same lock, so two concurrent reconciles cannot
        // hand out the same slot.
        await _candado.WaitAsync();
        try
        {
            await CargarSinCandadoAsync();

            var sinLugar = new List<ZonaDescubierta>();
            // Snapshot of this camera's records; other cameras are untouched, and records whose
            // zone vanished are kept.
            var delaCamara = _asignaciones.Where(a => a.CamaraId == camaraId).ToList();

            // Todo lo que ya estaba se marca; lo que no aparece se queda sin confirmar pero
            // conserva su slot por si vuelve.
            foreach (var a in delaCamara)
                a.VistaEnLaCamara = descubiertas.Any(d =>
                    d.Espacio == a.Espacio && d.IndiceEnCamara == a.IndiceEnCamara);

            foreach (var zona in descubiertas)
            {
                var existente = delaCamara.FirstOrDefault(a =>
                    a.Espacio == zona.Espacio && a.IndiceEnCamara == zona.IndiceEnCamara);
                // Matching is by space and index only, so a zone that reappears keeps the slot it
                // had even after a stretch marked as not seen.
                if (existente is not null) continue;   // siempre mismo numero -> mismo slot

                // Slots are counted per space, so zone 3 and line 3 of the same camera can both
                // hold slot 1; only the pair space plus slot is unique within a camera.
                var ocupados = delaCamara.Where(a => a.Espacio == zona.Espacio)
                    .Select(a => a.Slot).ToHashSet();

                // Takes the lowest free slot from 1 to SlotsPorCamara. Range never yields 0, so
                // FirstOrDefault returning 0 means every slot is taken; with SlotsPorCamara at 0
                // or below every zone ends up here.
                var libre = Enumerable.Range(1, _cfg.SlotsPorCamara).FirstOrDefault(s => !ocupados.Contains(s));
                // A zone that does not fit gets no record at all, so on the next reconcile it is
                // tried again and can take a slot freed by OlvidarAusentesAsync.
                if (libre == 0)
                {
                    _log.LogWarning("{Camara}: {Espacio} {Indice} no entra, los {N} slots estan ocupados",
                        camaraId, zona.Espacio, zona.IndiceEnCamara, _cfg.SlotsPorCamara);
                    sinLugar.Add(zona);
                    continue;
                }

                var nueva = new AsignacionDeSlot
                {
                    CamaraId          = camaraId,
                    Espacio           = zona.Espacio,
                    IndiceEnCamara    = zona.IndiceEnCamara,
                    Slot              = libre,
                };
                _asignaciones.Add(nueva);
                // Also added to the local list so the next zone in this same loop sees this slot
                // as taken and does not receive it twice.
                delaCamara.Add(nueva);

                _log.LogInformation("{Camara}: {Espacio} {Indice} -> slot {Slot}",
                    camaraId, zona.Espacio, zona.IndiceEnCamara, libre);
            }

            // Saved even when nothing changed, because the VistaEnLaCamara flags above may have
            // changed.
            await GuardarSinCandadoAsync();
            return sinLugar;
        }
        finally { _candado.Release(); }
    }

    /// <summary>
    /// Cambia el nombre o la visibilidad que el VMS ve del slot de una zona/linea.
    /// Los dos a la vez o por separado; pasar solo lo que toque.
    /// </summary>
    public async Task ActualizarAsync(string camaraId, EspacioDeIndices espacio, int indice,
        string? nombre, bool? habilitada)
    {
        await _candado.WaitAsync();
        try
        {
            await CargarSinCandadoAsync();
            var a = _asignaciones.FirstOrDefault(x =>
                x.CamaraId == camaraId && x.Espacio == espacio && x.IndiceEnCamara == indice);
            if (a is null) return;

            // An empty or blank name clears the friendly name; null leaves it as it is.
            if (nombre is not null)
                a.NombreAmigable = string.IsNullOrWhiteSpace(nombre) ? null : nombre.Trim();
            if (habilitada.HasValue)
                a.Habilitada = habilitada.Value;

            await GuardarSinCandadoAsync();
        }
        finally { _candado.Release(); }
    }

    /// <summary>
    /// Asigna a una zona/linea un grupo entre 1 y 5, o se lo quita con null.
    /// <para>Devuelve <c>false</c> si no existe la asignacion.</para>
    /// </summary>
    public async Task<bool> AsignarGrupoAsync(string camaraId, EspacioDeIndices espacio, int indice, int? grupo)
    {
        // Checked before taking the lock, so an invalid group fails without loading or writing
        // anything.
        if (grupo is { } g && (g < 1 || g > 5))
            throw new ArgumentOutOfRangeException(nameof(grupo), "El grupo debe estar entre 1 y 5.");

        await _candado.WaitAsync();
        try
        {
            await CargarSinCandadoAsync();
            var zona = _asignaciones.FirstOrDefault(x =>
                x.CamaraId == camaraId && x.Espacio == espacio && x.IndiceEnCamara == indice);
            if (zona is null) return false;

            zona.Grupo = grupo;
            await GuardarSinCandadoAsync();
            return true;
        }
        finally { _candado.Release(); }
    }

    /// <summary>
    /// Anota desde cuando falta cada camara y quita la marca a las que vuelven a aparecer.
    /// Las asignaciones se conservan; solo <see cref="OlvidarAusentesAsync"/> las borra.
    /// </summary>
    /// <returns><c>true</c> si ha cambiado alguna marca.</returns>
    public async Task<bool> MarcarAusenciasAsync(IReadOnlySet<string> camaraIdsPresentes, DateTimeOffset ahora)
    {
        await _candado.WaitAsync();
        try
        {
            await CargarSinCandadoAsync();
            var cambio = false;
            foreach (var a in _asignaciones)
            {
                var presente = camaraIdsPresentes.Contains(a.CamaraId);
                // Only the first absence is stamped; later calls keep the original time so the age
                // measured by OlvidarAusentesAsync keeps growing.
                if (presente && a.AusenteDesde is not null) { a.AusenteDesde = null; cambio = true; }
                else if (!presente && a.AusenteDesde is null) { a.AusenteDesde = ahora; cambio = true; }
            }
            if (cambio) await GuardarSinCandadoAsync();
            return cambio;
        }
        finally { _candado.Release(); }
    }

    /// <returns>Los ids de las camaras a las que se les han quitado asignaciones.</returns>
    public async Task<IReadOnlyList<string>> OlvidarAusentesAsync(DateTimeOffset limite)
    {
        await _candado.WaitAsync();
        try
        {
            await CargarSinCandadoAsync();
            // Only records marked absent before the limit are removed; a camera that came back has
            // a null mark and is kept.
            var quitadas = _asignaciones.Where(a => a.AusenteDesde is { } d && d < limite).ToList();
            if (quitadas.Count == 0) return Array.Empty<string>();

            _asignaciones.RemoveAll(quitadas.Contains);
            await GuardarSinCandadoAsync();
            return quitadas.Select(a => a.CamaraId).Distinct().ToList();
        }
        finally { _candado.Release(); }
    }

    private async Task AsegurarCargadoAsync()
    {
        // Fast path without the lock; CargarSinCandadoAsync checks the flag again under the lock,
        // so two first callers load only once.
        if (_cargado) return;
        await _candado.WaitAsync();
        try { await CargarSinCandadoAsync(); }
        // Already logged: a read sees the empty table until a later call manages to load it.
        catch (Exception) { }
        finally { _candado.Release(); }
    }

    private async Task CargarSinCandadoAsync()
    {
        if (_cargado) return;
        try
        {
            // The file takes priority over the SQL backup; the backup is read only when the file
            // does not exist.
            if (File.Exists(Archivo))
            {
                var json = await File.ReadAllTextAsync(Archivo);
                _asignaciones = JsonSerializer.Deserialize<List<AsignacionDeSlot>>(json, JsonCfg) ?? new();
                _log.LogInformation("Mapeo cargado: {N} asignaciones", _asignaciones.Count);
            }
            else
            {
                // Sin archivo y con respaldo: se hereda lo que hubiera. Es la diferencia entre
                // reinstalar y perderlo todo.
                var respaldo = await _respaldo.CargarAsync();
                if (respaldo is not null)
                {
                    _asignaciones = respaldo;
                    _log.LogWarning("{Archivo} no existe. Recuperado desde el respaldo SQL: {N} asignaciones",
                        Archivo, _asignaciones.Count);
                    // Writes the recovered table to disk at once so the next start reads the file
                    // and not SQL.
                    await GuardarSinCandadoAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // A read or parse failure leaves the table empty and not loaded, so the next call reads
            // the file again; the exception reaches the writes, so none saves over the file or the backup.
            _log.LogError(ex, "No se pudo leer {Archivo}. Se vuelve a intentar en la proxima operacion, REVISAR.", Archivo);
            _asignaciones = new();
            throw;
        }
        _cargado = true;
    }

    /// <remarks>
    /// Escribe a fichero en un paso y manda el respaldo en otro: una caida de SQL no debe
    /// impedir guardar el mapa en disco.
    /// </remarks>
    private async Task GuardarSinCandadoAsync()
    {
        var json = JsonSerializer.Serialize(_asignaciones, JsonCfg);
        // Writes to a temporary file and then replaces, so a crash mid-write leaves the previous
        // file whole rather than half written.
        var tmp = Archivo + ".tmp";
        await File.WriteAllTextAsync(tmp, json);
        File.Move(tmp, Archivo, overwrite: true);

        // The backup gets its own copy of the list because later changes happen on _asignaciones
        // while the backup is still running.
        var copia = _asignaciones.ToList();
        // The backup is not awaited: a slow or failing SQL neither delays nor breaks the save to
        // disk. Each one waits for the previous, so the last snapshot saved is the last one written.
        _respaldoEnCurso = _respaldoEnCurso.ContinueWith(_ => _respaldo.GuardarAsync(copia), TaskScheduler.Default).Unwrap();
    }
}
