/*
 * Defines three wizard pages built on Pagina that share one EstadoDelAsistente. The welcome page
 * builds fixed text once, in its constructor. The fingerprint page computes the machine
 * fingerprint the first time it is entered, then offers copy, save and mail actions for the
 * license request. The final page rebuilds its summary from Estado.Resultado on every entry. Each
 * page fills a single column from Estilo.Columna through Estilo.Agregar calls. The fingerprint is
 * stored in the shared state, so entering that page again reuses it instead of recomputing it.
 */
using Licenciamiento.Nucleo;
using CybeTia.Instalador.Nucleo;
using System.Diagnostics;

namespace CybeTia.Instalador.Ui.Paginas;

/// <summary>
/// Static introductory page: all content is created in the constructor and nothing changes when the
/// page is entered.
/// </summary>
internal sealed class PaginaBienvenida : Pagina
{
    public PaginaBienvenida(EstadoDelAsistente estado) : base(estado)
    {
        // The content below is appended to this column in the order of the Estilo.Agregar calls,
        // so that order is the on-screen order.
        var columna = Estilo.Columna();

        Estilo.Agregar(columna, Estilo.Parrafo(
            "Bienvenido a la instalación de la Integración Elmebex para eventos y alarmas", Estilo.Destacado, Estilo.Acento, 12));

        Estilo.Agregar(columna, Estilo.Parrafo(
            "Esta integración lee las analíticas de las cámaras Elmebex (detección de intrusión y cruce de línea) y las convierte en eventos de Milestone XProtect, identificando en qué zona o línea ocurrió cada una. Así podés definir alarmas distintas por zona, en lugar de una única alarma genérica por cámara."));

        Estilo.Agregar(columna, Estilo.Recuadro(
            Estilo.Parrafo("Qué es y qué no es", Estilo.Seccion, margenSuperior: 6),
            Estilo.Vineta("No es un plug-in MIP: no se instala dentro del Smart Client ni del Management Client."),
            Estilo.Vineta("Es un bridge: un servicio de Windows independiente que conecta la SUNAPI de las cámaras Elmebex con los eventos analíticos de XProtect."),
            Estilo.Vineta("No requiere licencias extras de Milestone ni de Elmebex. Solo necesita la licencia de esta integración, que se emite para este servidor durante la instalación.")));

        Estilo.Agregar(columna, Estilo.Parrafo("El asistente te va a guiar por estos pasos:", Estilo.Negrita, margenSuperior: 6));
        // The second argument of Estilo.Vineta is the marker drawn in front of the bullet; here
        // the numbers 1 to 4 label the wizard steps.
        Estilo.Agregar(columna, Estilo.Vineta("Revisar que el servidor cumpla los requisitos (Milestone XProtect es obligatorio).", "1"));
        Estilo.Agregar(columna, Estilo.Vineta("Obtener la huella de este servidor y solicitar la licencia.", "2"));
        Estilo.Agregar(columna, Estilo.Vineta("Adjuntar el archivo de licencia (.lic).", "3"));
        Estilo.Agregar(columna, Estilo.Vineta("Copiar los archivos, crear el servicio y verificar la conexión con XProtect.", "4"));

        Estilo.Agregar(columna, Estilo.Parrafo(
            "Recomendamos ejecutar la instalación directamente en el servidor de Milestone XProtect, con una cuenta de administrador.",
            Estilo.Chica, Estilo.TextoSecundario, 10));

        // Only the column is added to the page itself; every other control lives inside it.
        Controls.Add(columna);
    }

    public override string Paso => "Bienvenida";
    public override string Titulo => "Bienvenida";
    public override string Subtitulo => "Integración entre cámaras Elmebex y Milestone XProtect";
}

