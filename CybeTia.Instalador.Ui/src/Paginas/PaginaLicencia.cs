/*
 * Asks for the license file, either dropped on a dashed area or chosen in a file dialog, and
 * validates it at once with GuardiaDeArranque.Verificar. The path and the parsed license go into
 * the shared wizard state only when valid, and are cleared otherwise. Each load replaces a single
 * result card: a green one with the license data or a red one with the rejection reason. Next,
 * labelled "Instalar", is enabled only while a valid license is stored, and the installation page
 * later reads Estado.RutaDeLicencia from that same state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CybeTia.Instalador.Nucleo;
using Licenciamiento.Nucleo;

namespace CybeTia.Instalador.Ui.Paginas;

/// <summary>Pide el archivo de licencia y lo valida antes de instalar.</summary>
internal sealed class PaginaLicencia : Pagina
{
    private readonly Panel _zona;
    private readonly Label _archivo;
    /// <summary>
    /// Holds at most one card, rebuilt by Cargar on every load.
    /// </summary>
    private readonly TableLayoutPanel _resultado;

    public PaginaLicencia(EstadoDelAsistente estado)
        : base(estado)
    {
        TableLayoutPanel columna = Estilo.Columna(desplazable: true);

        Estilo.Agregar(columna, Estilo.Parrafo(
            "Adjuntá el archivo de licencia (.lic) que recibiste de soporte@integrador.example. Se verifica en el momento, antes de instalar nada.", separacion: 10));

        _zona = new Panel
        {
            Height = 120,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Estilo.FondoSuave,
            AllowDrop = true,
            Margin = new Padding(0, 0, 0, 12),
        };
        // The rectangle is inset by 1 px and shrunk by 3 so the dashed right and bottom edges stay
        // inside the client area.
        _zona.Paint += (_, e) =>
        {
            using Pen trazo = new(Estilo.Acento) { DashStyle = DashStyle.Dash };
            e.Graphics.DrawRectangle(trazo, 1, 1, _zona.Width - 3, _zona.Height - 3);
        };
        // Without invalidating on resize, the dashed border would keep its old size after the
        // panel is resized.
        _zona.Resize += (_, _) => _zona.Invalidate();
        // Only file drops show the copy cursor; any other dragged data is refused.
        _zona.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        _zona.DragDrop += (_, e) =>
        {
            // When several files are dropped, only the first is loaded.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] rutas && rutas.Length > 0)
            {
                Cargar(rutas[0]);
            }
        };

        // The 50%/auto/50% rows center the button vertically; the hint is anchored to the bottom
        // of the top row and the file label to the top of the bottom row, so both sit next to the
        // button.
        TableLayoutPanel centrado = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.Transparent,
        };
        centrado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        centrado.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        centrado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        centrado.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        Label arrastrar = new()
        {
            Text = "Arrastrá acá el archivo licencia.lic",
            AutoSize = true,
            Anchor = AnchorStyles.None,
            ForeColor = Estilo.TextoSecundario,
            Margin = new Padding(0, 0, 0, 8),
        };
        Button buscar = Estilo.Boton("Buscar archivo…", (_, _) => Buscar());
        buscar.Anchor = AnchorStyles.None;
        buscar.Margin = Padding.Empty;
        centrado.Controls.Add(arrastrar, 0, 0);
        // Set after adding, this overrides the None anchor from the initializer so the hint sits
        // at the bottom of its row.
        arrastrar.Anchor = AnchorStyles.Bottom;
        centrado.Controls.Add(buscar, 0, 1);
        _archivo = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Top,
            ForeColor = Estilo.TextoSecundario,
            Font = Estilo.Chica,
            Margin = new Padding(0, 8, 0, 0),
            UseMnemonic = false,
        };
        centrado.Controls.Add(_archivo, 0, 2);

        // These children cover the zone, so a drop on them would not reach _zona's handlers; each
        // gets the same handlers. The button is not in this list.
        foreach (Control hijo in new Control[] { centrado, arrastrar, _archivo })
        {
            hijo.AllowDrop = true;
            hijo.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
            hijo.DragDrop += (_, e) =>
            {
                if (e.Data?.GetData(DataFormats.FileDrop) is string[] rutas && rutas.Length > 0)
                {
                    Cargar(rutas[0]);
                }
            };
        }
        _zona.Controls.Add(centrado);
        Estilo.Agregar(columna, _zona);

        // The column helper is switched to auto-size instead of filling, so it grows with its card
        // inside the scrolling column.
        _resultado = Estilo.Columna();
        _resultado.Dock = DockStyle.None;
        _resultado.AutoSize = true;
        _resultado.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        Estilo.Agregar(columna, _resultado);

        Controls.Add(columna);
    }

    public override string Paso => "Licencia";

    public override string Titulo => "Archivo de licencia";

    public override string Subtitulo => "Adjuntá la licencia emitida para este servidor";

    /// <summary>
    /// True only after a successful Cargar, because Cargar clears Licencia on any rejection.
    /// </summary>
    public override bool PuedeAvanzar => Estado.Licencia is not null;

    public override string TextoSiguiente => "Instalar";

    private void Buscar()
    {
        using OpenFileDialog dialogo = new()
        {
            Title = "Elegí el archivo de licencia",
            Filter = "Licencia (*.lic)|*.lic|Todos los archivos (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        if (dialogo.ShowDialog(FindForm()) == DialogResult.OK)
        {
            Cargar(dialogo.FileName);
        }
    }

    private void Cargar(string ruta)
    {
        // The chosen path is shown even when the file is rejected.
        _archivo.Text = ruta;
        ResultadoDeValidacion resultado = GuardiaDeArranque.Verificar("CybeTia", ruta);
        // Both fields are reset on rejection, so a valid license loaded earlier does not survive a
        // later bad file.
        Estado.RutaDeLicencia = resultado.EsValida ? ruta : null;
        Estado.Licencia = resultado.EsValida ? resultado.Licencia : null;

        // The result area is rebuilt from scratch on every load, so only one card is ever shown; the
        // old card is disposed with its handles. Layout is suspended to avoid flicker while rows are
        // removed and added.
        _resultado.SuspendLayout();
        foreach (var anterior in _resultado.Controls.Cast<Control>().ToList()) anterior.Dispose();
        _resultado.Controls.Clear();
        _resultado.RowStyles.Clear();
        _resultado.RowCount = 0;
        Estilo.Agregar(_resultado, resultado.EsValida ? Valida(resultado.Licencia!) : Rechazada(resultado));
        _resultado.ResumeLayout(true);
        // The final notification lets the wizard see the new PuedeAvanzar value.
        NotificarCambio();
    }

    /// <summary>Tarjeta verde con los datos de la licencia aceptada.</summary>
    private static Control Valida(Licencia lic)
    {
        // A missing expiry reads "Sin vencimiento"; otherwise it is converted to local time and
        // shown as dd/MM/yyyy.
        string vence = lic.Vence?.ToLocalTime().ToString("dd/MM/yyyy") ?? "Sin vencimiento";
        return Estilo.Recuadro(Estilo.Ok,
            Estilo.Parrafo("✔  Licencia válida para este servidor", Estilo.Seccion, Estilo.Ok, 8),
            Dato("Cliente", lic.Cliente),
            Dato("Módulos", string.Join(", ", lic.Modulos)),
            Dato("Vencimiento", vence),
            Dato("Identificador", lic.Id),
            Estilo.Parrafo("Hacé clic en Instalar para continuar.", color: Estilo.TextoSecundario, separacion: 8));
    }

    /// <summary>Tarjeta roja con el motivo del rechazo y qué hacer.</summary>
    private static Control Rechazada(ResultadoDeValidacion r)
    {
        // Any reason not listed falls through to the generic "invalid or modified" message; for an
        // expired license without a date the date part comes out empty.
        string explicacion = r.Motivo switch
        {
            MotivoDeRechazo.ArchivoNoEncontrado => "No se encontró el archivo.",
            MotivoDeRechazo.HuellaNoCoincide => "La licencia fue emitida para otro servidor. " +
                "Solicitá una con la huella de este servidor (paso anterior).",
            MotivoDeRechazo.Vencida => $"La licencia venció el {r.Licencia?.Vence?.ToLocalTime():dd/MM/yyyy}. " +
                "Escribí a soporte@integrador.example para renovarla.",
            MotivoDeRechazo.ModuloNoHabilitado => "La licencia no incluye la integración CybeTia. Escribí a soporte@integrador.example.",
            _ => "El archivo no es una licencia válida o fue modificado. Pedí una nueva a soporte@integrador.example.",
        };

        return Estilo.Recuadro(Estilo.Error,
            Estilo.Parrafo("✖  La licencia no se puede usar", Estilo.Seccion, Estilo.Error, 8),
            Estilo.Parrafo(explicacion, separacion: 6),
            Estilo.Parrafo(r.Detalle, color: Estilo.TextoSecundario, separacion: 8));
    }

    /// <summary>
    /// Builds one label/value row with a fixed 120 px label column; the value is a bold paragraph
    /// that takes the rest of the width.
    /// </summary>
    private static Control Dato(string nombre, string valor)
    {
        TableLayoutPanel fila = new()
        {
            ColumnCount = 2,
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0, 0, 0, 4),
        };
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        fila.Controls.Add(new Label { Text = nombre, AutoSize = true, ForeColor = Estilo.TextoSecundario, Margin = Padding.Empty }, 0, 0);
        fila.Controls.Add(Estilo.Parrafo(valor, Estilo.Negrita, separacion: 0), 1, 0);
        return fila;
    }
}
