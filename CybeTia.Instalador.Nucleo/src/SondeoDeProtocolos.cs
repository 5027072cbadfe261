using System.Net.Security;
using System.Net.Sockets;

namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Pregunta por la red si un servidor responde y si ofrece TLS, con límites de tiempo cortos para no
/// demorar al operador. Las pruebas lo reemplazan por una subclase.
/// </summary>
public class SondeoDeProtocolos
{
    internal static readonly TimeSpan Limite = TimeSpan.FromSeconds(3);

    /// <summary>Algo acepta una conexión TCP en ese puerto.</summary>
    public virtual async Task<bool> RespondeAsync(string host, int puerto)
    {
        using var cliente = new TcpClient();
        return await ConectarAsync(cliente, host, puerto);
    }

    /// <summary>
    /// El puerto completa un saludo TLS con un certificado en el que este equipo confía: es lo que el
    /// servicio va a necesitar para conectarse cifrado.
    /// </summary>
    public virtual async Task<bool> AdmiteTlsAsync(string host, int puerto)
    {
        using var cliente = new TcpClient();
        if (!await ConectarAsync(cliente, host, puerto)) return false;
        using var tls = new SslStream(cliente.GetStream(), leaveInnerStreamOpen: false);
        return await DentroDelLimite(tls.AuthenticateAsClientAsync(host.Trim('[', ']')));
    }

    private static Task<bool> ConectarAsync(TcpClient cliente, string host, int puerto) =>
        DentroDelLimite(cliente.ConnectAsync(host.Trim('[', ']'), puerto));

    private static async Task<bool> DentroDelLimite(Task tarea)
    {
        if (await Task.WhenAny(tarea, Task.Delay(Limite)) != tarea)
        {
            // Se abandona; cerrar la conexión la termina con una falla que ya no interesa.
            _ = tarea.ContinueWith(t => t.Exception, TaskScheduler.Default);
            return false;
        }
        return tarea.Status == TaskStatus.RanToCompletion;
    }
}