/// <summary>
/// Closing page whose content depends on the installation result, so the constructor only creates
/// an empty column and AlEntrar fills it.
/// </summary>
internal sealed class PaginaFinal : Pagina
{
    /// <summary>
    /// Kept as a field rather than rebuilt, so its checked state survives repeated AlEntrar calls
    /// and is what Finalizar reads; it starts checked.
    /// </summary>
    private readonly CheckBox _abrirPanel = new()
    {
        Text = "Abrir el panel web al finalizar",
        AutoSize = true,
        Checked = true,
        Margin = new Padding(0, 4, 0, 4)
    };

    private readonly TableLayoutPanel _columna;

    public PaginaFinal(EstadoDelAsistente estado) : base(estado)
    {
        _columna = Estilo.Columna();
        Controls.Add(_columna);
    }

    public override string Paso => "Finalizado";
    public override string Titulo => "Instalación finalizada";
    public override string Subtitulo => "El servicio está instalado y en ejecución";
    /// <summary>
    /// With back and cancel disabled and the next button labelled "Finalizar", the only way off
    /// this page is forward.
    /// </summary>
    public override bool PuedeVolver => false;
    public override bool PuedeCancelar => false;
    public override string TextoSiguiente => "Finalizar";

    public override void AlEntrar()
    {
        // The null-forgiving operator assumes Resultado was set before this page is entered; if it
        // is null, the first member access throws NullReferenceException.
        var resultado = Estado.Resultado!;
        var opciones = Estado.Opciones;

        // Clearing the controls, the row styles and the row count empties the column, so entering
        // again does not duplicate rows. Layout stays suspended until ResumeLayout at the end, so
        // the rebuild is laid out once.
        _columna.SuspendLayout();
        _columna.Controls.Clear();
        _columna.RowStyles.Clear();
        _columna.RowCount = 0;

        Estilo.Agregar(_columna, Estilo.Parrafo(
            "Las detecciones de las cámaras Elmebex llegan a XProtect como eventos analíticos identificados por zona, que se pueden asociar a alarmas."));

        // The warnings box appears only when there is at least one warning; each warning becomes a
        // bullet with a "!" marker in the warning colour, under a heading.
        if (resultado.Avisos.Count > 0)
        {
            var avisos = new List<Control>
            {
                Estilo.Parrafo("Para revisar", Estilo.Seccion, Estilo.Aviso, 6)
            };
            avisos.AddRange(resultado.Avisos.Select(a => Estilo.Vineta(a, "!", Estilo.Aviso)));
            Estilo.Agregar(_columna, Estilo.Recuadro(Estilo.Aviso, avisos.ToArray()));
        }

        // Each entry is a name/value row built by Fila; Enlace rows open their target on click.
        // The log folder is the installation path joined with "logs", so C:\X becomes C:\X\logs.
        var datos = new List<Control>
        {
            Estilo.Parrafo("Datos de la instalación", Estilo.Seccion, margenSuperior: 6),
            Enlace("Panel web", resultado.UrlDelPanel, resultado.UrlDelPanel),
            Enlace("Carpeta", opciones.RutaDeInstalacion, opciones.RutaDeInstalacion),
            Enlace("Registros", Path.Combine(opciones.RutaDeInstalacion, "logs"), Path.Combine(opciones.RutaDeInstalacion, "logs")),
            Dato("Servicio", $"CybeTia ({opciones.CuentaDelServicio})")
        };
        // With a basic user, the row shows the trimmed user name and whether plain http is
        // allowed; otherwise it states that the service account's Windows identity is used.
        datos.Add(Dato("Acceso a XProtect", opciones.UsaUsuarioBasico
            ? $"usuario básico '{opciones.UsuarioDelVms.Trim()}' ({(opciones.PermitirHttp ? "http permitido" : "https")})"
            : "identidad de Windows de la cuenta del servicio"));
        // The property pattern matches only a non-null count and binds it to n, so a null count
        // omits the row while zero is still shown as "0".
        if (resultado.CamarasDetectadas is { } n)
        {
            datos.Add(Dato("Cámaras Elmebex", n.ToString()));
        }
        Estilo.Agregar(_columna, Estilo.Recuadro(datos.ToArray()));

        Estilo.Agregar(_columna, Estilo.Parrafo("Siguiente paso", Estilo.Seccion, margenSuperior: 6));
        Estilo.Agregar(_columna, Estilo.Vineta("En Management Client, creá las definiciones de alarma sobre los tipos de evento \"Elmebex Intrusion_N\" y \"Elmebex Line Crossing_N\" (o \"Elmebex Zona_N\" si agrupás zonas en el panel), eligiendo la cámara como origen."));
        Estilo.Agregar(_columna, Estilo.Vineta("La guía de uso completa está en la wiki de la integración:"));
        var guia = new LinkLabel
        {
            Text = "https://elmebex-integration.example",
            AutoSize = true,
            Margin = new Padding(30, 0, 0, 10)
        };
        // The guide link text and its click target are the same fixed address; opening it is
        // delegated to Estilo.Abrir.
        guia.LinkClicked += (_, _) => Estilo.Abrir("https://elmebex-integration.example");
        Estilo.Agregar(_columna, guia);

        // The same checkbox instance is added again on each rebuild; Controls.Clear above only
        // detached it from the column, it did not dispose it.
        Estilo.Agregar(_columna, _abrirPanel);
        Estilo.Agregar(_columna, Estilo.Parrafo("Consultas, soporte y renovaciones de licencia: licencias@soporte.example", Estilo.Chica, Estilo.TextoSecundario, 10));

        _columna.ResumeLayout(true);
    }

