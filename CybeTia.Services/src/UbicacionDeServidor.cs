using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;

namespace CybeTia.Services;

/// <summary>
/// Si un servidor vive en este equipo o en otro. El resultado se recuerda diez minutos
/// por host, para no recalcularlo en cada refresco.
/// </summary>
public static class UbicacionDeServidor
{
    private static readonly ConcurrentDictionary<string, (bool Local, DateTimeOffset Hasta)> Cache = new();

    public static bool EsLocal(string host)
    {
        // An empty host counts as local.
        if (string.IsNullOrWhiteSpace(host)) return true; // el valor por defecto del panel
        var h = host.Trim().Trim('[', ']');               // un IPv6 llega a veces entre corchetes

        // Entries expire after ten minutes but are never removed; each distinct host adds one.
        if (Cache.TryGetValue(h, out var previo) && previo.Hasta > DateTimeOffset.UtcNow)
            return previo.Local;

        var resultado = Calcular(h, DireccionesLocales(), Environment.MachineName, Resolver);
        Cache[h] = (resultado, DateTimeOffset.UtcNow.AddMinutes(10));
        return resultado;
    }

    /// <summary>
    /// Sepáralo del cache y de la red: así se puede probar con todos los casos.
    /// Resolver es lo único que se mira en la red y se inyecta.
    /// </summary>
    internal static bool Calcular(
        string host,
        IReadOnlyCollection<IPAddress> locales,
        string nombreDelEquipo,
        Func<string, IPAddress[]> resolver)
    {
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (host.Equals(nombreDelEquipo, StringComparison.OrdinalIgnoreCase)) return true;
        // El nombre corto y el FQDN del mismo equipo son el mismo servidor.
        if (host.StartsWith(nombreDelEquipo + ".", StringComparison.OrdinalIgnoreCase)) return true;

        // A literal IP never reaches DNS: it is local only if it is loopback or one of this
        // machine's addresses.
        if (IPAddress.TryParse(host, out var literal))
            return IPAddress.IsLoopback(literal) || locales.Contains(literal);

        try
        {
            var direcciones = resolver(host);
            // One loopback or local address among those resolved is enough for the host to count
            // as local.
            return direcciones.Any(a => IPAddress.IsLoopback(a) || locales.Contains(a));
        }
        catch (Exception)
        {
            // Si no se resuelve no es local. Mostrarlo como remoto avisa de que no se pudo
            // comprobar, que es más útil que dar por bueno un «(local)» inventado.
            return false;
        }
    }

    // La resolución va acotada a 2 s para que un DNS lento no bloquee el refresco.
    private static IPAddress[] Resolver(string host)
    {
        var tarea = Dns.GetHostAddressesAsync(host);
        // Wait throws if the lookup fails, and Calcular turns that into «remote»; the lookup
        // itself keeps running after the timeout.
        return tarea.Wait(TimeSpan.FromSeconds(2))
            ? tarea.Result
            : Array.Empty<IPAddress>(); // sin respuesta a tiempo: se trata como remoto
    }

    private static List<IPAddress> DireccionesLocales()
    {
        try
        {
            // All interfaces are included, even inactive ones, and in both families, unlike the
            // certificate names.
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(i => i.GetIPProperties().UnicastAddresses.Select(u => u.Address))
                .ToList();
        }
        catch (Exception)
        {
            return new List<IPAddress>();
        }
    }

    /// <summary>La dirección tal como se pondrá en «Host del servidor».</summary>
    public static string HostDe(string direccion)
    {
        if (string.IsNullOrWhiteSpace(direccion)) return "localhost";
        // A full URI gives just its host, with no scheme or port; a bare name or text that doesn't
        // parse is returned as it stands.
        return Uri.TryCreate(direccion.Trim(), UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Host)
            ? u.Host
            : direccion.Trim();
    }
}
