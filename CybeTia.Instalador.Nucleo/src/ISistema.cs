namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Lo que <see cref="VerificadorDeRequisitos"/> pregunta al sistema. En Windows lo responde
/// <see cref="Windows.SistemaWindows"/>.
/// </summary>
public interface ISistema
{
    /// <summary>Estado del servicio de Windows con ese nombre en este servidor.</summary>
    EstadoDeServicio EstadoDelServicio(string nombre);

    /// <summary>Algo acepta una conexión TCP en ese host y puerto, dentro de un límite corto.</summary>
    bool Responde(string host, int puerto);

    /// <summary>Las direcciones y nombres de este equipo.</summary>
    IReadOnlyList<string> DireccionesPropias();
}
