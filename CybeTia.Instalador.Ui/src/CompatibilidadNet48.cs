#if NETFRAMEWORK
using System.Runtime.CompilerServices;

namespace CybeTia.Instalador.Ui;

/// <summary>
/// Lo que .NET Framework 4.8 (y Mono, donde corre aquí) no trae de Windows Forms y de Path, con los
/// mismos nombres que en .NET 8 para que las páginas se escriban una sola vez.
/// </summary>
internal static class CompatibilidadNet48
{
    private static readonly ConditionalWeakTable<TextBox, Label> Indicaciones = new();
    private static readonly ConditionalWeakTable<FolderBrowserDialog, object> TitulosConDescripcion = new();

    extension(TextBox caja)
    {
        /// <summary>
        /// Texto gris que se ve mientras la caja está vacía, habilitada y sin el foco. Es una etiqueta
        /// dentro de la caja: así se ve igual en Windows que en Mono, y Text sigue vacío.
        /// </summary>
        public string PlaceholderText
        {
            get => Indicaciones.TryGetValue(caja, out var etiqueta) ? etiqueta.Text : "";
            set
            {
                if (!Indicaciones.TryGetValue(caja, out var etiqueta))
                {
                    etiqueta = new Label { AutoSize = true, Location = new Point(1, 1), Margin = Padding.Empty, ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam, UseMnemonic = false };
                    etiqueta.Click += (_, _) => caja.Focus();
                    EventHandler actualizar = (_, _) =>
                    {
                        etiqueta.BackColor = caja.BackColor;
                        etiqueta.Visible = caja.TextLength == 0 && caja.Enabled && !caja.Focused;
                    };
                    caja.TextChanged += actualizar;
                    caja.GotFocus += actualizar;
                    caja.LostFocus += actualizar;
                    caja.EnabledChanged += actualizar;
                    caja.Controls.Add(etiqueta);
                    Indicaciones.Add(caja, etiqueta);
                    actualizar(caja, EventArgs.Empty);
                }
                etiqueta.Text = value;
            }
        }
    }

    extension(FolderBrowserDialog dialogo)
    {
        /// <summary>
        /// En .NET Framework el diálogo no cambia su título: la descripción se ve siempre dentro del
        /// cuadro. Se guarda el valor pedido para que quien lo lea encuentre lo que puso.
        /// </summary>
        public bool UseDescriptionForTitle
        {
            get => TitulosConDescripcion.TryGetValue(dialogo, out _);
            set
            {
                TitulosConDescripcion.Remove(dialogo);
                if (value)
                {
                    TitulosConDescripcion.Add(dialogo, true);
                }
            }
        }
    }

    extension(Path)
    {
        /// <summary>
        /// Ruta completa, que no depende de la carpeta ni de la unidad actuales: en Windows "C:\..." o
        /// "\\servidor\..." (también "\\?\..."); donde el separador es '/', la que empieza por '/'.
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (Path.DirectorySeparatorChar == '/')
            {
                return path.StartsWith("/", StringComparison.Ordinal);
            }
            static bool EsSeparador(char c) => c is '\\' or '/';
            return path.Length >= 2 && EsSeparador(path[0]) && (EsSeparador(path[1]) || path[1] == '?')
                || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && EsSeparador(path[2]);
        }
    }
}
#endif
