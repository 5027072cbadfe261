// Stand-in de MipHelper.exe, el sidecar .NET Framework que envuelve el SDK de Milestone (MIP SDK).
// Misma linea de comandos y entorno que leen MipHelperClient (servicio) y ProbadorDeXProtect (instalador):
//   MipHelper inventory
//   MipHelper ensure-event-types NOMBRE...
//   entorno: HZB_VMS_URI, HZB_VMS_USER, HZB_VMS_PASS, HZB_PATRONES, HZB_SOLO_HTTPS
// Escribe una sola linea JSON en stdout. Los datos son los del stand-in de XProtect (stubs/XProtect) en HZB_VMS_URI:
// inicia sesion en su /idp/connect/token y le pide el inventario o los Analytics Event Types.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

var uriDelVms = Environment.GetEnvironmentVariable("HZB_VMS_URI") ?? "";
var usuario = Environment.GetEnvironmentVariable("HZB_VMS_USER");
var clave = Environment.GetEnvironmentVariable("HZB_VMS_PASS") ?? "";
var patrones = (Environment.GetEnvironmentVariable("HZB_PATRONES") ?? "")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var soloHttps = Environment.GetEnvironmentVariable("HZB_SOLO_HTTPS") == "1";

using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
try
{
    var comando = args.FirstOrDefault();
    if (comando is not ("inventory" or "ensure-event-types"))
        return Salir(new JsonObject { ["error"] = $"Comando desconocido: {comando}", ["tipo"] = "ArgumentException" }, 2);

    if (!Uri.TryCreate(uriDelVms, UriKind.Absolute, out var raiz))
        return Falla($"No se pudo iniciar sesion: HZB_VMS_URI '{uriDelVms}' no es una direccion", "ServerNotFoundMIPException");
    if (soloHttps && raiz.Scheme != Uri.UriSchemeHttps)
        return Falla($"No se pudo iniciar sesion en {uriDelVms}: la conexion sin cifrar (http) no esta permitida", "ServerNotFoundMIPException");
    // El SDK real entraria con la cuenta de Windows del proceso; este stand-in solo conoce usuarios basicos.
    if (string.IsNullOrWhiteSpace(usuario))
        return Falla($"No se pudo iniciar sesion en {uriDelVms}: sin HZB_VMS_USER (este stand-in no hace autenticacion de Windows)", "ServerNotFoundMIPException");
    http.BaseAddress = new Uri(uriDelVms.TrimEnd('/') + "/");

    HttpResponseMessage login;
    try
    {
        login = await http.PostAsync("idp/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = usuario, ["password"] = clave, ["client_id"] = "GrantValidatorClient",
        }));
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
    {
        return Falla($"No se pudo iniciar sesion en {uriDelVms}: {ex.Message}", "ServerNotFoundMIPException");
    }
    if (login.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        return Falla("The provided credentials are invalid.", "InvalidCredentialsMIPException");
    if (!login.IsSuccessStatusCode)
        return Falla($"No se pudo iniciar sesion en {uriDelVms}: el servidor respondio {(int)login.StatusCode}", "ServerNotFoundMIPException");
    var token = (string)(await login.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!;
    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

    if (comando == "inventory")
    {
        var respuesta = await http.GetAsync("api/rest/v1/inventario");
        var cuerpo = await respuesta.Content.ReadFromJsonAsync<JsonObject>();
        if (!respuesta.IsSuccessStatusCode) return Falla((string?)cuerpo?["error"] ?? $"HTTP {(int)respuesta.StatusCode}", "NotAuthorizedMIPException");
        // Solo el hardware de las marcas pedidas, por modelo o por nombre, como el filtro del SDK que hace el real.
        var hardware = new JsonArray(cuerpo!["hardware"]!.AsArray()
            .Where(h => patrones.Length == 0 || patrones.Any(p =>
                ((string?)h!["modelo"] ?? "").Contains(p, StringComparison.OrdinalIgnoreCase)
                || ((string?)h!["nombre"] ?? "").Contains(p, StringComparison.OrdinalIgnoreCase)))
            .Select(h => h!.DeepClone()).ToArray());
        foreach (var h in hardware)
            if (string.IsNullOrEmpty((string?)h!["password"])) h["errorPassword"] = "El hardware no tiene credencial guardada";
        return Salir(new JsonObject { ["hardware"] = hardware, ["grupos"] = cuerpo["grupos"]!.DeepClone() }, 0);
    }

    var tipos = new JsonArray();
    foreach (var nombre in args.Skip(1))
    {
        var respuesta = await http.PostAsJsonAsync("api/rest/v1/analyticsEvents", new { name = nombre });
        var cuerpo = await respuesta.Content.ReadFromJsonAsync<JsonObject>();
        if (respuesta.StatusCode == HttpStatusCode.Forbidden) return Falla((string?)cuerpo?["error"] ?? "Forbidden", "NotAuthorizedMIPException");
        tipos.Add(respuesta.IsSuccessStatusCode
            ? new JsonObject { ["nombre"] = nombre, ["estado"] = (string?)cuerpo?["estado"] }
            : new JsonObject { ["nombre"] = nombre, ["estado"] = "error", ["error"] = (string?)cuerpo?["error"] ?? $"HTTP {(int)respuesta.StatusCode}" });
    }
    return Salir(new JsonObject { ["tipos"] = tipos }, 0);
}
catch (Exception ex)
{
    return Falla(ex.Message, ex.GetType().Name);
}

static int Falla(string error, string tipo) => Salir(new JsonObject { ["error"] = error, ["tipo"] = tipo }, 1);

static int Salir(JsonObject resultado, int codigo)
{
    Console.WriteLine(resultado.ToJsonString());
    return codigo;
}
