/*
 * Runs the installation once, the first time the page is entered. It first probes whether the
 * management server and the event server accept HTTPS and TLS, and asks the user to confirm if any
 * endpoint only speaks HTTP. It then runs ProcesoDeInstalacion on a worker thread. Progress events
 * come back through Progress<T> to Mostrar, which updates the per-step icons, the detail labels,
 * the bar and the timestamped log. _iniciada and _exito drive the navigation properties: Next is
 * enabled after success and Close after failure, and the log can be saved at any time.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CybeTia.Instalador.Nucleo;
using CybeTia.Instalador.Nucleo.Windows;

namespace CybeTia.Instalador.Ui.Paginas;

/// <summary>Instala el producto y muestra el avance y el registro.</summary>
internal sealed class PaginaInstalacion : Pagina
{
    /// <summary>
    /// One label per entry of ProcesoDeInstalacion.Pasos, indexed the same way; Mostrar writes into
    /// them using the event's step index.
    /// </summary>
    private readonly Label[] _iconos;
    private readonly Label[] _detalles;
    private readonly ProgressBar _barra;
    private readonly Label _estado;
    private readonly TextBox _registro;
    /// <summary>
    /// Set once in AlEntrar and never cleared, so the install cannot run twice.
    /// </summary>
    private bool _iniciada;
    /// <summary>
    /// Null until there is an outcome (before start and while running), then true or false; EnCurso
    /// and the navigation properties are derived from it.
    /// </summary>
    private bool? _exito;

    public PaginaInstalacion(EstadoDelAsistente estado)
        : base(estado)
    {
        TableLayoutPanel columna = Estilo.Columna();

        TableLayoutPanel pasos = new()
        {
            ColumnCount = 3,
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0, 0, 0, 8),
        };
        // Fixed 28 px icon column and 280 px step-name column; the detail column takes the
        // remaining width.
        pasos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
        pasos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280));
        pasos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Rows, label arrays and the bar's Maximum all come from this count, so step index i maps
        // to row i and, once finished, to bar value i + 1.
        int cantidad = ProcesoDeInstalacion.Pasos.Count;
        _iconos = new Label[cantidad];
        _detalles = new Label[cantidad];
        for (int i = 0; i < cantidad; i++)
        {
            pasos.RowCount++;
            pasos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _iconos[i] = new Label
            {
                Text = "○",
                AutoSize = true,
                ForeColor = Estilo.LateralTexto,
                Font = Estilo.Normal,
                Margin = new Padding(0, 2, 0, 2),
            };
            // UseMnemonic is off so an '&' in a step message is shown literally instead of being
            // treated as an access-key marker.
            _detalles[i] = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Estilo.TextoSecundario,
                Font = Estilo.Chica,
                Margin = new Padding(0, 3, 0, 2),
                UseMnemonic = false,
            };
            pasos.Controls.Add(_iconos[i], 0, i);
            pasos.Controls.Add(new Label { Text = ProcesoDeInstalacion.Pasos[i], AutoSize = true, Margin = new Padding(0, 2, 0, 2) }, 1, i);
            pasos.Controls.Add(_detalles[i], 2, i);
        }
        Estilo.Agregar(columna, pasos);

        _barra = new ProgressBar
        {
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Height = 18,
            Maximum = cantidad,
            Margin = new Padding(0, 0, 0, 6),
        };
        Estilo.Agregar(columna, _barra);

        _estado = Estilo.Agregar(columna, Estilo.Parrafo("Preparando la instalación…", Estilo.Negrita, separacion: 6));

        _registro = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = Estilo.Registro,
            BackColor = Estilo.FondoSuave,
            Margin = new Padding(0, 0, 0, 6),
        };
        // The log box is the only percent-sized row, so it absorbs the remaining height.
        Estilo.Agregar(columna, _registro, SizeType.Percent, 100);

        Estilo.Agregar(columna, Estilo.FilaDeBotones(Estilo.Boton("Guardar registro…", (_, _) => GuardarRegistro())));

        Controls.Add(columna);
    }

    /// <summary>La instalación está en curso (la página no se puede modificar mientras tanto).</summary>
    public bool EnCurso => _iniciada && _exito is null;

    public override string Paso => "Instalación";

    public override string Titulo => "Instalando";

    public override string Subtitulo => _exito is null
        ? "Copiando archivos y configurando el servicio. No cierres esta ventana."
        : _exito == true ? "La instalación terminó." : "La instalación no se completó.";

    /// <summary>
    /// Next is enabled only after success, and Back never, so the page cannot be left mid-install.
    /// </summary>
    public override bool PuedeAvanzar => _exito == true;

    public override bool PuedeVolver => false;

    /// <summary>
    /// Close is offered only after a failure or a declined HTTP confirmation.
    /// </summary>
    public override bool PuedeCancelar => _exito == false;

    public override string TextoCancelar => "Cerrar";

    public override async void AlEntrar()
    {
        // Re-entering the page (for example after Next and Back) returns here without repeating
        // the install.
        if (_iniciada)
        {
            return;
        }
        _iniciada = true;
        // Published before the first await, so the running state is visible while the protocol
        // check and the install are underway.
        NotificarCambio();

        // Antes de copiar nada, confirmar los protocolos de conexión.
        if (!await ComprobarHttpsAsync())
        {
            // Declining HTTP ends the page as a failure before anything is copied; only Close
            // remains available.
            _exito = false;
            _estado.ForeColor = Estilo.Error;
            _estado.Text = "Instalación cancelada: no se aceptó conectar por HTTP. Configurá HTTPS en Milestone o volvé a ejecutar el instalador y aceptá HTTP.";
            Registrar("Instalación cancelada por el usuario.");
            NotificarCambio();
            return;
        }

        // Progress<T> captures the synchronization context of the thread that creates it, so
        // Mostrar runs on the UI thread even though Ejecutar runs on a pool thread.
        IProgress<EventoDeInstalacion> progreso = new Progress<EventoDeInstalacion>(Mostrar);
        // Built after ComprobarHttpsAsync so the install reads the options that
        // EvaluadorDeProtocolos.Aplicar may have just rewritten.
        ProcesoDeInstalacion proceso = new(new OperacionesWindows(), Estado.Opciones, Estado.CarpetaDelPaquete, Estado.RutaDeLicencia);

        Registrar($"Instalando CybeTia {Producto.Version} en {Estado.Opciones.RutaDeInstalacion}");

        ResultadoDeInstalacion resultado;
        try
        {
            // Task.Run keeps the window responsive; the await resumes on the UI thread, so the
            // control updates below can run here.
            resultado = await Task.Run(() => proceso.Ejecutar(progreso));
        }
        catch (Exception ex)
        {
            resultado = new ResultadoDeInstalacion();
            // The full exception, including its stack, goes to the log for support.
            Registrar("Error inesperado: " + ex);
        }

        Estado.Resultado = resultado;
        _exito = resultado.Exito;
        // On success the bar jumps to full; on failure it stays where the last finished step left
        // it.
        _barra.Value = resultado.Exito ? _barra.Maximum : _barra.Value;

        if (resultado.Exito)
        {
            // Green with no warnings, warning color if the result carries any.
            _estado.ForeColor = resultado.Avisos.Count == 0 ? Estilo.Ok : Estilo.Aviso;
            _estado.Text = resultado.Avisos.Count == 0
                ? "Instalación completa. Hacé clic en Siguiente."
                : "Instalación completa con avisos. Revisalos en el paso siguiente.";
        }
        else
        {
            _estado.ForeColor = Estilo.Error;
            // When the result has no Error text, the generic "error inesperado" is shown.
            _estado.Text = $"No se pudo completar: {resultado.Error ?? "error inesperado"} " +
                           "Guardá el registro y envialo a soporte@integrador.example.";
        }

        Registrar(resultado.Exito ? "Instalación terminada." : "Instalación interrumpida.");
        NotificarCambio();
    }

    /// <summary>
    /// Consulta al VMS y al Event Server por cuál protocolo aceptan conexiones, y —si alguno solo
    /// admite HTTP— pide confirmación al cliente. Devuelve <c>false</c> si el cliente decide no continuar.
    /// </summary>
    private async Task<bool> ComprobarHttpsAsync()
    {
        _estado.Text = "Comprobando si el Management Server y el Event Server admiten HTTPS…";
        Registrar($"Probando HTTPS en {Estado.Opciones.UriDelVms} y TLS en {Estado.Opciones.HostDelEventServer}:{Estado.Opciones.PuertoDelEventServer}");

        ResultadoDeProtocolos resultado;
        try
        {
            // Any exception from the evaluation lets the install continue with the options
            // unchanged, since Aplicar is skipped.
            resultado = await EvaluadorDeProtocolos.EvaluarAsync(Estado.Opciones, new SondeoDeProtocolos(), DireccionesPropias());
        }
        catch (Exception ex)
        {
            // Comprobación fallida: no frenamos la instalación.
            Registrar("No se pudo comprobar HTTPS: " + ex.Message);
            return true;
        }

        foreach (string extremo in resultado.SoloHttp)
        {
            Registrar("    Solo por HTTP: " + extremo);
        }

        if (resultado.SoloHttp.Count > 0)
        {
            // Button2 (No) is the default, so pressing Enter does not accept HTTP; any answer
            // other than Yes cancels.
            DialogResult decision = MessageBox.Show(FindForm(), EvaluadorDeProtocolos.MensajeDeConfirmacion(resultado),
                "Conexión sin cifrar (HTTP)", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (decision != DialogResult.Yes)
            {
                return false;
            }
        }

        // Reached only when no endpoint is HTTP-only or the user accepted; it writes the chosen
        // protocol, host and port into Estado.Opciones, which the log line below then reports.
        EvaluadorDeProtocolos.Aplicar(resultado, Estado.Opciones);
        Registrar($"VMS: {Estado.Opciones.UriDelVms}. Event Server: {Estado.Opciones.HostDelEventServer}:{Estado.Opciones.PuertoDelEventServer} ({(Estado.Opciones.EventServerConTls ? "con TLS" : "sin cifrar")}).");
        return true;
    }

    /// <summary>Direcciones de este equipo, para reconocerlo como "el que recibe los eventos".</summary>
    private static List<string> DireccionesPropias() => DireccionesDelEquipo.Obtener();

    private void Mostrar(EventoDeInstalacion e)
    {
        // A negative step index marks a free-text detail line: it is only logged, indented, and no
        // step row changes.
        if (e.Paso < 0)
        {
            Registrar("    " + e.Mensaje);
            return;
        }

        (string icono, Color color) = e.Estado switch
        {
            EstadoDePaso.EnCurso => ("●", Estilo.Acento),
            EstadoDePaso.Completado => ("✔", Estilo.Ok),
            EstadoDePaso.CompletadoConAviso => ("!", Estilo.Aviso),
            EstadoDePaso.Omitido => ("–", Estilo.LateralTexto),
            EstadoDePaso.Error => ("✖", Estilo.Error),
            _ => ("○", Estilo.LateralTexto),
        };
        // For any other event, Paso must lie within 0..Pasos.Count - 1, since it indexes the label
        // arrays directly.
        _iconos[e.Paso].Text = icono;
        _iconos[e.Paso].ForeColor = color;
        // The running dot keeps the normal font; the finished-state glyphs use the symbol font.
        _iconos[e.Paso].Font = e.Estado == EstadoDePaso.EnCurso ? Estilo.Normal : Estilo.Simbolo;

        if (e.Estado == EstadoDePaso.EnCurso)
        {
            _estado.Text = ProcesoDeInstalacion.Pasos[e.Paso] + "…";
            Registrar("> " + ProcesoDeInstalacion.Pasos[e.Paso]);
        }
        else
        {
            // A clean completion clears the detail; warnings, skips and errors show the step's
            // message.
            _detalles[e.Paso].Text = e.Estado == EstadoDePaso.Completado ? "" : e.Mensaje;
            // Grey states (skipped, unknown) use the secondary text color for the detail rather
            // than the icon's grey.
            _detalles[e.Paso].ForeColor = color == Estilo.LateralTexto ? Estilo.TextoSecundario : color;
            // Example: step index 2 finishing sets the bar to 3; Math.Min keeps it within Maximum.
            _barra.Value = Math.Min(_barra.Maximum, e.Paso + 1);
            Registrar("  " + e.Estado + ": " + e.Mensaje);
        }
    }

    private void Registrar(string linea)
    {
        // Each entry is prefixed with the local time as HH:mm:ss and ends with a line break.
        _registro.AppendText($"[{DateTime.Now:HH:mm:ss}] {linea}{Environment.NewLine}");
    }

    private void GuardarRegistro()
    {
        using SaveFileDialog dialogo = new()
        {
            Title = "Guardar el registro de la instalación",
            FileName = $"instalacion-CybeTia-{DateTime.Now:yyyyMMdd-HHmm}.log",
            Filter = "Registro (*.log)|*.log|Texto (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        if (dialogo.ShowDialog(FindForm()) == DialogResult.OK)
        {
            // Writes the whole log as shown, replacing any existing file at that path.
            File.WriteAllText(dialogo.FileName, _registro.Text);
        }
    }
}
