// Stand-in de las camaras Elmebex que sigue el puente: SUNAPI por HTTP en el puerto 80, con
// autenticacion Digest (MD5, qop=auth), lo que lee SunapiClient:
//   GET /stw-cgi/eventsources.cgi?msubmenu=videoanalysis2&action=view&Channel=N   reglas de analitica (JSON)
//   GET /stw-cgi/eventstatus.cgi?msubmenu=eventstatus&action=check&Channel=N      estado de areas y lineas (texto)
// Cada camara del archivo de datos escucha en su propia direccion de loopback (el inventario las da solo por IP),
// con su usuario, clave y, por canal, sus areas (con sus modos) y lineas. Para que fluyan eventos, quien prueba
// arranca y termina la intrusion de un area o el cruce de una linea, sin autenticacion:
//   curl -d '' 'http://127.0.0.2/prueba?canal=0&area=1&activo=true'    (activo=false la termina; linea=N para una linea)
// Uso: Camara [camaras.json]   (por defecto camaras.json en la carpeta actual).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var rutaDatos = Path.GetFullPath(args.FirstOrDefault() ?? "camaras.json");
var camaras = JsonNode.Parse(File.ReadAllText(rutaDatos))!["camaras"]!.AsArray();
await Task.WhenAll(camaras.Select(c => Task.Run(() => ServirAsync(c!))));

static async Task ServirAsync(JsonNode camara)
{
    var ip = IPAddress.Parse((string)camara["ip"]!);
    if (!IPAddress.IsLoopback(ip)) throw new ArgumentException($"{ip} no es una direccion de loopback");
    var escucha = new HttpListener();
    escucha.Prefixes.Add($"http://{ip}:80/");
    escucha.Start();
    var realm = $"Elmebex_{ip}";
    var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    // (canal, "DefinedArea"|"Line", indice) -> en alarma
    var estado = new ConcurrentDictionary<(int, string, int), bool>();
    var canales = camara["canales"]!.AsArray().ToDictionary(c => (int)c!["canal"]!);
    foreach (var (canal, c) in canales)
    {
        // Solo las areas en modo Intrusion tienen ese estado; las de otros modos no entran en alarma de intrusion.
        foreach (var a in c!["areas"]!.AsArray().Where(a => a!["modos"]!.AsArray().Any(m => (string?)m == "Intrusion")))
            estado[(canal, "DefinedArea", (int)a!["area"]!)] = false;
        foreach (var l in c["lineas"]!.AsArray()) estado[(canal, "Line", (int)l!)] = false;
    }
    Console.WriteLine($"Camara {ip}:80 ({string.Join(", ", estado.Keys.Select(k => $"canal {k.Item1} {k.Item2} {k.Item3}"))})");

    while (true)
    {
        var ctx = await escucha.GetContextAsync();
        // Un pedido que falla (p. ej. el cliente ya cerro) no tiene que dejar muda a la camara.
        try { Atender(ctx); }
        catch (Exception ex)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {ip}: pedido descartado ({ex.Message})");
            try { ctx.Response.Abort(); } catch (ObjectDisposedException) { }
        }
    }

    void Atender(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        var ruta = ctx.Request.Url!.AbsolutePath;
        int.TryParse(q["canal"] ?? q["Channel"], out var n);
        if (ctx.Request.HttpMethod == "POST" && ruta == "/prueba")
        {
            var clave = q["area"] is { } area ? (n, "DefinedArea", int.Parse(area)) : (n, "Line", int.Parse(q["linea"] ?? "0"));
            if (!estado.ContainsKey(clave)) { Responder(ctx, 404, "text/plain", $"La camara no tiene {clave.Item2} {clave.Item3} en el canal {n}"); return; }
            estado[clave] = bool.Parse(q["activo"] ?? "true");
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {ip} canal {n} {clave.Item2} {clave.Item3}: {(estado[clave] ? "EN ALARMA" : "normal")}");
            Responder(ctx, 200, "text/plain", "OK");
            return;
        }
        if (!Autorizado(ctx, camara, realm, nonce))
        {
            ctx.Response.AddHeader("WWW-Authenticate", $"Digest realm=\"{realm}\", nonce=\"{nonce}\", qop=\"auth\", algorithm=MD5");
            Responder(ctx, 401, "text/plain", "Unauthorized");
            return;
        }
        if (ctx.Request.HttpMethod != "GET" || !canales.TryGetValue(n, out var datosDelCanal))
        {
            Responder(ctx, 400, "application/json", "{\"Response\":\"Fail\",\"Error\":{\"Code\":602,\"Details\":\"Invalid Channel or Method\"}}");
            return;
        }
        switch (ruta, q["msubmenu"], q["action"])
        {
            case ("/stw-cgi/eventsources.cgi", "videoanalysis2", "view"):
                var reglas = new JsonObject
                {
                    ["VideoAnalysis"] = new JsonArray(new JsonObject
                    {
                        ["Channel"] = n,
                        ["DefinedAreas"] = new JsonArray(datosDelCanal!["areas"]!.AsArray().Select(a => (JsonNode)new JsonObject
                        {
                            ["DefinedArea"] = (int)a!["area"]!, ["Type"] = "Inside", ["Mode"] = a["modos"]!.DeepClone(),
                        }).ToArray()),
                        ["Lines"] = new JsonArray(datosDelCanal["lineas"]!.AsArray().Select(l => (JsonNode)new JsonObject
                        {
                            ["Line"] = (int)l!, ["Mode"] = "BothDirections",
                        }).ToArray()),
                    }),
                };
                Responder(ctx, 200, "application/json", reglas.ToJsonString());
                break;
            case ("/stw-cgi/eventstatus.cgi", "eventstatus", "check"):
                Responder(ctx, 200, "text/plain", string.Concat(estado.Where(e => e.Key.Item1 == n).OrderBy(e => e.Key).Select(e =>
                    $"Channel.{n}.VideoAnalytics.{e.Key.Item2}.{e.Key.Item3}.{(e.Key.Item2 == "Line" ? "Passing" : "Intrusion")}={(e.Value ? "True" : "False")}\r\n")));
                break;
            default:
                Responder(ctx, 404, "application/json", "{\"Response\":\"Fail\",\"Error\":{\"Code\":608,\"Details\":\"Not Supported\"}}");
                break;
        }
    }
}

