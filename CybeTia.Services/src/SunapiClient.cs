// SUNAPI que usa el puente (HTTP al puerto 80 de la camara, autenticacion Digest con su Usuario y
// Password; realm, nonce y qop="auth" los da la camara en su 401, MD5 o SHA-256):
//
//   Reglas: GET /stw-cgi/eventsources.cgi?msubmenu=videoanalysis2&action=view&Channel={Canal}
//     200 application/json:
//     {"VideoAnalysis":[{"Channel":0,
//        "DefinedAreas":[{"DefinedArea":1,"Type":"Inside","Mode":["Intrusion","Entering"]}],
//        "Lines":[{"Line":1,"Mode":"BothDirections"}]}]}
//     Cada area cuyo Mode incluye "Intrusion" es el indice Area n; cada linea, el indice Linea n.
//     Se toma la entrada cuyo Channel es el canal pedido; sin "DefinedAreas"/"Lines", ninguna.
//
//   Estado: GET /stw-cgi/eventstatus.cgi?msubmenu=eventstatus&action=check&Channel={Canal}
//     200 text/plain, una clave por linea (las que no son de estas formas se ignoran):
//       Channel.0.VideoAnalytics.DefinedArea.1.Intrusion=True
//       Channel.0.VideoAnalytics.Line.1.Passing=False
//     Se consulta cada IntervaloDeSondeo; lo que no figura cuenta como False. Cada cambio respecto de
//     la consulta anterior (la primera se compara con todo en False) da un EventoDeZona.
//
// Un 401 o cualquier otro estado HTTP que no sea 200 lanza. Si la camara deja de responder despues de
// haber respondido (conexion cerrada o sin respuesta), LeerEventosAsync termina sin error.
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CybeTia.Models;
using Microsoft.Extensions.Logging;

namespace CybeTia.Services;

/// <summary>Cliente SUNAPI de un canal de camara: sus reglas de analitica y el sondeo de su estado.</summary>
public sealed class SunapiClient : IDisposable
{
    private readonly CamaraElmebex _camara;
    private readonly ILogger _log;
    private readonly HttpClient _http;

    /// <param name="puerto">El de SUNAPI, 80; otro solo en las pruebas.</param>
    public SunapiClient(CamaraElmebex camara, ILogger log, int puerto = 80)
    {
        _camara = camara;
        _log = log;
        var raiz = new UriBuilder(Uri.UriSchemeHttp, camara.Ip, puerto).Uri;
        // Solo Digest: con la credencial registrada para ese esquema la clave nunca viaja en claro.
        var manejador = new HttpClientHandler
        {
            Credentials = new CredentialCache { { raiz, "Digest", new NetworkCredential(camara.Usuario, camara.Password) } },
            PreAuthenticate = true,
        };
        _http = new HttpClient(manejador) { BaseAddress = raiz, Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>Cada cuanto se consulta el estado de eventos.</summary>
    internal TimeSpan IntervaloDeSondeo { get; set; } = TimeSpan.FromMilliseconds(500);

    public async Task<IReadOnlyList<ZonaDescubierta>> DescubrirZonasAsync(CancellationToken ct)
    {
        var json = await PedirAsync($"/stw-cgi/eventsources.cgi?msubmenu=videoanalysis2&action=view&Channel={_camara.Canal}", ct);
        using var doc = JsonDocument.Parse(json);
        var zonas = new List<ZonaDescubierta>();
        if (!doc.RootElement.TryGetProperty("VideoAnalysis", out var canales)) return zonas;
        foreach (var canal in canales.EnumerateArray())
        {
            if (!canal.TryGetProperty("Channel", out var c) || c.GetInt32() != _camara.Canal) continue;
            if (canal.TryGetProperty("DefinedAreas", out var areas))
                foreach (var area in areas.EnumerateArray())
                    if (area.TryGetProperty("Mode", out var modos) && modos.EnumerateArray().Any(m => m.GetString() == "Intrusion"))
                        zonas.Add(new ZonaDescubierta(EspacioDeIndices.Area, area.GetProperty("DefinedArea").GetInt32()));
            if (canal.TryGetProperty("Lines", out var lineas))
                foreach (var linea in lineas.EnumerateArray())
                    zonas.Add(new ZonaDescubierta(EspacioDeIndices.Linea, linea.GetProperty("Line").GetInt32()));
        }
        return zonas;
    }

    public async IAsyncEnumerable<EventoDeZona> LeerEventosAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var anterior = new Dictionary<(Deteccion, int), bool>();
        var prefijo = $"Channel.{_camara.Canal}.VideoAnalytics.";
        while (!ct.IsCancellationRequested)
        {
            string? texto;
            try
            {
                texto = await PedirAsync($"/stw-cgi/eventstatus.cgi?msubmenu=eventstatus&action=check&Channel={_camara.Canal}", ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException { StatusCode: null } or TaskCanceledException)
            {
                // La camara cerro la conexion o no respondio: el llamador reconecta.
                _log.LogDebug("{Camara}: la camara dejo de responder ({Motivo})", _camara.Nombre, ex.Message);
                texto = null;
            }
            if (texto is null) yield break;

            var actual = LeerEstado(texto, prefijo);
            var momento = DateTimeOffset.UtcNow;
            foreach (var clave in actual.Keys.Union(anterior.Keys).ToList())
            {
                var ahora = actual.GetValueOrDefault(clave);
                if (ahora != anterior.GetValueOrDefault(clave))
                    yield return new EventoDeZona(clave.Item1, clave.Item2, ahora, momento);
            }
            anterior = actual;
            await Task.Delay(IntervaloDeSondeo, ct);
        }
    }

    /// <summary>Las claves de areas (Intrusion) y lineas (Passing) del canal, con su valor.</summary>
    internal static Dictionary<(Deteccion, int), bool> LeerEstado(string texto, string prefijo)
    {
        var estado = new Dictionary<(Deteccion, int), bool>();
        foreach (var linea in texto.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var igual = linea.IndexOf('=');
            if (igual < 0 || !linea.StartsWith(prefijo, StringComparison.Ordinal)) continue;
            var partes = linea[prefijo.Length..igual].Split('.');
            if (partes.Length != 3 || !int.TryParse(partes[1], out var indice)) continue;
            Deteccion? deteccion = (partes[0], partes[2]) switch
            {
                ("DefinedArea", "Intrusion") => Deteccion.Intrusion,
                ("Line", "Passing") => Deteccion.CruceDeLinea,
                _ => null,
            };
            if (deteccion is { } d)
                estado[(d, indice)] = linea[(igual + 1)..].Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
        }
        return estado;
    }

    private async Task<string> PedirAsync(string ruta, CancellationToken ct)
    {
        using var respuesta = await _http.GetAsync(ruta, ct);
        if (respuesta.StatusCode == HttpStatusCode.Unauthorized)
            throw new HttpRequestException($"La camara {_camara.Ip} rechazo el usuario {_camara.Usuario} (401)", null, respuesta.StatusCode);
        respuesta.EnsureSuccessStatusCode();
        return await respuesta.Content.ReadAsStringAsync(ct);
    }

    public void Dispose() => _http.Dispose();
}
