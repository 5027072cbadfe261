using System.Diagnostics;

namespace CybeTia.Instalador.Ui;

/// <summary>Recursos visuales y auxiliares de presentación compartidos por todas las páginas.</summary>
internal static class Estilo
{
    /// <summary>Panel a lo ancho (una columna) del que cuelgan las filas de una página. El desplazable se usa donde el texto crece (instalación); el autoSize toma el alto de sus filas, arriba de su celda, en vez de llenarla.</summary>
    public static TableLayoutPanel Columna(bool desplazable = false, bool autoSize = false)
    {
        // Rows are added one at a time through Agregar, so the panel starts with zero rows and a
        // single column taking the full width.
        var panel = new TableLayoutPanel
        {
            // Anchor antes que Dock: asignar Anchor anula el Dock.
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Dock = autoSize ? DockStyle.None : DockStyle.Fill,
            AutoSize = autoSize,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 0,
            AutoScroll = desplazable,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return panel;
    }

    /// <summary>Añade una fila (alto fijo o automático) con su control a la altura del panel.</summary>
    public static T Agregar<T>(TableLayoutPanel tabla, T control, SizeType alto = SizeType.AutoSize, float valor = 0) where T : Control
    {
        // RowCount is raised before the control is placed so that RowCount - 1 is the index of the
        // row just created; on an empty panel the first control lands in row 0.
        tabla.RowCount++;
        // One RowStyle per row keeps RowStyles in step with RowCount; with the defaults, AutoSize
        // ignores the value of 0.
        tabla.RowStyles.Add(new RowStyle(alto, valor));
        tabla.Controls.Add(control, 0, tabla.RowCount - 1);
        return control;
    }

    /// <summary>Etiqueta de texto que se ajusta al ancho disponible.</summary>
    public static Label Parrafo(string texto, Font? fuente = null, Color? color = null, int separacion = 10, int margenSuperior = 0) => new()
    {
        Text = texto,
        AutoSize = true,
        Font = fuente ?? Normal,
        ForeColor = color ?? SystemColors.ControlText,
        Margin = new Padding(0, margenSuperior, 0, separacion),
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
        UseMnemonic = false
    };

    /// <summary>Punto de viñeta + texto, para listar alcances sin caer en listas del SO.</summary>
    public static TableLayoutPanel Vineta(string texto, string simbolo = "•", Color? color = null)
    {
        var fila = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(8, 0, 0, 6)
        };
        // A fixed 22 px column keeps the bullet symbol the same width on every row, so the texts
        // line up one under another.
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 22));
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        fila.Controls.Add(new Label { Text = simbolo, ForeColor = color ?? Acento, Font = Negrita, AutoSize = true, Margin = Padding.Empty }, 0, 0);
        // A zero bottom margin here, because the row already carries its own bottom margin of 6.
        fila.Controls.Add(Parrafo(texto, separacion: 0), 1, 0);
        return fila;
    }

    /// <summary>Botón de acción estándar.</summary>
    public static Button Boton(string texto, EventHandler alHacerClic)
    {
        var boton = new Button
        {
            Text = texto,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            MinimumSize = new Size(100, 30),
            Padding = new Padding(8, 0, 8, 0),
            Margin = new Padding(0, 0, 8, 0),
            UseVisualStyleBackColor = true
        };
        boton.Click += alHacerClic;
        return boton;
    }

    /// <summary>Fila horizontal de botones alineada a la izquierda bajo el bloque que los refiere.</summary>
    public static FlowLayoutPanel FilaDeBotones(params Control[] botones)
    {
        var fila = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 10)
        };
        fila.Controls.AddRange(botones);
        return fila;
    }

    /// <summary>Recuadro en tono apagado para destacar un bloque (un código, un cálculo) del texto a su alrededor.</summary>
    public static TableLayoutPanel Recuadro(params Control[] contenido) => Recuadro(null, contenido);

    /// <summary>Recuadro con una banda de color de acento en el lateral izquierdo.</summary>
    public static TableLayoutPanel Recuadro(Color? acento, params Control[] contenido)
    {
        // The left padding of 16 leaves room for the 4 px accent band painted at x = 0..3.
        var recuadro = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            BackColor = FondoSuave,
            Padding = new Padding(16, 10, 12, 2),
            Margin = new Padding(0, 4, 0, 12)
        };
        recuadro.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Borde y banda de acento dibujados a mano; se repintan completos al cambiar de tamaño.
        var colorDeBarra = acento ?? Acento;
        recuadro.Paint += (_, e) =>
        {
            using var borde = new Pen(Separador);
            // Width - 1 and Height - 1 keep the right and bottom edges of the rectangle inside the
            // client area; at full size they would fall one pixel outside and not be drawn.
            e.Graphics.DrawRectangle(borde, 0, 0, recuadro.Width - 1, recuadro.Height - 1);
            using var barra = new SolidBrush(colorDeBarra);
            e.Graphics.FillRectangle(barra, 0, 0, 4, recuadro.Height);
        };
        // Without this invalidation only the newly exposed strip is repainted after a resize, and
        // the old border is left behind inside the box.
        recuadro.Resize += (_, _) => recuadro.Invalidate();

        foreach (var control in contenido)
        {
            Agregar(recuadro, control);
        }
        return recuadro;
    }

    /// <summary>Abre un URI o archivo en su aplicación asociada.</summary>
    public static void Abrir(string destino)
    {
        try
        {
            // UseShellExecute is required in .NET 8 to open a URI or a document with its
            // associated application; without it Start tries to run the text as an executable.
            Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            // A failure is only reported to the user and never rethrown, so a missing browser or
            // file does not interrupt the wizard.
            MessageBox.Show($"No se pudo abrir '{destino}': {ex.Message}", "Instalación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// These shared instances are used by every page and are never disposed.
    /// </summary>
    public static readonly Font Normal = new("Segoe UI", 9.75F);
    public static readonly Font Negrita = new("Segoe UI", 9.75F, FontStyle.Bold);
    public static readonly Font Chica = new("Segoe UI", 8.75F);
    public static readonly Font Titulo = new("Segoe UI Semibold", 13.5F);
    public static readonly Font Destacado = new("Segoe UI Light", 15F);
    public static readonly Font Seccion = new("Segoe UI Semibold", 10.5F);
    public static readonly Font Mono = new("Consolas", 12F, FontStyle.Bold);
    public static readonly Font Registro = new("Consolas", 9F);
    public static readonly Font Simbolo = new("Segoe UI Symbol", 12F, FontStyle.Bold);

    public static readonly Color Acento = Color.FromArgb(0, 94, 184);
    public static readonly Color Lateral = Color.FromArgb(22, 36, 56);
    public static readonly Color LateralTexto = Color.FromArgb(150, 166, 188);
    public static readonly Color TextoSecundario = Color.FromArgb(90, 98, 110);
    public static readonly Color Separador = Color.FromArgb(222, 226, 232);
    public static readonly Color FondoSuave = Color.FromArgb(244, 247, 251);
    public static readonly Color Ok = Color.FromArgb(16, 124, 16);
    public static readonly Color Aviso = Color.FromArgb(186, 110, 0);
    public static readonly Color Error = Color.FromArgb(190, 40, 30);
}