    /// <summary>
    /// Opens the panel address only when the checkbox is ticked and Resultado is non-null with
    /// Exito true; in any other case it does nothing.
    /// </summary>
    public void Finalizar()
    {
        if (_abrirPanel.Checked && Estado.Resultado is { Exito: true } resultado)
        {
            Estilo.Abrir(resultado.UrlDelPanel);
        }
    }

    /// <summary>
    /// Shown text and click target are separate parameters, though every call here passes the same
    /// string. UseMnemonic false shows an '&amp;' in a path or address literally instead of
    /// treating it as an access-key marker.
    /// </summary>
    private static Control Enlace(string nombre, string texto, string destino)
    {
        var enlace = new LinkLabel
        {
            Text = texto,
            AutoSize = true,
            Margin = Padding.Empty,
            UseMnemonic = false
        };
        enlace.LinkClicked += (_, _) => Estilo.Abrir(destino);
        return Fila(nombre, enlace);
    }

    /// <summary>
    /// Value shown in bold; UseMnemonic false keeps any '&amp;' in values such as user names
    /// visible.
    /// </summary>
    private static Control Dato(string nombre, string valor)
    {
        return Fila(nombre, new Label
        {
            Text = valor,
            AutoSize = true,
            Font = Estilo.Negrita,
            Margin = Padding.Empty,
            UseMnemonic = false
        });
    }

    /// <summary>
    /// Two-column row with a fixed 130-pixel name column and a value column that takes the
    /// remaining width; the left and right anchors let it stretch with its parent.
    /// </summary>
    private static Control Fila(string nombre, Control valor)
    {
        var fila = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0, 0, 0, 5)
        };
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        fila.Controls.Add(new Label
        {
            Text = nombre,
            AutoSize = true,
            ForeColor = Estilo.TextoSecundario,
            Margin = Padding.Empty
        }, 0, 0);
        fila.Controls.Add(valor, 1, 0);
        return fila;
    }
}

/// <summary>
/// Muestra la huella de la máquina y la forma de obtener la licencia a partir de ella.
///
/// La huella se copia al portapapeles y se ofrece, además, guardar una
/// solicitud acompañada de un código QR: un celular llega al correo de licencias
/// con la huella ya cargada y sin tener que transcribirla.
///
/// Nada sale de la máquina: el correo lo entrega la aplicación predeterminada del
/// usuario y es él quien decide mandarlo.
/// </summary>
internal sealed class PaginaHuella : Pagina
{
    /// <summary>
    /// Read-only box that displays the formatted fingerprint on two lines.
    /// </summary>
    private readonly TextBox _huella;
    /// <summary>
    /// Hidden warning, shown only when the fingerprint could not use MachineGuid.
    /// </summary>
    private readonly Label _aviso;
    /// <summary>
    /// Feedback for the last button action; each new message replaces the previous one.
    /// </summary>
    private readonly Label _confirmacion;
    private readonly ControlQr _qr = new() { Size = new Size(248, 248), Margin = Padding.Empty };

