using CybeTia.Instalador.Nucleo;
using Licenciamiento.Nucleo;

namespace CybeTia.Instalador.Ui;

/// <summary>Lo que las páginas del asistente comparten y se van pasando de un paso al siguiente.</summary>
internal sealed class EstadoDelAsistente(OpcionesDeInstalacion opciones, string carpetaDelPaquete)
{
    /// <summary>Decisiones del operador; el diálogo de opciones avanzadas las modifica en el lugar.</summary>
    public OpcionesDeInstalacion Opciones { get; } = opciones;

    /// <summary>Carpeta con lo que la instalación copia: el servicio publicado y el asistente MIP.</summary>
    public string CarpetaDelPaquete { get; } = carpetaDelPaquete;

    /// <summary>Huella de este servidor; se calcula una vez, al entrar en la página de la huella.</summary>
    public string? Huella { get; set; }

    /// <summary>Licencia aceptada por la página de licencia, y el archivo del que se leyó.</summary>
    public Licencia? Licencia { get; set; }
    public string? RutaDeLicencia { get; set; }

    /// <summary>Resultado de la instalación, para la página final.</summary>
    public ResultadoDeInstalacion? Resultado { get; set; }
}
