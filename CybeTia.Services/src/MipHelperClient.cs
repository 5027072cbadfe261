using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CybeTia.Compartido;
using CybeTia.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CybeTia.Services;

/// <summary>
/// Habla con MipHelper.exe, el sidecar .NET Framework que lleva adentro el SDK de
/// Milestone. Dos motivos para que el inventario vaya por un proceso aparte en vez de por
/// una DLL referenciada:
///   * el SDK de MIP es net48 y el puente es net8.0; mezclarlos en un proyecto es invivible.
///   * si una llamada al VMS se cuelga o revienta, cae el hijo y no el puente: el puente se
///     entera porque la pipe se cierra o porque vence el timeout.
/// </summary>
public sealed class MipHelperClient : IInventario
{
    private readonly ILogger<MipHelperClient> _log;
    private readonly OpcionesMipHelper _cfg;

    // Los grupos o carpetas de videos del cliente (la lista que el operador arma en la
    // Smart Client). El helper trae de cada carpeta el id, la ruta legible y los ids de sus
    // camaras. Se guarda aparte del resto del inventario para que un error en los hardware
    // no deje el panel sin los grupos, y al reves.
    private volatile IReadOnlyList<CarpetaDeVideo> _carpetas;

    public MipHelperClient(IOptions<OpcionesMipHelper> opciones, ILogger<MipHelperClient> log)
    {
        _log = log;
        _cfg = opciones.Value;
    }

    /// <summary>
    /// Returns whatever the last inventory read left behind; before the first successful read this
    /// is null, even though the declared type says it is not.
    /// </summary>
    public Task<IReadOnlyList<CarpetaDeVideo>> ObtenerCarpetasAsync(CancellationToken ct)
        => Task.FromResult(_carpetas);

    /// <summary>
    /// Replaces the whole list only when the root carries a "grupos" array; a missing "ruta" or
    /// "camaras" property in any group throws out of the parse, and the previous list stays in
    /// place.
    /// </summary>
    private void LeerCarpetas(JsonElement raiz)
    {
        if (raiz.TryGetProperty("grupos", out var grupos) && grupos.ValueKind == JsonValueKind.Array)
        {
            _carpetas = grupos.EnumerateArray().Select(g => new CarpetaDeVideo
            {
                Id = Texto(g, "id") ?? "",
                Ruta = g.GetProperty("ruta").EnumerateArray().Select(x => x.GetString() ?? "").ToList(),
                CamaraIds = g.GetProperty("camaras").EnumerateArray()
                    .Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList(),
            }).ToList();
            return;
        }
        // Sin bloque de grupos (sidecar viejo, o el SDK tiro en el paso de las carpetas) no
        // se pisa lo leido antes: un panel sin la lista de carpetas es molesto pero usable.
        var errorGrupos = Texto(raiz, "errorGrupos");
        if (!string.IsNullOrEmpty(errorGrupos))
            _log.LogWarning("No se pudieron leer las carpetas de video de Milestone ({Motivo}); se usa la ultima lectura.", errorGrupos);
    }

    public async Task<IReadOnlyList<CamaraElmebex>?> ObtenerCamarasElmebexAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // El timeout del inventario es aparte y generoso: el SDK resuelve cada password con
        // una llamada a Management Server, y mas camaras son mas llamadas.
        var json = await EjecutarAsync(["inventory"], _cfg.TimeoutDeInventarioSegundos, ct);
        // Null means the helper could not be run, timed out or printed no JSON line; callers take
        // it as "no inventory" rather than "zero cameras".
        if (json is null) return null;

        using var doc = JsonDocument.Parse(json);
        var raiz = doc.RootElement;
        if (raiz.TryGetProperty("error", out var err))
        {
            _log.LogError("MipHelper devolvio error: {Error}", err.GetString());
            return null;
        }

        // Folders are read before the hardware loop so that a throw on a malformed hardware entry
        // further down still leaves the folder list updated.
        LeerCarpetas(doc.RootElement);

