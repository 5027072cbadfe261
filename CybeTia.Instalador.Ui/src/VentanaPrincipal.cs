/*
 * Runs the wizard. It builds a fixed sequence of seven pages, a sidebar listing their steps, and a
 * body with a header, a content area and a Back/Next/Cancel footer. Mostrar swaps a page into the
 * content area, marks the steps before it as done, and then calls AlEntrar and ActualizarBotones.
 * Each page's EstadoCambiado event also calls ActualizarBotones, so the buttons follow the page's
 * properties. Avanzar moves forward, or on the last page finishes and closes. OnFormClosing
 * decides whether closing is allowed.
 */
using CybeTia.Instalador.Ui.Paginas;
using CybeTia.Instalador.Nucleo;

namespace CybeTia.Instalador.Ui;

/// <summary>Ventana del asistente: barra lateral con los pasos, área de contenido y botones de navegación.</summary>
internal sealed class VentanaPrincipal : Form
{
    private readonly Pagina[] _paginas;
    private readonly Label[] _pasos;
    private readonly Label _titulo = new();
    private readonly Label _subtitulo = new();
    private readonly Panel _contenido = new();
    private readonly Button _atras;
    private readonly Button _siguiente;
    private readonly Button _cancelar;
    /// <summary>
    /// Stays -1 until the constructor ends with Mostrar(0); ActualizarBotones indexes the pages
    /// with it.
    /// </summary>
    private int _actual = -1;
    /// <summary>
    /// Set only when the last page finishes, so that close is not questioned in OnFormClosing.
    /// </summary>
    private bool _salidaConfirmada;

    public VentanaPrincipal(EstadoDelAsistente estado)
    {
        // Array order is the step order. Avanzar casts the last element to PaginaFinal, so that
        // page must stay last.
        _paginas = new Pagina[]
        {
            new PaginaBienvenida(estado),
            new PaginaAvisoLegal(estado),
            new PaginaRequisitos(estado),
            new PaginaHuella(estado),
            new PaginaLicencia(estado),
            new PaginaInstalacion(estado),
            new PaginaFinal(estado)
        };
        foreach (var pagina in _paginas)
        {
            pagina.EstadoCambiado += (_, _) => ActualizarBotones();
        }

        SuspendLayout();
        // Sizes in pixels are written for 96 DPI and scale with the screen's DPI.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Instalación — Integración Elmebex para eventos y alarmas";
        ClientSize = new Size(900, 600);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = Estilo.Normal;
        BackColor = Color.White;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // At page 0 this asks for index -1, which Mostrar ignores.
        _atras = Estilo.Boton("< Atrás", (_, _) => Mostrar(_actual - 1));
        _siguiente = Estilo.Boton("Siguiente >", (_, _) => Avanzar());
        // Close raises OnFormClosing with reason UserClosing, so Cancel gets the same checks as
        // the title-bar close button.
        _cancelar = Estilo.Boton("Cancelar", (_, _) => Close());
        _siguiente.Font = Estilo.Negrita;
        // Enter presses Next, but a disabled button does not respond.
        AcceptButton = _siguiente;

        // One label per page, in the same order; Mostrar rewrites their text with a status prefix.
        _pasos = _paginas.Select(p => new Label
        {
            Text = p.Paso,
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 34,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(22, 0, 8, 0),
            ForeColor = Estilo.LateralTexto,
            Font = Estilo.Normal
        }).ToArray();

        var raiz = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        raiz.Controls.Add(ArmarLateral(), 0, 0);
        raiz.Controls.Add(ArmarCuerpo(), 1, 0);
        Controls.Add(raiz);

        ResumeLayout(performLayout: true);
        Mostrar(0);
    }