    public PaginaHuella(EstadoDelAsistente estado) : base(estado)
    {
        var columna = Estilo.Columna();
        Estilo.Agregar(columna, Estilo.Parrafo(
            "La licencia se emite para un servidor en particular. Esta es la huella que lo identifica:",
            margenSuperior: 6));

        _huella = new TextBox
        {
            ReadOnly = true,
            Multiline = true,
            Height = 54,
            WordWrap = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Estilo.FondoSuave,
            Font = Estilo.Mono,
            TextAlign = HorizontalAlignment.Center,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0, 0, 0, 6)
        };
        Estilo.Agregar(columna, _huella);

        // Starts empty and sits in the button row, to the right of the buttons.
        _confirmacion = Estilo.Parrafo("", Estilo.Chica, Estilo.Ok, 0);
        Estilo.Agregar(columna,
            Estilo.FilaDeBotones(
                Estilo.Boton("Copiar", (_, _) => Copiar()),
                Estilo.Boton("Guardar en archivo…", (_, _) => Guardar()),
                Estilo.Boton("Enviar por correo", (_, _) => EnviarCorreo()),
                _confirmacion));
        _confirmacion.Anchor = AnchorStyles.Left;
        _confirmacion.Margin = new Padding(4, 7, 0, 0);

        // The return value of Agregar is kept as the warning label so AlEntrar can fill it and
        // make it visible later.
        _aviso = Estilo.Agregar(columna, Estilo.Parrafo("", Estilo.Chica, Estilo.Aviso, 10));
        _aviso.Visible = false;

        var pasos = Estilo.Recuadro(
            Estilo.Parrafo("Cómo solicitar la licencia", Estilo.Seccion, margenSuperior: 6),
            Estilo.Vineta("Recomendado: escaneá el código QR con la cámara del celular. Se abre el correo a licencias@soporte.example con la huella exacta ya cargada, sin tipear nada.", "1"),
            Estilo.Vineta("Completá la empresa y un contacto técnico, y envialo. Sin celular, usá los botones de arriba para copiar la huella o guardarla en un archivo.", "2"),
            Estilo.Vineta("Te respondemos con el archivo licencia.lic emitido para este servidor.", "3"),
            Estilo.Vineta("Adjuntalo en el paso siguiente. Podés cerrar el instalador mientras esperás: la huella no cambia.", "4"));
        // The right margin separates the steps box from the QR column.
        pasos.Margin = new Padding(0, 0, 12, 0);

