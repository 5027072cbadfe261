/*
 * A modal dialog for editing the optional settings of an install, held in a shared
 * OpcionesDeInstalacion: install folder, ports, VMS and Event Server addresses, service account,
 * XProtect access mode and network exposure. The constructor builds a two-column table of labelled
 * rows, hooks the radio handlers, then calls Cargar to copy the options into the controls. "Probar
 * conexión" runs an asynchronous test against the VMS using a temporary options object, so the
 * caller's object stays unchanged. Aceptar checks the fields in a fixed order and writes back into
 * the shared object only when every check passes; Cancelar writes nothing.
 */
using System.Windows.Forms;
using CybeTia.Instalador.Nucleo;

namespace CybeTia.Instalador.Ui;

/// Parámetros opcionales que no necesitan pasar por pantalla durante una
/// instalación normal.
internal sealed class DialogoOpciones : Form
{
    /// <summary>
    /// Cargar compares CuentaDelServicio with these exact strings. Any other value, including one
    /// that differs only in case, is shown as a custom account. Aceptar writes these strings back
    /// unchanged.
    /// </summary>
    private const string CuentaNetworkService = "NT AUTHORITY\\NetworkService";
    private const string CuentaLocalSystem = "LocalSystem";

    /// <summary>
    /// This is the caller's instance, changed in place only by Aceptar, so the caller sees the new
    /// values once the dialog closes with OK.
    /// </summary>
    private readonly OpcionesDeInstalacion _opciones;
    private readonly TextBox _ruta = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right };
    /// <summary>
    /// Both spinners come from Puerto(), limited to 1–65535, so the int casts in Aceptar always
    /// fit.
    /// </summary>
    private readonly NumericUpDown _puertoPanel = Puerto();
    private readonly NumericUpDown _puertoEventos = Puerto();
    private readonly TextBox _uriVms = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly TextBox _hostEventos = new()
    {
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
        PlaceholderText = "localhost, o el nombre o la IP del Event Server",
    };
    private readonly RadioButton _networkService = new() { Text = "Network Service (recomendada)", AutoSize = true };
    private readonly RadioButton _localSystem = new() { Text = "Local System", AutoSize = true };
    private readonly RadioButton _usuario = new() { Text = "Otra cuenta:", AutoSize = true };
    private readonly TextBox _cuenta = new() { PlaceholderText = @"DOMINIO\usuario", Width = 220 };
    private readonly TextBox _password = new() { PlaceholderText = "Contraseña", UseSystemPasswordChar = true, Width = 220 };
    private readonly CheckBox _firewall = new() { Text = "Permitir abrir el panel desde otros equipos de la red (pide usuario y contraseña de Milestone; abre el puerto en el firewall)", AutoSize = true };
    private readonly RadioButton _accesoWindows = new() { Text = "Identidad de Windows del servicio (recomendado)", AutoSize = true };
    private readonly RadioButton _accesoBasico = new() { Text = "Un usuario básico de Milestone:", AutoSize = true };
    private readonly TextBox _usuarioVms = new() { PlaceholderText = "Usuario básico", Width = 220 };
    private readonly TextBox _passwordVms = new() { PlaceholderText = "Contraseña", UseSystemPasswordChar = true, Width = 220 };
    private readonly CheckBox _permitirHttp = new() { Text = "Permitir conexión sin cifrar (http)", AutoSize = true };
    private readonly Label _resultadoPrueba = new()
    {
        AutoSize = true,
        MaximumSize = new Size(360, 0),
        Margin = new Padding(0, 4, 0, 0),
    };
    private readonly string _carpetaDelPaquete;
    /// <summary>
    /// This is assigned in the constructor because its click lambda calls an instance method, which
    /// a field initializer cannot do. ActualizarAcceso reads it, so Cargar must run after the
    /// assignment.
    /// </summary>
    private readonly Button _probar;
    /// <summary>
    /// Holds the source for the test in progress, or null before the first test. A new test cancels
    /// the previous one, and closing the form cancels the current one.
    /// </summary>
    private CancellationTokenSource? _cancelarPrueba;

    public DialogoOpciones(OpcionesDeInstalacion opciones, string carpetaDelPaquete)
    {
        _opciones = opciones;
        _carpetaDelPaquete = carpetaDelPaquete;

        // Layout is suspended while the many rows are added and resumed once at the end.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Opciones avanzadas";
        Font = Estilo.Normal;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // Se asegura de que el cuadro completo entre en la pantalla disponible,
        // también sobre un escritorio chico.
        ClientSize = new Size(620, Math.Min(840, Screen.PrimaryScreen!.WorkingArea.Height - 60));
        BackColor = Color.White;

        // The client height can shrink; for example, a 768-pixel working area gives 708 instead of
        // 840. AutoScroll then lets the rows scroll instead of being cut off.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(20, 16, 20, 8),
            AutoScroll = true,
        };
        // Labels use a fixed 190-pixel column, and the field column takes the rest of the width.
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var examinar = Estilo.Boton("Examinar…", (_, _) => ElegirCarpeta());
        Fila(panel, "Carpeta de instalación", ConBoton(_ruta, examinar));
        Fila(panel, "Puerto del panel web", _puertoPanel);
        Fila(panel, "Dirección del VMS", _uriVms);
        Fila(panel, "Dirección del Event Server", _hostEventos);
        Fila(panel, "Puerto de eventos analíticos", _puertoEventos);

        // A note row is added by hand with only column 1 filled, so it sits under the field and
        // leaves the label column empty. RowCount - 1 is the index of the row just added.
        panel.RowCount++;
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(Estilo.Parrafo("Si el Management Server o el Event Server están en otro servidor, indicá su dirección; \"localhost\" es este equipo.", Estilo.Chica, Estilo.TextoSecundario, 10), 1, panel.RowCount - 1);

        var cuentaLayout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 2, 0, 0),
        };
        // Radio buttons that share this panel are mutually exclusive, separate from the two access
        // radios in accesoLayout.
        cuentaLayout.Controls.AddRange([_networkService, _localSystem, _usuario, Sangria(_cuenta), Sangria(_password)]);
        Fila(panel, "Cuenta del servicio", cuentaLayout);
        panel.RowCount++;
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var notaCuenta = Estilo.Parrafo("La cuenta debe estar en el rol Administrators de XProtect (Management Client > Seguridad > Roles). Con el VMS en otro servidor, usá una cuenta de dominio: Network Service accede como la cuenta del equipo. Una cuenta de usuario necesita además el derecho \"Iniciar sesión como servicio\".", Estilo.Chica, Estilo.TextoSecundario, 10);
        panel.Controls.Add(notaCuenta, 1, panel.RowCount - 1);

        // The button is enabled only while basic Milestone access is selected (see
        // ActualizarAcceso).
        _probar = Estilo.Boton("Probar conexión", async (_, _) => await ProbarAsync());
        _probar.Margin = new Padding(22, 6, 0, 0);
        var accesoLayout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 2, 0, 0),
        };
        accesoLayout.Controls.AddRange([
            _accesoWindows,
            _accesoBasico,
            Sangria(_usuarioVms),
            Sangria(_passwordVms),
            Sangria(_permitirHttp),
            _probar,
            Sangria(_resultadoPrueba),
        ]);
        Fila(panel, "Acceso a XProtect", accesoLayout);
        panel.RowCount++;
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(Estilo.Parrafo("Cómo lee el servicio las cámaras de Milestone. El usuario básico debe estar en el rol Administrators; su contraseña queda en appsettings.json, legible solo para administradores y el servicio. Marcá «sin cifrar (http)» si el Management Server no tiene https o es anterior a XProtect 2021 R1.", Estilo.Chica, Estilo.TextoSecundario, 10), 1, panel.RowCount - 1);

        panel.RowCount++;
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(_firewall, 1, panel.RowCount - 1);

        // El espaciador absorbe el alto sobrante y empuja los botones a la base.
        panel.RowCount++;
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var aceptar = Estilo.Boton("Aceptar", (_, _) => Aceptar());
        // Setting DialogResult on a modal form closes it; nothing is written to the options.
        var cancelar = Estilo.Boton("Cancelar", (_, _) => DialogResult = DialogResult.Cancel);
        // Enter triggers Aceptar, with its validation, and Escape triggers Cancelar.
        AcceptButton = aceptar;
        CancelButton = cancelar;

        var botones = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(0, 10, 12, 0),
        };
        // With right-to-left flow, the first control added is rightmost, so Cancelar ends up at
        // the right edge and Aceptar to its left.
        botones.Controls.Add(cancelar);
        botones.Controls.Add(aceptar);

        // Docking runs in reverse order of addition, so the bottom-docked buttons take their strip
        // first and the fill panel gets the rest.
        Controls.Add(panel);
        Controls.Add(botones);
        ResumeLayout(true);
        // The handlers are attached before Cargar so its radio changes refresh the dependent
        // fields. Only _accesoBasico needs a handler, because unchecking it when _accesoWindows is
        // chosen also raises CheckedChanged.
        _networkService.CheckedChanged += (_, _) => ActualizarCuenta();
        _localSystem.CheckedChanged += (_, _) => ActualizarCuenta();
        _usuario.CheckedChanged += (_, _) => ActualizarCuenta();
        _accesoBasico.CheckedChanged += (_, _) => ActualizarAcceso();
        // Cancelling lets a pending ProbarAsync see the request and return without touching
        // disposed controls.
        FormClosing += (_, _) => _cancelarPrueba?.Cancel();
        Cargar();
    }

    private void Cargar()
    {
        _ruta.Text = _opciones.RutaDeInstalacion;
        // NumericUpDown.Value throws if the stored port is outside 1–65535.
        _puertoPanel.Value = _opciones.PuertoDelPanel;
        _hostEventos.Text = _opciones.HostDelEventServer;
        _puertoEventos.Value = _opciones.PuertoDelEventServer;
        _uriVms.Text = _opciones.UriDelVms;
        _firewall.Checked = _opciones.PanelAccesibleDesdeLaRed;
        // Both radios start unchecked, so each is set explicitly to select exactly one.
        _accesoBasico.Checked = _opciones.UsaUsuarioBasico;
        _accesoWindows.Checked = !_opciones.UsaUsuarioBasico;
        _usuarioVms.Text = _opciones.UsuarioDelVms ?? "";
        _passwordVms.Text = _opciones.PasswordDelVms ?? "";
        _permitirHttp.Checked = _opciones.PermitirHttp;
        ActualizarAcceso();
        // A null account also falls to default; assigning null to TextBox.Text leaves the box
        // empty.
        switch (_opciones.CuentaDelServicio)
        {
            case CuentaNetworkService:
                _networkService.Checked = true;
                break;
            case CuentaLocalSystem:
                _localSystem.Checked = true;
                break;
            default:
                _usuario.Checked = true;
                _cuenta.Text = _opciones.CuentaDelServicio;
                _password.Text = _opciones.PasswordDelServicio ?? "";
                break;
        }
        ActualizarCuenta();
    }

    /// <summary>
    /// The boxes keep their text when disabled, but Aceptar ignores them unless "Otra cuenta" is
    /// selected.
    /// </summary>
    private void ActualizarCuenta() => _cuenta.Enabled = _password.Enabled = _usuario.Checked;

    private void ActualizarAcceso()
    {
        if (_accesoBasico.Checked &&
            !_permitirHttp.Checked &&
            _uriVms.Text.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            _permitirHttp.Checked = true;
        }

        // The test button, credentials and http option are usable only with basic access.
        _probar.Enabled = _passwordVms.Enabled = _usuarioVms.Enabled = _permitirHttp.Enabled = _accesoBasico.Checked;
        // An old test result no longer applies once the access mode changes.
        _resultadoPrueba.Text = "";
    }

    private async Task ProbarAsync()
    {
        // This is the same URL rule Aceptar applies; "localhost" without a scheme fails.
        if (!Uri.TryCreate(_uriVms.Text.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            Resultado("La dirección del VMS debe ser una URL, por ejemplo http://localhost.", Estilo.Error);
            return;
        }
        // The user must contain non-whitespace text, while the password only has to be non-empty;
        // a password of spaces passes.
        if (string.IsNullOrWhiteSpace(_usuarioVms.Text) || _passwordVms.Text.Length == 0)
        {
            Resultado("Indicá el usuario y la contraseña para probar.", Estilo.Error);
            return;
        }

        // The throwaway object carries just the four fields the test uses, keeping the shared
        // options untouched until Aceptar.
        var opciones = new OpcionesDeInstalacion
        {
            UriDelVms = _uriVms.Text.Trim(),
            UsuarioDelVms = _usuarioVms.Text,
            PasswordDelVms = _passwordVms.Text,
            PermitirHttp = _permitirHttp.Checked,
        };
        _probar.Enabled = false;
        Resultado("Probando… puede tardar hasta 90 segundos.", Estilo.TextoSecundario);
        _cancelarPrueba?.Cancel();
        // The local copy keeps this test's own source, so the check after the await stays correct
        // even if a later test replaces the field.
        var cancelar = _cancelarPrueba = new CancellationTokenSource();
        try
        {
            var resultado = await ProbadorDeXProtect.ProbarAsync(
                ProbadorDeXProtect.RutaDelSidecar(_carpetaDelPaquete),
                opciones,
                TimeSpan.FromSeconds(100),
                cancelar.Token);
            // A result from a cancelled or replaced test, or one arriving after the form is gone,
            // is dropped.
            if (cancelar.IsCancellationRequested || IsDisposed) return;

            // Connected with Hardware > 0 shows Ok, connected with 0 shows Aviso, and failure
            // shows Error.
            var color = resultado.Conecto
                ? resultado.Hardware > 0 ? Estilo.Ok : Estilo.Aviso
                : Estilo.Error;
            Resultado((resultado.Conecto ? "✔ " : "✖ ") + resultado.Mensaje, color);
        }
        finally
        {
            // The button is re-enabled from the current radio state, so switching to Windows
            // identity during a test leaves it disabled.
            if (!IsDisposed) _probar.Enabled = _accesoBasico.Checked;
        }
    }

    private void Resultado(string texto, Color color)
    {
        _resultadoPrueba.ForeColor = color;
        _resultadoPrueba.Text = texto;
    }

    private void Aceptar()
    {
        // Only the first failing check, in this order, is reported; nothing is saved while any
        // check fails.
        string? mensaje = null;
        // "C:\CybeTia" passes, while relative forms such as "CybeTia" or "C:CybeTia" fail.
        if (string.IsNullOrWhiteSpace(_ruta.Text) || !Path.IsPathFullyQualified(_ruta.Text.Trim()))
            mensaje = "Indicá una carpeta de instalación completa, por ejemplo C:\\Program Files\\CybeTia.";
        else if (string.IsNullOrWhiteSpace(_hostEventos.Text) ||
                 Uri.CheckHostName(_hostEventos.Text.Trim()) == UriHostNameType.Unknown)
            mensaje = "La dirección del Event Server tiene que ser un nombre o una IP, sin http:// ni puerto. Para este equipo, escribí localhost.";
        else if (EsEsteEquipo(_hostEventos.Text) && _puertoPanel.Value == _puertoEventos.Value)
            mensaje = "El puerto del panel y el de eventos analíticos no pueden ser el mismo en este equipo.";
        else if (!Uri.TryCreate(_uriVms.Text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            mensaje = "La dirección del VMS debe ser una URL, por ejemplo http://localhost.";
        else if (_usuario.Checked && (string.IsNullOrWhiteSpace(_cuenta.Text) || _password.Text.Length == 0))
            mensaje = "Para usar otra cuenta indicá el usuario y la contraseña.";
        else if (_accesoBasico.Checked && (string.IsNullOrWhiteSpace(_usuarioVms.Text) || _passwordVms.Text.Length == 0))
            mensaje = "Para usar un usuario básico de Milestone indicá el usuario y la contraseña.";
        else if (_firewall.Checked && !_accesoBasico.Checked)
            mensaje = "Para abrir el panel a la red hay que elegir el acceso con usuario básico de Milestone: con ese usuario se inicia sesión en el panel.";

        if (mensaje is not null)
        {
            MessageBox.Show(this, mensaje, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Text values are trimmed, but passwords are stored exactly as typed.
        _opciones.RutaDeInstalacion = _ruta.Text.Trim();
        _opciones.PuertoDelPanel = (int)_puertoPanel.Value;
        _opciones.HostDelEventServer = _hostEventos.Text.Trim();
        _opciones.PuertoDelEventServer = (int)_puertoEventos.Value;
        _opciones.UriDelVms = _uriVms.Text.Trim();
        _opciones.PanelAccesibleDesdeLaRed = _firewall.Checked;
        // Both network flags come from the same checkbox.
        _opciones.AbrirFirewall = _firewall.Checked;
        // With Windows identity, the VMS credentials become null and PermitirHttp becomes false,
        // whatever the hidden fields hold.
        _opciones.UsuarioDelVms = _accesoBasico.Checked ? _usuarioVms.Text.Trim() : null;
        _opciones.PasswordDelVms = _accesoBasico.Checked ? _passwordVms.Text : null;
        _opciones.PermitirHttp = _accesoBasico.Checked && _permitirHttp.Checked;
        if (_networkService.Checked)
            Asignar(CuentaNetworkService, null);
        else if (_localSystem.Checked)
            Asignar(CuentaLocalSystem, null);
        else
            Asignar(_cuenta.Text.Trim(), _password.Text);
        DialogResult = DialogResult.OK;
    }

    /// Indica si el host es este equipo: aquí el panel y los eventos analíticos no
    /// pueden usar el mismo puerto, aunque en otro servidor sí podrían coincidir.
    private static bool EsEsteEquipo(string host)
    {
        // Only these literal forms count as local; the machine's own name or LAN IP does not. The
        // empty case never reaches here from Aceptar, which rejects a blank host earlier.
        var anfitrion = host.Trim();
        return anfitrion is "" or "127.0.0.1" or "::1" ||
               anfitrion.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The two built-in accounts are stored with a null password.
    /// </summary>
    private void Asignar(string cuenta, string? password)
    {
        _opciones.CuentaDelServicio = cuenta;
        _opciones.PasswordDelServicio = password;
    }

    private void ElegirCarpeta()
    {
        // The browser opens at the current text; if the user cancels, the box keeps its value.
        using var dialogo = new FolderBrowserDialog
        {
            Description = "Carpeta donde se instala la integración",
            UseDescriptionForTitle = true,
            SelectedPath = _ruta.Text,
        };
        if (dialogo.ShowDialog(this) == DialogResult.OK) _ruta.Text = dialogo.SelectedPath;
    }

    private static void Fila(TableLayoutPanel t, string etiqueta, Control control)
    {
        // Each call appends one auto-sized row, with the label in column 0 and the control in
        // column 1.
        t.RowCount++;
        t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        t.Controls.Add(new Label
        {
            Text = etiqueta,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 5, 8, 4),
        }, 0, t.RowCount - 1);
        // This replaces any margin set earlier, such as ConBoton's Padding.Empty.
        control.Margin = new Padding(0, 2, 0, 4);
        t.Controls.Add(control, 1, t.RowCount - 1);
    }

    /// Caja + botón en la celda de una fila: el botón queda a la derecha de la caja.
    private static Control ConBoton(TextBox caja, Button boton)
    {
        var fila = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = Padding.Empty,
        };
        // The percent column stretches the text box, and the auto-size column fits the button.
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        caja.Margin = new Padding(0, 3, 8, 0);
        boton.Margin = Padding.Empty;
        fila.Controls.Add(caja, 0, 0);
        fila.Controls.Add(boton, 1, 0);
        return fila;
    }

    /// Sangría para mostrar que el control pertenece al radio de arriba.
    private static Control Sangria(Control c)
    {
        // The 22-pixel left indent matches the test button's left margin.
        c.Margin = new Padding(22, 2, 0, 4);
        return c;
    }

    /// <summary>
    /// Each call creates a new control, so the two port fields never share one.
    /// </summary>
    private static NumericUpDown Puerto() => new() { Minimum = 1, Maximum = 65535, Width = 100 };
}
