namespace CybeTia.Instalador.Nucleo.Windows;

/// <summary>Los datos del sistema para <see cref="VerificadorDeRequisitos"/>: servicios por sc.exe y la red.</summary>
public sealed class SistemaWindows : ISistema
{
    public EstadoDeServicio EstadoDelServicio(string nombre) => new OperacionesWindows().ConsultarServicio(nombre);

    /// <summary>La misma conexión con límite corto que usa el sondeo de protocolos.</summary>
    public bool Responde(string host, int puerto) => new SondeoDeProtocolos().RespondeAsync(host, puerto).GetAwaiter().GetResult();

    public IReadOnlyList<string> DireccionesPropias() => DireccionesDelEquipo.Obtener();
}