        var camaras = new List<CamaraElmebex>();
        foreach (var hw in doc.RootElement.GetProperty("hardware").EnumerateArray())
        {
            var modelo = Texto(hw, "modelo");
            var nombreHw = Texto(hw, "nombre");
            // The model filter runs before the enabled check and before the password, so hardware
            // of other brands never reaches the missing-credential warning.
            if (!FiltroDeHardware.Coincide(modelo, nombreHw, _cfg.PatronesDeModelo)) continue;
            if (!hw.GetProperty("habilitado").GetBoolean()) continue;

            var password = Texto(hw, "password");
            // An empty password counts the same as a missing one: the whole device is skipped
            // along with every channel on it.
            if (string.IsNullOrEmpty(password))
            {
                _log.LogWarning("{Hardware}: sin credencial legible ({Error}). Se omite.",
                    nombreHw, Texto(hw, "errorPassword") ?? "motivo desconocido");
                continue;
            }

            var ip = ExtraerHost(Texto(hw, "direccion"));
            if (ip is null) continue;

            foreach (var cam in hw.GetProperty("camaras").EnumerateArray())
            {
                if (!cam.GetProperty("habilitada").GetBoolean()) continue;
                // Each enabled channel becomes its own entry, and they all share the hardware's
                // address, user and password.
                camaras.Add(new CamaraElmebex
                {
                    CamaraId   = Texto(cam, "id"),
                    Nombre     = Texto(cam, "nombre") ?? "(sin nombre)",
                    HardwareId = Texto(hw, "id"),
                    Ip         = ip,
                    Usuario    = Texto(hw, "usuario") ?? "admin",
                    Password   = password,
                    Canal      = cam.GetProperty("canal").GetInt32(),
                    Modelo     = modelo,
                });
            }
        }

