using System.Net;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Http;

namespace CybeTia.Services;

/// <summary>
/// Quien puede entrar al panel y con que, separado de Program.cs para poder probarlo sin
/// levantar la web: levantarla toma el puerto 5050 y el servicio ya lo tiene tomado.
/// Evaluar() es lo unico que decide, asi que cubrirlo da la misma seguridad que probar
/// Program.cs a mano.
///
/// El POST pide el encabezado: es lo que deja sin efecto un clic desde otra pagina, por
/// mas que la ventana del panel quede abierta.
/// </summary>
public static class ProteccionDelPanel
{
    /// <summary>
    /// El script de la pagina le pone este encabezado a todo POST. No lo arma el
    /// <em>form</em> de un tercero sin script, que es el envio cruzado clasico: por ahi un POST
    /// no lleva encabezados propios. Un navegador no pone un encabezado custom en un envio
    /// cruzado salvo como respuesta a un preflight, y este servicio no responde preflight
    /// CORS, asi que el pedido de un sitio ajeno no llega al endpoint. Lo arman <em>fetch</em>
    /// y xhr de mismo origen, que es lo que usa el script.
    /// </summary>
    public const string Encabezado = "X-HZB";

    public static VeredictoDelPanel Evaluar(
        IPAddress? origen, IPAddress? destino, string? host, string metodo, bool traeEncabezado,
        bool soloLocal, string nombreDelEquipo, bool tieneSesion = false)
    {
        // Desde el propio equipo, el host pedido tiene que ser localhost, una IP o el nombre
        // del equipo: un nombre ajeno que resuelve a esta maquina no abre el panel.
        if (EsEsteEquipo(origen, destino))
        {
            if (!HostPropio(host, nombreDelEquipo)) return VeredictoDelPanel.HostNoPermitido;
        }
        else
        {
            // Si SoloLocal está prendido, se rechaza todo lo que no venga del propio
            // equipo. Si está apagado, se pide login.
            if (soloLocal) return VeredictoDelPanel.OtroEquipo;
            // A session is only asked of remote requests; a local request is never asked to log
            // in.
            if (!tieneSesion) return VeredictoDelPanel.RequiereLogin;
        }

        // Read methods skip the header check, so GET, HEAD and OPTIONS must not change any state.
        var lectura = HttpMethods.IsGet(metodo) || HttpMethods.IsHead(metodo) || HttpMethods.IsOptions(metodo);
        return lectura || traeEncabezado
            ? VeredictoDelPanel.Permitido
            : VeredictoDelPanel.FaltaEncabezado;
    }

    // En dual-stack Kestrel puede dar las direcciones en su forma IPv6 mapeada (::ffff:*):
    // se compara en forma IPv4 cuando el mapeo así lo permite; sin direcciones se rechaza.
    internal static bool EsEsteEquipo(IPAddress? origen, IPAddress? destino)
    {
        if (origen is null) return false;
        var origenEnIpv4 = origen.IsIPv4MappedToIPv6 ? origen.MapToIPv4() : origen;
        // Loopback is checked on the origin alone; any other address counts as local only when it
        // equals the address that received the connection.
        if (IPAddress.IsLoopback(origenEnIpv4)) return true;
        if (destino is null) return false;
        var destinoEnIpv4 = destino.IsIPv4MappedToIPv6 ? destino.MapToIPv4() : destino;
        return origenEnIpv4.Equals(destinoEnIpv4);
    }

    // El host dice que se pidio: localhost, una IP literal, el nombre de la maquina o su
    // FQDN (el nombre con el sufijo DNS del equipo) se aceptan; cualquier otro nombre se rechaza.
    internal static bool HostPropio(string? host, string nombreDelEquipo)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var nombre = host.Trim().Trim('[', ']');
        return nombre.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(nombre, out _)
            || nombre.Equals(nombreDelEquipo, StringComparison.OrdinalIgnoreCase)
            || nombre.Equals(nombreDelEquipo + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Permitido maps to an empty reason.
    /// </summary>
    public static string Motivo(VeredictoDelPanel v) => v switch
    {
        VeredictoDelPanel.OtroEquipo        => "El panel solo se puede abrir desde el propio servidor.",
        VeredictoDelPanel.HostNoPermitido   => "Nombre de host no permitido: abrí el panel desde https://localhost.",
        VeredictoDelPanel.RequiereLogin     => "Hay que iniciar sesión.",
        VeredictoDelPanel.FaltaEncabezado   => "Falta el encabezado X-HZB: la petición no viene del panel.",
        _ => "",
    };

}
