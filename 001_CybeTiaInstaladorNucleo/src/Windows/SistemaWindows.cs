using System.Net.Sockets;

namespace CybeTia.Instalador.Nucleo.Windows;

/// <summary>Los datos del sistema para <see cref="VerificadorDeRequisitos"/>: servicios por sc.exe y la red.</summary>
public sealed class SistemaWindows : ISistema
{
    internal static readonly TimeSpan LimiteDeConexion = TimeSpan.FromSeconds(3);

    public EstadoDeServicio EstadoDelServicio(string nombre) => new OperacionesWindows().ConsultarServicio(nombre);

    public bool Responde(string host, int puerto)
    {
        using var cliente = new TcpClient();
        try
        {
            return cliente.ConnectAsync(host, puerto).Wait(LimiteDeConexion) && cliente.Connected;
        }
        catch (Exception ex) when (ex is AggregateException or SocketException)
        {
            return false;
        }
    }

    public IReadOnlyList<string> DireccionesPropias() => DireccionesDelEquipo.Obtener();
}
