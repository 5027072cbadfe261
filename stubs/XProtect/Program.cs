// Stand-in de Milestone XProtect para correr CybeTia fuera de un VMS real. Un programa y su archivo de datos
// (usuarios con clave y rol Administrators, hardware con camaras, canales, credenciales y habilitado, carpetas de
// video, los Analytics Event Types que tiene):
//  * Management Server (managementServer): POST /idp/connect/token con grant password, como lo pide
//    ValidadorEnMilestone (200 con token si usuario y clave coinciden, 400 si no), y la API que usa el stand-in de
//    MipHelper con ese token: GET /api/rest/v1/inventario y POST /api/rest/v1/analyticsEvents {"name"} (solo rol
//    Administrators; los tipos creados se guardan en el archivo de datos).
//  * Event Server (eventServer host:puerto, TLS si usarTls): recibe los eventos analiticos de AnalyticsEventSink (un
//    AnalyticsEvent XML por conexion), los imprime, y acusa devolviendo el EventHeader/ID; un tipo que no existe se
//    rechaza con <Error>.
// Uso: XProtect [datos.json]   (por defecto xprotect.json en la carpeta actual). Solo escucha en loopback.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var rutaDatos = Path.GetFullPath(args.FirstOrDefault() ?? "xprotect.json");
var datos = JsonNode.Parse(File.ReadAllText(rutaDatos))!.AsObject();
var candado = new object();
var tokens = new ConcurrentDictionary<string, string>();

var prefijo = ((string)datos["managementServer"]!).TrimEnd('/') + "/";
var escucha = new HttpListener();
escucha.Prefixes.Add(SoloLoopback(prefijo, new Uri(prefijo).Host));
escucha.Start();
Console.WriteLine($"Management Server en {prefijo} (datos: {rutaDatos})");

var es = datos["eventServer"]!;
var hostDelEventServer = SoloLoopback((string)es["host"]!, (string)es["host"]!);
var tcp = new TcpListener(hostDelEventServer == "localhost" ? IPAddress.Loopback : IPAddress.Parse(hostDelEventServer), (int)es["puerto"]!);
tcp.Start();
var certificado = (bool?)es["usarTls"] == true ? CertificadoPropio() : null;
Console.WriteLine($"Event Server en {tcp.LocalEndpoint}{(certificado is null ? "" : " con TLS")}");
_ = Task.Run(async () =>
{
    while (true)
    {
        var cliente = await tcp.AcceptTcpClientAsync();
        _ = Task.Run(() => RecibirEventoAsync(cliente));
    }
});

while (true)
{
    var ctx = await escucha.GetContextAsync();
    _ = Task.Run(() => AtenderAsync(ctx));
}

