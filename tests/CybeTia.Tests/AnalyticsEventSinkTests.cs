/*
 * Runs the analytics event sink against a loopback TCP listener that acts as the event server for
 * a single connection. Each test opens a listener on a free port and builds the sink with that
 * port. It starts AtenderUnaAsync before sending, so the accept is already pending, and then
 * awaits both the send and the server. The fixed clock supplies the sink's contact timestamp and
 * its pause window, so the thirty-second back-off can be stepped through without waiting.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using CybeTia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CybeTia.Tests;

public sealed class AnalyticsEventSinkTests
{
    /// <summary>
    /// Every sink built in this class shares this clock, so moving Ahora in a test moves the sink's
    /// idea of now.
    /// </summary>
    private readonly RelojFijo _reloj = new();

    private AnalyticsEventSink Sink(int puerto, bool tls = false) => new(
        Options.Create(new OpcionesEventServer { Host = "127.0.0.1", Puerto = puerto, UsarTls = tls }),
        NullLogger<AnalyticsEventSink>.Instance, _reloj);

    /// <summary>Un Event Server de una conexion: lee el AnalyticsEvent, contesta lo que diga <paramref name="respuesta"/> y cierra.</summary>
    private static async Task<XDocument> AtenderUnaAsync(TcpListener escucha, Func<XDocument, string> respuesta, bool tls = false)
    {
        // If the sink never connects, the ten-second limit makes the test fail with a timeout
        // instead of hanging.
        using var cliente = await escucha.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Stream flujo = cliente.GetStream();
        if (tls)
        {
            var ssl = new SslStream(flujo);
            // The server side authenticates with a freshly made self-signed certificate. The TLS
            // case can only return true if the sink completes the handshake against it.
            await ssl.AuthenticateAsServerAsync(Certificado());
            flujo = ssl;
        }
        await using (flujo)
        {
            var recibido = new StringBuilder();
            var bufer = new byte[4096];
            // One read may return only part of the document, so reading continues until the
            // closing AnalyticsEvent tag appears. A zero-byte read means the client closed and
            // ends the loop, and XDocument.Parse then throws on a truncated body.
            while (!recibido.ToString().Contains("</AnalyticsEvent>"))
            {
                var n = await flujo.ReadAsync(bufer);
                if (n == 0) break;
                recibido.Append(Encoding.UTF8.GetString(bufer, 0, n));
            }
            var evento = XDocument.Parse(recibido.ToString());
            // The reply comes from the callback, so each test chooses whether the sink sees its
            // own event echoed, some other XML, or an empty string.
            await flujo.WriteAsync(Encoding.UTF8.GetBytes(respuesta(evento)));
            return evento;
        }
    }

    private static X509Certificate2 Certificado()
    {
        using var clave = RSA.Create(2048);
        var pedido = new CertificateRequest("CN=127.0.0.1", clave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity runs from one day before to one day after the current time, so the
        // certificate is current while the test runs.
        using var cert = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Re-importing from a PFX export gives a certificate with its private key attached that
        // does not depend on the disposed original, and the server handshake needs that key.
        return new X509Certificate2(cert.Export(X509ContentType.Pfx));
    }

    /// <summary>
    /// Port 0 lets the operating system pick a free port; passing a specific port rebinds one that
    /// was learned earlier.
    /// </summary>
    private static TcpListener Escuchar(int puerto = 0)
    {
        var escucha = new TcpListener(IPAddress.Loopback, puerto);
        escucha.Start();
        return escucha;
    }

    /// <summary>
    /// Echoing the received event back is the reply that the first test shows the sink accepting as
    /// an acknowledgement.
    /// </summary>
    private static string Eco(XDocument evento) => evento.ToString();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UnEventoAcusadoDevuelveTrueYAnotaElContacto(bool tls)
    {
        var escucha = Escuchar();
        try
        {
            var sink = Sink(((IPEndPoint)escucha.LocalEndpoint).Port, tls);
            var servidor = AtenderUnaAsync(escucha, Eco, tls);

            var ok = await sink.EnviarAsync("Elmebex Intrusion_3", "cam-7", "Puerta (area 1)", _reloj.Ahora);
            var evento = (await servidor).Root!;
            XNamespace ns = "urn:milestone-systems";

            Assert.True(ok);
            // UltimoContacto takes the clock's time only when a send is acknowledged; the
            // rejection test expects it to stay null.
            Assert.Equal(_reloj.Ahora, sink.UltimoContacto);
            Assert.Equal("Elmebex Intrusion_3", evento.Element(ns + "EventHeader")!.Element(ns + "Message")!.Value);
            Assert.Equal("cam-7", evento.Descendants(ns + "ObjectId").Single().Value);
            Assert.Equal("Puerta (area 1)", evento.Element(ns + "Description")!.Value);
        }
        finally { escucha.Stop(); }
    }

    /// <summary>
    /// Covers three replies that are not the acknowledgement: an error element, an AnalyticsEvent
    /// with a different ID, and an empty reply. Each must give false without pausing the sink,
    /// because the server did answer.
    /// </summary>
    [Theory]
    [InlineData("<Error>Tipo de evento desconocido</Error>")]
    [InlineData("<AnalyticsEvent xmlns=\"urn:milestone-systems\"><EventHeader><ID>otro</ID></EventHeader></AnalyticsEvent>")]
    [InlineData("")]
    public async Task UnaRespuestaQueNoEsElAcuseEsUnRechazoSinPausa(string respuesta)
    {
        var escucha = Escuchar();
        try
        {
            var sink = Sink(((IPEndPoint)escucha.LocalEndpoint).Port);
            var servidor = AtenderUnaAsync(escucha, _ => respuesta);

            var ok = await sink.EnviarAsync("Elmebex Intrusion_1", "cam-7", "x", _reloj.Ahora);
            await servidor;

            Assert.False(ok);
            Assert.False(sink.EnPausa);
            Assert.Null(sink.UltimoContacto);
        }
        finally { escucha.Stop(); }
    }

    [Fact]
    public async Task UnaConexionRechazadaPausaLosEnviosTreintaSegundos()
    {
        // Binding a listener and stopping it at once leaves a port with nothing listening, so the
        // sink's connect is refused.
        var libre = Escuchar();
        var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        var sink = Sink(puerto);

        Assert.False(await sink.EnviarAsync("Elmebex Intrusion_1", "cam-7", "x", _reloj.Ahora));
        Assert.True(sink.EnPausa);
        // The pause ends exactly thirty seconds after the clock's time at the failed connect.
        Assert.Equal(_reloj.Ahora + TimeSpan.FromSeconds(30), sink.PausadoHasta);

        var escucha = Escuchar(puerto);
        try
        {
            // At 29 seconds the sink is still paused and returns false without connecting.
            // Pending() confirms this by showing no queued connection.
            _reloj.Ahora += TimeSpan.FromSeconds(29);
            Assert.False(await sink.EnviarAsync("Elmebex Intrusion_1", "cam-7", "x", _reloj.Ahora));
            Assert.False(escucha.Pending());

            // Once the clock reaches PausadoHasta exactly, the sink already counts as not paused.
            _reloj.Ahora += TimeSpan.FromSeconds(1);
            // The accept is started before sending, so the sink's connection is served and
            // acknowledged.
            var servidor = AtenderUnaAsync(escucha, Eco);
            Assert.False(sink.EnPausa);
            Assert.True(await sink.EnviarAsync("Elmebex Intrusion_1", "cam-7", "x", _reloj.Ahora));
            await servidor;
        }
        finally { escucha.Stop(); }
    }
}
