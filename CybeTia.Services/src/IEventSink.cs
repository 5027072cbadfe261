namespace CybeTia.Services;

/// <summary>Destino de los eventos de zona: <c>true</c> cuando el destino acuso el evento.</summary>
public interface IEventSink
{
    Task<bool> EnviarAsync(string tipo, string camaraId, string descripcion, DateTimeOffset momento, CancellationToken ct = default);
}