async Task AtenderAsync(HttpListenerContext ctx)
{
    var ruta = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
    var cuerpo = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
    try
    {
        switch (ctx.Request.HttpMethod, ruta)
        {
            case ("POST", "/idp/connect/token"):
                var form = System.Web.HttpUtility.ParseQueryString(cuerpo);
                if (form["grant_type"] != "password")
                {
                    Responder(ctx, 400, new JsonObject { ["error"] = "unsupported_grant_type" });
                    break;
                }
                var usuario = Usuario(form["username"]);
                var valido = usuario is not null && (string?)usuario["password"] == form["password"];
                Console.WriteLine($"{Hora()} token para '{form["username"]}': {(valido ? "concedido" : "rechazado")}");
                if (!valido)
                {
                    Responder(ctx, 400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The provided credentials are invalid." });
                    break;
                }
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                tokens[token] = (string)usuario!["usuario"]!;
                Responder(ctx, 200, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = "managementserver" });
                break;
            case ("GET", "/api/rest/v1/inventario"):
                if (!Administrador(ctx)) break;
                lock (candado)
                    Responder(ctx, 200, new JsonObject { ["hardware"] = datos["hardware"]!.DeepClone(), ["grupos"] = datos["grupos"]!.DeepClone() });
                break;
            case ("POST", "/api/rest/v1/analyticsEvents"):
                if (!Administrador(ctx)) break;
                var nombre = ((string?)JsonNode.Parse(cuerpo)?["name"])?.Trim();
                if (string.IsNullOrEmpty(nombre))
                {
                    Responder(ctx, 400, new JsonObject { ["error"] = "El tipo de evento necesita un nombre" });
                    break;
                }
                lock (candado)
                {
                    var tipos = datos["tiposDeEvento"] as JsonArray ?? (JsonArray)(datos["tiposDeEvento"] = new JsonArray());
                    if (tipos.Any(t => string.Equals((string?)t, nombre, StringComparison.OrdinalIgnoreCase)))
                    {
                        Responder(ctx, 200, new JsonObject { ["name"] = nombre, ["estado"] = "existente" });
                        break;
                    }
                    tipos.Add(nombre);
                    File.WriteAllText(rutaDatos, datos.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
                Console.WriteLine($"{Hora()} tipo de evento creado: {nombre}");
                Responder(ctx, 201, new JsonObject { ["name"] = nombre, ["estado"] = "creado" });
                break;
            default:
                Responder(ctx, 404, new JsonObject { ["error"] = $"No existe {ctx.Request.HttpMethod} {ruta}" });
                break;
        }
    }
    catch (Exception ex)
    {
        Responder(ctx, 500, new JsonObject { ["error"] = ex.Message });
    }
}

// El token de la sesion tiene que ser de un usuario del rol Administrators; si no, el error del SDK (VMO61008).
bool Administrador(HttpListenerContext ctx)
{
    var encabezado = ctx.Request.Headers["Authorization"] ?? "";
    if (!encabezado.StartsWith("Bearer ") || !tokens.TryGetValue(encabezado[7..], out var nombre))
    {
        Responder(ctx, 401, new JsonObject { ["error"] = "invalid_token" });
        return false;
    }
    if ((bool?)Usuario(nombre)?["administrador"] == true) return true;
    Responder(ctx, 403, new JsonObject { ["error"] = "VMO61008: The user does not have sufficient permissions to perform this operation." });
    return false;
}

JsonNode? Usuario(string? nombre)
{
    lock (candado)
        return datos["usuarios"]!.AsArray().FirstOrDefault(u => string.Equals((string?)u!["usuario"], nombre?.Trim(), StringComparison.OrdinalIgnoreCase));
}

async Task RecibirEventoAsync(TcpClient cliente)
{
    using var _ = cliente;
    try
    {
        Stream flujo = cliente.GetStream();
        if (certificado is not null)
        {
            var tls = new SslStream(flujo);
            await tls.AuthenticateAsServerAsync(certificado);
            flujo = tls;
        }
        using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var texto = new StringBuilder();
        var bufer = new byte[4096];
        int leidos;
        while (!texto.ToString().Contains("</AnalyticsEvent>") && (leidos = await flujo.ReadAsync(bufer, limite.Token)) > 0)
            texto.Append(Encoding.UTF8.GetString(bufer, 0, leidos));

        // Una conexion que se cierra sin mandar nada es una prueba de puerto (p. ej. la del instalador), no un evento.
        if (texto.Length == 0) return;
        XNamespace ns = "urn:milestone-systems";
        var evento = XDocument.Parse(texto.ToString()).Root!;
        var cabecera = evento.Element(ns + "EventHeader")!;
        var tipo = (string?)cabecera.Element(ns + "Message") ?? "";
        var camara = (string?)cabecera.Element(ns + "Source")?.Element(ns + "FQID")?.Element(ns + "ObjectId") ?? "";
        bool existe;
        lock (candado)
            existe = (datos["tiposDeEvento"] as JsonArray ?? []).Any(t => string.Equals((string?)t, tipo, StringComparison.OrdinalIgnoreCase));
        Console.WriteLine($"{Hora()} EVENTO {(existe ? "acusado " : "RECHAZADO")} tipo=\"{tipo}\" camara={camara} " +
            $"momento={(string?)cabecera.Element(ns + "Timestamp")} ({(string?)evento.Element(ns + "Description")})");
        var respuesta = existe
            ? new XElement(ns + "AnalyticsEvent", new XElement(ns + "EventHeader", new XElement(ns + "ID", (string?)cabecera.Element(ns + "ID")))).ToString()
            : "<Error>Unknown event type</Error>";
        await flujo.WriteAsync(Encoding.UTF8.GetBytes(respuesta));
        await flujo.FlushAsync();
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{Hora()} conexion al Event Server descartada: {ex.Message}");
    }
}

static void Responder(HttpListenerContext ctx, int codigo, JsonNode cuerpo)
{
    var bytes = Encoding.UTF8.GetBytes(cuerpo.ToJsonString());
    ctx.Response.StatusCode = codigo;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

static string Hora() => DateTime.Now.ToString("HH:mm:ss.fff");

// Nada de este stand-in escucha fuera del equipo.
static string SoloLoopback(string valor, string host) =>
    host == "localhost" || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip))
        ? valor
        : throw new ArgumentException($"{host} no es una direccion de loopback");

static X509Certificate2 CertificadoPropio()
{
    using var clave = RSA.Create(2048);
    var pedido = new CertificateRequest("CN=localhost", clave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using var cert = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return new X509Certificate2(cert.Export(X509ContentType.Pfx));
}