// Digest RFC 2617 con qop=auth: response = MD5(MD5(usuario:realm:clave):nonce:nc:cnonce:qop:MD5(metodo:uri)).
static bool Autorizado(HttpListenerContext ctx, JsonNode camara, string realm, string nonce)
{
    var encabezado = ctx.Request.Headers["Authorization"] ?? "";
    if (!encabezado.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
    var p = Regex.Matches(encabezado[7..], @"(\w+)=(?:""([^""]*)""|([^,\s]*))")
        .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
    string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    if (p.GetValueOrDefault("username") != (string?)camara["usuario"] || p.GetValueOrDefault("realm") != realm
        || p.GetValueOrDefault("nonce") != nonce || p.GetValueOrDefault("uri") != ctx.Request.RawUrl) return false;
    var ha1 = Md5($"{p["username"]}:{realm}:{(string?)camara["password"]}");
    var ha2 = Md5($"{ctx.Request.HttpMethod}:{p["uri"]}");
    return p.GetValueOrDefault("response") == Md5($"{ha1}:{nonce}:{p.GetValueOrDefault("nc")}:{p.GetValueOrDefault("cnonce")}:{p.GetValueOrDefault("qop")}:{ha2}");
}

static void Responder(HttpListenerContext ctx, int codigo, string tipo, string cuerpo)
{
    var bytes = Encoding.UTF8.GetBytes(cuerpo);
    ctx.Response.StatusCode = codigo;
    ctx.Response.ContentType = tipo + "; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}
