namespace CybeTia.Services;

/// <summary>
/// Como llama el puente a MipHelper.exe para reconfigurar un grabador por URL.
/// </summary>
public sealed class OpcionesMipHelper
{
    /// <summary>Ruta del .exe, relativa o absoluta.</summary>
    public string Ruta { get; set; } = "MipHelper\\MipHelper.exe";

    /// <summary>Cuenta del propio VMS que MipHelper usa para hablarle. No es la del grabador.</summary>
    public string? Usuario     { get; set; }
    /// <summary>
    /// Goes with Usuario; both are credentials for the VMS, not for the recorder.
    /// </summary>
    public string? Password    { get; set; }

    /// <summary>Direccion por la que llega MipHelper al VMS.</summary>
    public string UriDelVms { get; set; } = "http://localhost";

    /// <summary>
    /// Tiempo maximo que se espera a MipHelper. 2 minutos aguanta con holgura al VMS
    /// tardando en resolver las URI de los dispositivos.
    /// </summary>
    public int TimeoutSegundos { get; set; } = 120;

    /// <summary>
    /// Tope aparte para el inventario, que recorre todo el VMS. Un VMS que tarde en listar
    /// sus dispositivos puede pasarse del tope general sin que se haya estropeado nada.
    /// </summary>
    public int TimeoutDeInventarioSegundos { get; set; } = 300;

    /// <summary>
    /// Palabras que tienen que salir en el nombre del driver de un grupo para que el puente
    /// lo considere un grabador de los del parque.
    /// </summary>
    public string[] PatronesDeModelo { get; set; } = { "elmebex", "wisenet", "samsung" };

    /// <summary>Si el acceso al grabador es solo por https. null = sin fijar.</summary>
    public bool? SoloHttps { get; set; }
}
