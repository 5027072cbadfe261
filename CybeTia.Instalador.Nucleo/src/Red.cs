using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace CybeTia.Instalador.Nucleo;

/// <summary>Una interfaz de red tal como la enumera .NET, sin ningún objeto de Windows detrás.</summary>
public sealed record InterfazDeRed(
    string Descripcion,
    System.Net.NetworkInformation.NetworkInterfaceType Tipo,
    bool Activa,
    bool TieneGateway,
    IReadOnlyList<string> DireccionesIPv4);

/// <summary>
/// Propone las direcciones de la máquina: primero las de interfaces cableadas y no virtuales, con
/// gateway antes que sin él, y al final los nombres del equipo.
/// </summary>
public static class DireccionesDelEquipo
{
    /// <summary>
    /// Matching is a substring match on description plus name, so "tun" also matches any name that
    /// contains those letters.
    /// </summary>
    private static readonly Regex Virtual = new("virtual|vpn|vmware|hyper-v|vethernet|vbox|tap-|tun|forti|wireguard|bluetooth|loopback|pseudo",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static List<string> Ordenar(IEnumerable<InterfazDeRed> interfaces, params string[] nombres)
    {
        return interfaces
            .Where(i => i.Activa && i.Tipo != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .ToList()
            .OrderBy(Puntaje)
            .SelectMany(i => i.DireccionesIPv4.Where(EsVisible))
            .Concat(nombres.Where(n => !string.IsNullOrWhiteSpace(n)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        int Puntaje(InterfazDeRed i)
        {
            bool fisica = !Virtual.IsMatch(i.Descripcion);
            bool cableado = i.Tipo is System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT or System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet;
            // Scores run 0 to 7: tier times two, plus one without gateway. Physical ethernet with
            // gateway = 0; virtual non-wired without gateway = 7. OrderBy is stable, so ties keep
            // enumeration order.
            return Nivel(cableado, fisica) * 2 + (i.TieneGateway ? 0 : 1);

            static byte Nivel(bool cableado, bool fisica) => (cableado, fisica) switch
            {
                (true,  true ) => 0,   // ethernet física
                (false, true ) => 1,   // otra interfaz física
                (true,  false) => 2,   // ethernet virtual
                (false, false) => 3,   // otra interfaz virtual
            };
        }
    }

    /// <summary>Lo que enumera la máquina ahora, aplicando el orden de arriba.</summary>
    public static List<string> Obtener()
    {
        var interfaces = new List<InterfazDeRed>();
        try
        {
            foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                var props = n.GetIPProperties();
                interfaces.Add(new InterfazDeRed(
                    n.Description + " " + n.Name,
                    n.NetworkInterfaceType,
                    n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up,
                    props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)),
                    props.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(u => u.Address.ToString()).ToList()));
            }
        }
        catch (Exception)
        {
            // Un fallo al enumerar las interfaces no tiene por qué abortar la instalación.
        }

        // A null DNS name is left for Ordenar to filter out as blank.
        string dnsDelEquipo = null;
        try { dnsDelEquipo = Dns.GetHostEntry(Environment.MachineName).HostName; }
        catch (Exception)
        {
            // Sin DNS se propone solo el nombre del equipo.
        }

        return Ordenar(interfaces, dnsDelEquipo, Environment.MachineName);
    }

    /// <summary>
    /// Link-local (169.254.x) and loopback (127.x) addresses are not reachable from other machines,
    /// so they are never proposed.
    /// </summary>
    internal static bool EsVisible(string ip) => !ip.StartsWith("169.254.") && !ip.StartsWith("127.");

    /// <summary>
    /// El host nombra a esta máquina: localhost, una dirección de loopback, el nombre del equipo o una de
    /// las <paramref name="propias"/>.
    /// </summary>
    public static bool EsEsteEquipo(string host, IEnumerable<string> propias)
    {
        host = host.Trim().Trim('[', ']');
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host == "." || host.StartsWith("127.") || host == "::1"
            || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || propias.Contains(host, StringComparer.OrdinalIgnoreCase);
    }
}