        _log.LogInformation("Inventario: {N} camaras Elmebex con credencial ({Segundos:N0} s)",
            camaras.Count, sw.Elapsed.TotalSeconds);
        return camaras;
    }

    /// <summary>
    /// Pide al helper que deje creados los Analytics Event Types con los nombres dados.
    /// Llamada best-effort: si falla no impide que el puente siga operando; aca se resume el
    /// resultado en el log, y un error del helper pasa al que llama, que lo informa y sigue.
    /// </summary>
    public async Task AsegurarTiposDeEventoAsync(IEnumerable<string> nombres, CancellationToken ct)
    {
        // Duplicate names are removed first so the helper is never asked to create the same type
        // twice in one call; an empty input never starts the process at all.
        var lista = nombres.Distinct().ToArray();
        if (lista.Length == 0) return;

        var json = await EjecutarAsync(
            ["ensure-event-types", .. lista], _cfg.TimeoutSegundos, ct);
        if (json is null) return;

        using var doc = JsonDocument.Parse(json);
        // Sin "tipos" el helper respondio con su error: el que llama lo informa en el log y en la salud.
        if (!doc.RootElement.TryGetProperty("tipos", out var tipos))
            throw new InvalidOperationException(Texto(doc.RootElement, "error") ?? json);

        int creados = 0, existentes = 0, errores = 0;
        // Any state other than "creado" or "existente", including a missing one, is counted as an
        // error.
        foreach (var t in tipos.EnumerateArray())
        {
            switch (Texto(t, "estado"))
            {
                case "creado":     creados++;    break;
                case "existente":  existentes++; break;
                default:
                    errores++;
                    _log.LogError("No se pudo crear el tipo {Nombre}: {Error}",
                        Texto(t, "nombre"), Texto(t, "error"));
                    break;
            }
        }
        _log.LogInformation("Analytics Event Types: {Creados} creados, {Existentes} ya existian, {Errores} con error",
            creados, existentes, errores);
    }

    /// <summary>
    /// Corre el helper y devuelve la primera linea de salida que es JSON. Null si algo fallo.
    /// Lo que hay en stdout que NO es la linea-JSON (warnings del SDK, banners, etc.) se
    /// ignora para no exigir un protocolo de parser estricto; la linea-JSON es el resultado.
    /// </summary>
    private async Task<string?> EjecutarAsync(string[] args, int timeoutSegundos, CancellationToken ct)
    {
        // A relative path is resolved against the executable's folder and not the working
        // directory, which for a Windows service is usually the system folder.
        var ruta = Path.IsPathRooted(_cfg.Ruta)
            ? _cfg.Ruta
            : Path.Combine(AppContext.BaseDirectory, _cfg.Ruta);

        if (!File.Exists(ruta))
        {
            _log.LogError("No encuentro el sidecar en {Ruta}. Sin el no hay credenciales.", ruta);
            return null;
        }

        var psi = new ProcessStartInfo
        {
            FileName               = ruta,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            // Codificacion forzada en los dos canales: los nombres con acentos que escribe
            // el helper se leen como UTF-8 y no con el codepage de la consola.
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding  = Encoding.UTF8,
            UseShellExecute        = false,
            CreateNoWindow         = true,
            WorkingDirectory       = Path.GetDirectoryName(ruta),
        };
        // ArgumentList, no string de argumentos: los nombres de tipo de evento pueden llevar
        // espacios o comillas, y asi llegan literales al proceso.
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        // Las credenciales van por ENV, no por argumentos: los argumentos quedan a la vista
        // en la lista de procesos para cualquiera.
        psi.EnvironmentVariables["HZB_VMS_URI"] = _cfg.UriDelVms;
        // The model patterns are passed to the helper joined by commas, so a pattern that contains
        // a comma reaches it split in two.
        psi.EnvironmentVariables["HZB_PATRONES"] = string.Join(",", _cfg.PatronesDeModelo);
        // Without a configured user none of the credential variables are set, and the SoloHttps
        // flag is not sent either.
        if (!string.IsNullOrWhiteSpace(_cfg.Usuario))
        {
            psi.EnvironmentVariables["HZB_VMS_USER"] = _cfg.Usuario;
            psi.EnvironmentVariables["HZB_VMS_PASS"] = _cfg.Password ?? "";
            if (_cfg.SoloHttps is { } https) psi.EnvironmentVariables["HZB_SOLO_HTTPS"] = https ? "1" : "0";
        }

        using var proceso = new Process { StartInfo = psi };
        try
        {
            proceso.Start();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSegundos));

            // Both streams are read at the same time: if the helper fills the stderr buffer while
            // only stdout is being drained, both processes block until the timeout.
            var lecturaSalida = proceso.StandardOutput.ReadToEndAsync(cts.Token);
            var lecturaErrores = proceso.StandardError.ReadToEndAsync(cts.Token);
            var salida = await lecturaSalida;
            var errores = await lecturaErrores;
            await proceso.WaitForExitAsync(cts.Token);

            if (!string.IsNullOrWhiteSpace(errores))
                _log.LogDebug("MipHelper stderr: {Error}", errores.Trim());

            // Only lines that start with '{' count, so a JSON result spread over several lines, or
            // one that is a top-level array, is not recognised.
            var linea = salida.Split('\n')
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith('{'));

            if (linea is null)
                _log.LogError("MipHelper no devolvio JSON (exit {Code}): {Salida}",
                    proceso.ExitCode, salida.Trim());
            return linea;
        }
        // Cancelacion externa: el servicio se esta deteniendo. No es una falla que tenga que
        // ensuciar el log. Solo si el token externo esta cancelado: el CancelAfter propio
        // tambien lanza OCE, y eso es un timeout del helper.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _log.LogDebug("MipHelper cancelado: el servicio se esta deteniendo");
            // The kill is best-effort; the process may exit between the check and the Kill call,
            // and that exception is swallowed on purpose.
            try { if (!proceso.HasExited) proceso.Kill(entireProcessTree: true); } catch { }
            return null;
        }
        // Timeout del helper: si el SDK se queda atorado, el proceso padre lo mata y
        // devuelve null.
        catch (OperationCanceledException)
        {
            _log.LogError("MipHelper no respondio en {Segundos} s: se cancela", timeoutSegundos);
            try { if (!proceso.HasExited) proceso.Kill(entireProcessTree: true); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Fallo al ejecutar MipHelper");
            try { if (!proceso.HasExited) proceso.Kill(entireProcessTree: true); } catch { }
            return null;
        }
    }

    private static string? Texto(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string? ExtraerHost(string? direccion)
        => Uri.TryCreate(direccion, UriKind.Absolute, out var u) ? u.Host : null;
}
