/*
 * Runs the camera client against a minimal Kestrel server on loopback that demands HTTP Digest
 * authentication. The server answers two endpoints: a video-analysis listing used for zone
 * discovery, and a status check for channel 1 whose text the test changes through _estado. Each
 * test builds a client pointed at the server's random port with a 20 ms polling interval, so the
 * polling loop sees changes quickly.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CybeTia.Models;
using CybeTia.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

namespace CybeTia.Tests;

/// <summary>SunapiClient contra una camara de la prueba en 127.0.0.1 que exige Digest.</summary>
public sealed class SunapiClientTests : IAsyncLifetime
{
    private const string Usuario = "admin", Clave = "s3creta", Realm = "camara", Nonce = "4f1c2a";
    private WebApplication _camara = null!;
    private int _puerto;

    /// <summary>Las lineas que la camara da como estado del canal 1.</summary>
    private volatile string _estado = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets Kestrel pick a free port, which is read back from Urls after start.
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, 0));
        _camara = builder.Build();
        _camara.Run(async ctx =>
        {
            // Any request without a matching Digest header gets a 401 with a qop=auth MD5
            // challenge, so the client must answer that challenge to get through.
            if (!DigestValido(ctx.Request))
            {
                ctx.Response.StatusCode = 401;
                ctx.Response.Headers.WWWAuthenticate = $"Digest realm=\"{Realm}\", nonce=\"{Nonce}\", qop=\"auth\", algorithm=MD5";
                return;
            }
            var canal = ctx.Request.Query["Channel"].ToString();
            if (ctx.Request.Path == "/stw-cgi/eventsources.cgi" && ctx.Request.Query["msubmenu"] == "videoanalysis2")
                await ctx.Response.WriteAsJsonAsync(new
                {
                    VideoAnalysis = new object[]
                    {
                        new { Channel = 0, DefinedAreas = new[] { new { DefinedArea = 8, Mode = new[] { "Intrusion" } } } },
                        new
                        {
                            Channel = 1,
                            DefinedAreas = new[] { new { DefinedArea = 1, Mode = new[] { "Entering" } }, new { DefinedArea = 2, Mode = new[] { "Entering", "Intrusion" } } },
                            Lines = new[] { new { Line = 3 } },
                        },
                    },
                }, new System.Text.Json.JsonSerializerOptions());
            else if (ctx.Request.Path == "/stw-cgi/eventstatus.cgi" && ctx.Request.Query["action"] == "check" && canal == "1")
                await ctx.Response.WriteAsync(_estado);
            else
                ctx.Response.StatusCode = 404;
        });
        await _camara.StartAsync();
        _puerto = new Uri(_camara.Urls.First()).Port;
    }

    public async Task DisposeAsync() => await _camara.DisposeAsync();

    /// <summary>
    /// Recomputes the qop=auth digest. HA1 is MD5 of user, realm and password, and HA2 is MD5 of
    /// method and URI. The response is MD5 of HA1, nonce, nc, cnonce, "auth" and HA2. The uri field
    /// must also equal the real path plus query.
    /// </summary>
    private static bool DigestValido(HttpRequest pedido)
    {
        var encabezado = pedido.Headers.Authorization.ToString();
        if (!encabezado.StartsWith("Digest ")) return false;
        // Splitting at the first '=' keeps any '=' inside a value, and quotes are trimmed from
        // both ends.
        var campos = encabezado[7..].Split(',')
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => p[1].Trim().Trim('"'));
        static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        var ha1 = Md5($"{Usuario}:{Realm}:{Clave}");
        var ha2 = Md5($"{pedido.Method}:{campos.GetValueOrDefault("uri")}");
        return campos.GetValueOrDefault("username") == Usuario
            && campos.GetValueOrDefault("uri") == pedido.Path + pedido.QueryString
            && campos.GetValueOrDefault("response") == Md5($"{ha1}:{Nonce}:{campos.GetValueOrDefault("nc")}:{campos.GetValueOrDefault("cnonce")}:auth:{ha2}");
    }

    private SunapiClient Cliente(string clave = Clave) =>
        new(new CamaraElmebex { CamaraId = "c1", Nombre = "Patio", Ip = "127.0.0.1", Usuario = Usuario, Password = clave, Canal = 1 },
            NullLogger.Instance, _puerto) { IntervaloDeSondeo = TimeSpan.FromMilliseconds(20) };

    [Fact]
    public async Task DescubreLasAreasConIntrusionYLasLineasDeSuCanal()
    {
        using var cliente = Cliente();

        var zonas = await cliente.DescubrirZonasAsync(CancellationToken.None);

        Assert.Equal([new ZonaDescubierta(EspacioDeIndices.Area, 2), new ZonaDescubierta(EspacioDeIndices.Linea, 3)], zonas);
    }

    [Fact]
    public async Task ConLaClaveEquivocadaLaLecturaFalla()
    {
        using var cliente = Cliente("otra");

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => cliente.DescubrirZonasAsync(CancellationToken.None));

        // A wrong password ends in HttpRequestException carrying status 401.
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task CadaCambioDeEstadoDaUnEventoYElFinDeLaConexionTerminaLaLectura()
    {
        using var cliente = Cliente();
        _estado = "Channel.1.VideoAnalytics.DefinedArea.2.Intrusion=True\r\nChannel.1.VideoAnalytics.Line.3.Passing=False\r\nChannel.1.Motion=True\r\n";
        var eventos = new List<EventoDeZona>();
        // The twenty-second token only guards against an endless stream; the loop is expected to
        // end when the server stops.
        using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        await foreach (var e in cliente.LeerEventosAsync(limite.Token))
        {
            eventos.Add(e);
            if (eventos.Count == 1)
                _estado = "Channel.1.VideoAnalytics.Line.3.Passing=True\n";
            else if (eventos.Count == 3)
                await _camara.StopAsync();
        }

        Assert.Equal(
            [(Deteccion.Intrusion, 2, true), (Deteccion.CruceDeLinea, 3, true), (Deteccion.Intrusion, 2, false)],
            eventos.Select(e => (e.Deteccion, e.IndiceEnCamara, e.Activo)));
    }
}
