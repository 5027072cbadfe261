using System.Text;
using CybeTia.Instalador.Nucleo;
using CybeTia.Instalador.Nucleo.Windows;

namespace CybeTia.Instalador.Ui;

internal static class Program
{
    private const string TituloDelDesinstalador = "Desinstalar CybeTia";

    /// <summary>
    /// Un solo ejecutable con dos usos: el asistente de instalación y, copiado por la instalación
    /// como Desinstalar-CybeTia.exe en la carpeta del producto, el desinstalador que registra en Windows.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
#if NET
        ApplicationConfiguration.Initialize();
#else
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#endif
        var ejecutable = Application.ExecutablePath;
        // Solo la copia que la instalación deja en la carpeta del producto desinstala, y solo esa carpeta.
        if (Path.GetFileName(ejecutable).Equals(Producto.ArchivoDelDesinstalador, StringComparison.OrdinalIgnoreCase))
        {
            Desinstalar(ejecutable);
            return;
        }

        var opciones = new OpcionesDeInstalacion { EjecutableDelInstalador = ejecutable };
        // Una reinstalación arranca con lo que el operador ya había confirmado la vez anterior.
        InstalacionExistente.Precargar(opciones);
        var paquete = Path.Combine(Path.GetDirectoryName(ejecutable)!, Producto.CarpetaDelPaquete);
        Application.Run(new VentanaPrincipal(new EstadoDelAsistente(opciones, paquete)));
    }

    private static void Desinstalar(string ejecutable)
    {
        var carpeta = Path.GetDirectoryName(ejecutable)!;
        if (MessageBox.Show(
                $"¿Querés desinstalar {Producto.Nombre} de este servidor?\r\n\r\n" +
                $"Se detiene y se quita el servicio {Producto.NombreDelServicio}, y se borran sus programas de {carpeta}.",
                TituloDelDesinstalador, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        var datos = MessageBox.Show(
            "¿Borrar también la configuración y los datos? Son appsettings.json, el mapeo de cámaras, la licencia, el certificado del panel y los registros.\r\n\r\n" +
            "Elegí No para conservarlos: una reinstalación los vuelve a usar sin configurar de nuevo ni pedir otra licencia.",
            TituloDelDesinstalador, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (datos == DialogResult.Cancel)
        {
            return;
        }

        var apartado = Apartar(ejecutable);
        var registro = new Registro();
        ResultadoDeDesinstalacion resultado;
        try
        {
            resultado = new ProcesoDeDesinstalacion(new OperacionesWindows(), carpeta, datos == DialogResult.Yes).Ejecutar(registro);
        }
        catch (Exception ex)
        {
            Restituir(apartado, ejecutable);
            MessageBox.Show($"La desinstalación no se completó: {ex.Message}\r\n\r\n{registro}", TituloDelDesinstalador,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (!resultado.Exito)
        {
            Restituir(apartado, ejecutable);
        }

        var texto = new StringBuilder(resultado.Exito
            ? $"{Producto.Nombre} se desinstaló de este servidor.\r\n"
            : $"La desinstalación no se completó: {resultado.Error}\r\nSi no se resuelve, escribí a {Producto.Contacto}.\r\n");
        if (resultado.Conservados.Count > 0)
        {
            texto.Append($"\r\nSe conservaron en {carpeta}: {string.Join(", ", resultado.Conservados)}.\r\n");
        }
        foreach (var aviso in resultado.Avisos)
        {
            texto.Append($"\r\n! {aviso}");
        }
        texto.Append($"\r\n\r\n{registro}");
        MessageBox.Show(texto.ToString(), TituloDelDesinstalador, MessageBoxButtons.OK,
            resultado.Exito ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }

    /// <summary>
    /// Windows no deja borrar un programa en ejecución, pero sí moverlo dentro del mismo disco: este
    /// archivo sale de la carpeta que se va a borrar y queda en la carpeta temporal.
    /// </summary>
    private static string? Apartar(string ejecutable)
    {
        var apartado = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(ejecutable)}-{Guid.NewGuid():N}.exe");
        try
        {
            File.Move(ejecutable, apartado);
            return apartado;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // En otro disco que la carpeta temporal no se puede mover: el paso de borrar los archivos lo informa.
            return null;
        }
    }

    /// <summary>Si la desinstalación no terminó, el desinstalador vuelve a su lugar para poder intentarlo de nuevo.</summary>
    private static void Restituir(string? apartado, string ejecutable)
    {
        try
        {
            if (apartado is not null && Directory.Exists(Path.GetDirectoryName(ejecutable)) && !File.Exists(ejecutable))
            {
                File.Move(apartado, ejecutable);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Queda en la carpeta temporal; el mensaje de error que sigue dice qué falló.
        }
    }

    /// <summary>Anota los pasos terminados en el orden en que ocurren, para mostrarlos al final.</summary>
    private sealed class Registro : IProgress<EventoDeInstalacion>
    {
        private readonly StringBuilder _lineas = new();

        public void Report(EventoDeInstalacion e)
        {
            if (e.Paso >= 0 && e.Estado != EstadoDePaso.EnCurso)
            {
                _lineas.AppendLine($"{ProcesoDeDesinstalacion.Pasos[e.Paso]}: {e.Estado}. {e.Mensaje}");
            }
        }

        public override string ToString() => _lineas.ToString();
    }
}
