// Envio al Event Server de XProtect (EventServer:Host:Puerto, TLS cuando EventServer:UsarTls):
// una conexion TCP por evento; el puente escribe un documento XML UTF-8 (sin BOM) que termina en
// </AnalyticsEvent>:
//
//   <?xml version="1.0" encoding="utf-8"?>
//   <AnalyticsEvent xmlns="urn:milestone-systems">
//     <EventHeader>
//       <ID>guid nuevo</ID>
//       <Timestamp>2026-12-14T00:30:00.000Z</Timestamp>
//       <Type>Elmebex</Type>
//       <Message>Elmebex Intrusion_1</Message>      (el nombre del tipo de evento analitico)
//       <Source><FQID><ObjectId>id de la camara</ObjectId></FQID></Source>
//     </EventHeader>
//     <Description>texto libre</Description>
//   </AnalyticsEvent>
//
// Acuse: el Event Server responde en la misma conexion devolviendo el AnalyticsEvent recibido (al
// menos EventHeader/ID) y cierra. El evento cuenta como acusado solo si la respuesta, leida hasta
// </AnalyticsEvent> o hasta el cierre, trae el mismo ID. Cualquier otra respuesta (p. ej. <Error>),
// un cierre sin respuesta o 10 s sin ella es un rechazo. Si el Event Server rechaza la conexion, el
// envio se pausa 30 s (EnPausa, PausadoHasta) y los eventos de ese lapso se descartan.
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CybeTia.Services;

/// <summary>Manda cada inicio y fin de zona al Event Server de XProtect como evento analitico.</summary>
public sealed class AnalyticsEventSink : IEventSink
{
    private static readonly XNamespace Ns = "urn:milestone-systems";
    internal static readonly TimeSpan Pausa = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(10);

    private readonly OpcionesEventServer _cfg;
    private readonly ILogger<AnalyticsEventSink> _log;
    private readonly TimeProvider _reloj;
    private DateTimeOffset? _pausadoHasta;
    private DateTimeOffset? _ultimoContacto;

    public AnalyticsEventSink(IOptions<OpcionesEventServer> opciones, ILogger<AnalyticsEventSink> log, TimeProvider? reloj = null)
    {
        _cfg = opciones.Value;
        _log = log;
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <summary>Si el Event Server rechazo la conexion hace menos de la pausa.</summary>
    public bool EnPausa => PausadoHasta is not null;

    /// <summary>Hasta cuando se descartan los eventos; null sin pausa.</summary>
    public DateTimeOffset? PausadoHasta => _pausadoHasta is { } h && h > _reloj.GetUtcNow() ? h : null;

    /// <summary>Ultimo envio acusado por el Event Server.</summary>
    public DateTimeOffset? UltimoContacto => _ultimoContacto;

    public async Task<bool> EnviarAsync(string tipo, string camaraId, string descripcion, DateTimeOffset momento, CancellationToken ct = default)
    {
        if (EnPausa) return false;

        var id = Guid.NewGuid().ToString();
        var xml = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement(Ns + "AnalyticsEvent",
                new XElement(Ns + "EventHeader",
                    new XElement(Ns + "ID", id),
                    new XElement(Ns + "Timestamp", momento.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")),
                    new XElement(Ns + "Type", "Elmebex"),
                    new XElement(Ns + "Message", tipo),
                    new XElement(Ns + "Source", new XElement(Ns + "FQID", new XElement(Ns + "ObjectId", camaraId)))),
                new XElement(Ns + "Description", descripcion)));
        var bytes = Encoding.UTF8.GetBytes(xml.Declaration + "\n" + xml.Root);

        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(Espera);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(_cfg.Host, _cfg.Puerto, limite.Token);
            Stream flujo = tcp.GetStream();
            if (_cfg.UsarTls)
            {
                var tls = new SslStream(flujo, false, AceptarCertificado);
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = _cfg.Host }, limite.Token);
                flujo = tls;
            }
            await using (flujo)
            {
                await flujo.WriteAsync(bytes, limite.Token);
                await flujo.FlushAsync(limite.Token);
                var respuesta = await LeerRespuestaAsync(flujo, limite.Token);
                if (AcuseDe(respuesta) == id)
                {
                    _ultimoContacto = _reloj.GetUtcNow();
                    _log.LogDebug("Evento {Tipo} de {Camara} acusado por el Event Server", tipo, camaraId);
                    return true;
                }
                _log.LogWarning("El Event Server no acuso el evento {Tipo} de {Camara}: {Respuesta}", tipo, camaraId,
                    respuesta.Length == 0 ? "(sin respuesta)" : respuesta.Length > 200 ? respuesta[..200] : respuesta);
                return false;
            }
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            _pausadoHasta = _reloj.GetUtcNow() + Pausa;
            _log.LogWarning("El Event Server {Host}:{Puerto} rechaza conexiones: se descartan los eventos hasta {Hasta:HH:mm:ss}",
                _cfg.Host, _cfg.Puerto, _pausadoHasta.Value.ToLocalTime());
            return false;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning("No se pudo enviar el evento {Tipo} al Event Server {Host}:{Puerto}: {Motivo}", tipo, _cfg.Host, _cfg.Puerto, ex.Message);
            return false;
        }
    }

    /// <summary>Lee hasta el cierre o hasta el fin del AnalyticsEvent devuelto.</summary>
    private static async Task<string> LeerRespuestaAsync(Stream flujo, CancellationToken ct)
    {
        var texto = new StringBuilder();
        var bufer = new byte[4096];
        var decodificador = Encoding.UTF8.GetDecoder();
        var caracteres = new char[4096];
        int leidos;
        while ((leidos = await flujo.ReadAsync(bufer, ct)) > 0)
        {
            var n = decodificador.GetChars(bufer, 0, leidos, caracteres, 0);
            texto.Append(caracteres, 0, n);
            if (texto.ToString().Contains("</AnalyticsEvent>", StringComparison.Ordinal)) break;
        }
        return texto.ToString().Trim();
    }

    /// <summary>El EventHeader/ID de la respuesta, o null si no es un AnalyticsEvent.</summary>
    internal static string? AcuseDe(string respuesta)
    {
        try
        {
            var raiz = XDocument.Parse(respuesta).Root;
            return raiz?.Name.LocalName == "AnalyticsEvent"
                ? raiz.Elements().FirstOrDefault(e => e.Name.LocalName == "EventHeader")?
                    .Elements().FirstOrDefault(e => e.Name.LocalName == "ID")?.Value.Trim()
                : null;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    // Como ValidadorEnMilestone: un Event Server en este mismo equipo suele tener certificado propio.
    private bool AceptarCertificado(object remitente, System.Security.Cryptography.X509Certificates.X509Certificate? certificado,
        System.Security.Cryptography.X509Certificates.X509Chain? cadena, SslPolicyErrors errores) =>
        errores == SslPolicyErrors.None || new UriBuilder("tcp", _cfg.Host).Uri.IsLoopback;
}