    private Control ArmarLateral()
    {
        var lateral = new Panel { Dock = DockStyle.Fill, BackColor = Estilo.Lateral, Margin = Padding.Empty };

        // Apilados de abajo hacia arriba: el último Dock=Top va arriba del todo.
        var areaPasos = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 16, 0, 0) };
        foreach (var paso in _pasos.AsEnumerable().Reverse())
        {
            areaPasos.Controls.Add(paso);
        }

        var marca = new Label
        {
            Text = "CybeTia\nIntegración para XProtect",
            Dock = DockStyle.Top,
            Height = 84,
            Padding = new Padding(22, 22, 8, 0),
            ForeColor = Color.White,
            Font = Estilo.Seccion
        };
        var version = new Label
        {
            Text = $"Versión {Producto.Version}",
            Dock = DockStyle.Bottom,
            Height = 34,
            Padding = new Padding(22, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Estilo.LateralTexto,
            Font = Estilo.Chica
        };

        // Docking runs from the last control added to the first, so the Fill panel added first
        // gets the space left by the brand and version labels.
        lateral.Controls.Add(areaPasos);
        lateral.Controls.Add(version);     // Dock=Bottom
        lateral.Controls.Add(marca);       // Dock=Top, encima de areaPasos
        return lateral;
    }

    private Control ArmarCuerpo()
    {
        var cuerpo = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Margin = Padding.Empty
        };
        cuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        cuerpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));   // encabezado
        cuerpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));    // línea
        cuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // página
        cuerpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));    // línea
        cuerpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));   // botones

        var encabezado = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 14, 20, 0), Margin = Padding.Empty };
        _titulo.Font = Estilo.Titulo;
        _titulo.AutoSize = false;
        _titulo.Dock = DockStyle.Top;
        _titulo.Height = 30;
        _subtitulo.ForeColor = Estilo.TextoSecundario;
        _subtitulo.AutoSize = false;
        _subtitulo.Dock = DockStyle.Top;
        _subtitulo.Height = 24;
        // La bajada debe quedar abajo del título: Dock=Top apila en orden inverso al de alta.
        encabezado.Controls.Add(_subtitulo);
        encabezado.Controls.Add(_titulo);

        _contenido.Dock = DockStyle.Fill;
        _contenido.Margin = Padding.Empty;

        var pie = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 12, 16, 0),
            Margin = Padding.Empty
        };
        pie.Controls.Add(_cancelar);
        // In a right-to-left flow the first control added sits rightmost: Cancel, an 8-pixel gap,
        // Next, then Back to its left.
        pie.Controls.Add(new Panel { Width = 8, Height = 1, Margin = Padding.Empty });
        pie.Controls.Add(_siguiente);
        pie.Controls.Add(_atras);

        cuerpo.Controls.Add(encabezado, 0, 0);
        cuerpo.Controls.Add(Linea(), 0, 1);
        cuerpo.Controls.Add(_contenido, 0, 2);
        cuerpo.Controls.Add(Linea(), 0, 3);
        cuerpo.Controls.Add(pie, 0, 4);
        return cuerpo;
    }

    private static Panel Linea() => new() { Dock = DockStyle.Fill, BackColor = Estilo.Separador, Margin = Padding.Empty };

    private void Mostrar(int indice)
    {
        // Out-of-range indices do nothing, which covers Back on the first page.
        if (indice < 0 || indice >= _paginas.Length)
        {
            return;
        }

        _actual = indice;
        var pagina = _paginas[indice];

        _contenido.SuspendLayout();
        // Clear only detaches the previous page; it stays in _paginas undisposed, so its state
        // survives going back.
        _contenido.Controls.Clear();
        _contenido.Controls.Add(pagina);
        _contenido.ResumeLayout(performLayout: true);

        _titulo.Text = pagina.Titulo;
        _subtitulo.Text = pagina.Subtitulo;
        for (var i = 0; i < _pasos.Length; i++)
        {
            var hecho = i < indice;
            var actual = i == indice;
            // On index 2, steps 0 and 1 get "✓  ", step 2 gets "›  ", and later steps get four
            // spaces so the names stay aligned.
            _pasos[i].Text = (hecho ? "✓  " : actual ? "›  " : "    ") + _paginas[i].Paso;
            _pasos[i].ForeColor = actual ? Color.White : Estilo.LateralTexto;
            _pasos[i].Font = actual ? Estilo.Negrita : Estilo.Normal;
            _pasos[i].BackColor = actual ? Color.FromArgb(38, 58, 86) : Color.Transparent;
        }

        // AlEntrar runs before the buttons are refreshed so they reflect whatever the page
        // recalculated.
        pagina.AlEntrar();
        ActualizarBotones();
        _siguiente.Focus();
    }

    private void ActualizarBotones()
    {
        var pagina = _paginas[_actual];
        // Back is hidden on the first page and on pages that forbid returning.
        _atras.Visible = _actual > 0 && pagina.PuedeVolver;
        _siguiente.Text = pagina.TextoSiguiente;
        _siguiente.Enabled = pagina.PuedeAvanzar;
        _cancelar.Text = pagina.TextoCancelar;
        _cancelar.Visible = pagina.PuedeCancelar;
        // Title and subtitle are read again because a page may change them while it is shown.
        _titulo.Text = pagina.Titulo;
        _subtitulo.Text = pagina.Subtitulo;
    }

    private void Avanzar()
    {
        // Checked again because Avanzar can be reached without going through the button's enabled
        // state being current.
        if (!_paginas[_actual].PuedeAvanzar)
        {
            return;
        }
        if (_actual == _paginas.Length - 1)
        {
            ((PaginaFinal)_paginas[_actual]).Finalizar();
            // Set before Close so OnFormClosing lets this close through without asking.
            _salidaConfirmada = true;
            Close();
            return;
        }
        Mostrar(_actual + 1);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Closes not started by the user, such as a system shutdown, skip every check.
        if (_salidaConfirmada || e.CloseReason != CloseReason.UserClosing)
        {
            return;
        }

        // No se cierra a mitad de una instalación.
        var pagina = _paginas[_actual];
        // While the installation page reports EnCurso, the close is cancelled outright.
        if (pagina is PaginaInstalacion { EnCurso: true })
        {
            MessageBox.Show(this, "Esperá a que termine la instalación antes de cerrar.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            e.Cancel = true;
            return;
        }
        // The prompt appears only while the cancel text is exactly "Cancelar". A page that hides
        // cancel or renames it (for example to "Cerrar") closes without asking.
        if (!pagina.PuedeCancelar || pagina.TextoCancelar != "Cancelar")
        {
            return;
        }

        var salir = MessageBox.Show(this, "¿Querés salir del instalador? No se hizo ningún cambio en este servidor.",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        // The default button is No, so only an explicit Yes lets the window close.
        e.Cancel = salir != DialogResult.Yes;
    }
}