        var qr = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Anchor = AnchorStyles.Top,
            Margin = Padding.Empty
        };
        qr.Controls.Add(_qr, 0, 0);
        qr.Controls.Add(new Label
        {
            Text = "Recomendado: escaneá con el celular para enviar el correo",
            AutoSize = true,
            MaximumSize = new Size(_qr.Width, 0),
            TextAlign = ContentAlignment.TopCenter,
            Anchor = AnchorStyles.None,
            ForeColor = Estilo.Acento,
            Font = Estilo.Negrita,
            Margin = new Padding(0, 4, 0, 0)
        }, 0, 1);

        // Steps and QR side by side: the percent column gives the steps all remaining width, while
        // the auto-size column fits the QR block.
        var solicitud = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0, 4, 0, 8)
        };
        solicitud.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        solicitud.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        solicitud.Controls.Add(pasos, 0, 0);
        solicitud.Controls.Add(qr, 1, 0);
        Estilo.Agregar(columna, solicitud);

        Controls.Add(columna);
    }

    public override string Paso => "Huella del servidor";
    public override string Titulo => "Huella de este servidor";
    public override string Subtitulo => "Necesaria para solicitar la licencia a licencias@soporte.example";

    /// <summary>
    /// Assumes AlEntrar has already stored the fingerprint; Copiar, Guardar and EnviarCorreo depend
    /// on that, since they are only reachable from this page.
    /// </summary>
    private string Huella => Estado.Huella!;

    public override void AlEntrar()
    {
        // The fingerprint is computed once. Later entries return early, leaving the text, the QR
        // code and the warning as they were.
        if (Estado.Huella is not null)
        {
            return;
        }

        // Calcular returns the fingerprint and the names of the sources used to build it. The
        // value is stored in the shared state before the controls are filled.
        var (huella, fuentes) = HuellaDeMaquina.Calcular();
        Estado.Huella = huella;

        // Dos bloques, en dos líneas.
        var bloques = HuellaDeMaquina.Formatear(huella).Split('-');
        // Splits the formatted fingerprint at '-' and breaks the line after the eighth group,
        // keeping a trailing dash on the first line; 16 groups give 8 per line, and 8 or fewer
        // leave the second line empty. The CRLF is what a multiline TextBox needs for a line
        // break.
        _huella.Text = $"{string.Join("-", bloques.Take(8))}-\r\n{string.Join("-", bloques.Skip(8))}";
        // The QR encodes text built from the raw fingerprint and the machine name, not the
        // two-line display text.
        _qr.Matriz = SolicitudDeLicencia.MatrizQr(
            SolicitudDeLicencia.TextoParaQr(huella, Environment.MachineName));

        // A missing MachineGuid source only shows the warning; the fingerprint is still stored and
        // used as is.
        if (!fuentes.Contains("MachineGuid"))
        {
            _aviso.Text =
                "No se pudo leer el identificador de Windows (MachineGuid) de este servidor. " +
                "La huella es menos estable: mencionalo al escribir a licencias@soporte.example.";
            _aviso.Visible = true;
        }
    }

    private void Copiar()
    {
        // Copies the formatted single-line form, the same groups as the display but without the
        // line break.
        Clipboard.SetText(HuellaDeMaquina.Formatear(Huella));
        Confirmar("Huella copiada al portapapeles.");
    }

    private void Guardar()
    {
        using var dialogo = new SaveFileDialog
        {
            Title = "Guardar la solicitud de licencia",
            FileName = $"solicitud-licencia-{Environment.MachineName}.txt",
            Filter = "Archivo de texto (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };
        // Cancelling the dialog returns without writing a file or showing a confirmation.
        if (dialogo.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }

        // Cuerpo builds the request text from the fingerprint, the machine name and the current
        // time; the line endings are normalized to CRLF whatever Cuerpo emits. WriteAllText
        // replaces any existing file with that name.
        File.WriteAllText(dialogo.FileName,
            SolicitudDeLicencia.Cuerpo(Huella, Environment.MachineName, DateTimeOffset.Now)
                .ReplaceLineEndings("\r\n"));
        Confirmar($"Guardado en {dialogo.FileName}.");
    }

    private void EnviarCorreo()
    {
        try
        {
            // The mail link is handed to the shell through UseShellExecute, which opens it with
            // the default handler. Process.Start can return null, hence the null-conditional
            // Dispose. Any exception is reported as having no mail program configured.
            Process.Start(new ProcessStartInfo(
                SolicitudDeLicencia.EnlaceDeCorreo(Huella, Environment.MachineName, DateTimeOffset.Now).AbsoluteUri)
            {
                UseShellExecute = true
            })?.Dispose();
        }
        catch (Exception)
        {
            MessageBox.Show(FindForm(),
                "No hay un programa de correo configurado. Copiá la huella o guardala en un archivo y enviala a licencias@soporte.example.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void Confirmar(string texto)
    {
        // Prefixes a check mark and overwrites whatever confirmation was shown before.
        _confirmacion.Text = $"✔ {texto}";
    }
}
