/*
 * Builds the requirements page, which checks the server in the background each time the page is
 * entered or the user asks. The check runs off the UI thread, and the page then redraws one row
 * per requirement plus a colored summary. `_verificando` and `_resultado` are shared between the
 * check and `PuedeAvanzar`: the wizard can only move on once a finished, non-empty result has no
 * blocking items. The advanced-options dialog edits the shared state's options and re-checks only
 * when the user confirms with OK.
 */
using CybeTia.Instalador.Nucleo;
using CybeTia.Instalador.Nucleo.Windows;

namespace CybeTia.Instalador.Ui.Paginas;

/// <summary>Verifica sola si la instalación puede seguir en este servidor.</summary>
internal sealed class PaginaRequisitos : Pagina
{
    private readonly Label _resumen;
    private readonly TableLayoutPanel _lista;
    private readonly Button _verificar;
    private readonly Button _opciones;
    /// <summary>
    /// True while a check is running. It stops a second check from starting and keeps
    /// `PuedeAvanzar` false.
    /// </summary>
    private bool _verificando;
    /// <summary>
    /// Starts empty, so `PuedeAvanzar` stays false until the first check completes.
    /// </summary>
    private IReadOnlyList<Requisito> _resultado = Array.Empty<Requisito>();

    public PaginaRequisitos(EstadoDelAsistente estado) : base(estado)
    {
        var cuerpo = Estilo.Columna();
        Estilo.Agregar(cuerpo, Estilo.Parrafo(
            "Para continuar, Milestone XProtect tiene que estar instalado y en ejecución: el Management Server " +
            "y el Event Server, en este servidor o en otros a los que llegue por red. Si están en otros equipos, " +
            "indicá sus direcciones en Opciones avanzadas.", fuente: Estilo.Negrita, separacion: 8));
        _resumen = Estilo.Agregar(cuerpo, Estilo.Parrafo("", separacion: 8));

        _lista = Estilo.Columna(autoSize: true);
        _lista.BackColor = Estilo.FondoSuave;
        _lista.Padding = new Padding(12, 10, 12, 4);
        _lista.Margin = new Padding(0, 0, 0, 8);
        Estilo.Agregar(cuerpo, _lista, SizeType.Percent, 100);

        _verificar = Estilo.Boton("Volver a verificar", async (_, _) => await Verificar());
        _opciones = Estilo.Boton("Opciones avanzadas…", async (_, _) =>
        {
            using var dialogo = new DialogoOpciones(Estado.Opciones, Estado.CarpetaDelPaquete);
            if (dialogo.ShowDialog(FindForm()) == DialogResult.OK)
                await Verificar();
        });
        Estilo.Agregar(cuerpo, Estilo.FilaDeBotones(_verificar, _opciones));

        Controls.Add(cuerpo);
    }

    public override string Paso => "Requisitos";

    public override string Titulo => "Requisitos de la instalación";

    public override string Subtitulo => "Revisión automática de este servidor";

    public override bool PuedeAvanzar =>
        !_verificando && _resultado.Count > 0 && VerificadorDeRequisitos.PuedeContinuar(_resultado);

    /// <summary>
    /// Every entry to the page triggers a fresh check. The page's own errors are caught inside
    /// `Verificar`.
    /// </summary>
    public override async void AlEntrar() => await Verificar();

    private async Task Verificar()
    {
        // Ignores re-entry, such as a button click or a page entry that arrives while a check is
        // still pending.
        if (_verificando) return;
        _verificando = true;
        _verificar.Enabled = _opciones.Enabled = false;
        _resumen.ForeColor = SystemColors.ControlText;
        _resumen.Text = "Verificando el servidor…";
        // Notifies while `_verificando` is true, so `PuedeAvanzar` reads false at this point.
        NotificarCambio();

        try
        {
            // Options and folder are read on the UI thread, and only these locals are passed into
            // the background task.
            var opciones = Estado.Opciones;
            var carpeta = Estado.CarpetaDelPaquete;
            _resultado = await Task.Run(() =>
                new VerificadorDeRequisitos(new SistemaWindows()).Verificar(opciones, carpeta));
        }
        catch (Exception e)
        {
            // Any failure of the check itself is shown as a single Error-state row instead of
            // propagating out of `async void`.
            _resultado = new[] { new Requisito("Verificación", EstadoDeRequisito.Error, e.Message) };
        }
        finally
        {
            _verificando = false;
            _verificar.Enabled = _opciones.Enabled = true;
        }

        // After the await, WinForms resumes on the UI thread, so rebuilding controls here is
        // allowed.
        Mostrar();
        NotificarCambio();
    }

    private void Mostrar()
    {
        // Suspending layout avoids a relayout for every row added below.
        _lista.SuspendLayout();
        // Rows and their styles are cleared too, so re-checks don't pile up rows from earlier
        // runs; the old rows are disposed with their handles.
        foreach (var anterior in _lista.Controls.Cast<Control>().ToList()) anterior.Dispose();
        _lista.Controls.Clear();
        _lista.RowStyles.Clear();
        _lista.RowCount = 0;
        foreach (var r in _resultado)
            Estilo.Agregar(_lista, Fila(r));
        _lista.ResumeLayout(true);

        // If two blocking rows exist and neither name contains "Milestone", the summary reads "Hay
        // 2 requisitos sin cumplir". A single blocking row uses the singular form.
        var bloqueantes = _resultado.Count(r => r.Bloquea);
        // A missing required product gets its own message, which takes priority over the count.
        var faltaMilestone = _resultado.Any(r => r.Bloquea && r.Nombre.Contains("Milestone"));
        if (bloqueantes == 0)
        {
            _resumen.ForeColor = Estilo.Ok;
            _resumen.Text = "El servidor cumple todos los requisitos. Podés continuar.";
        }
        else
        {
            _resumen.ForeColor = Estilo.Error;
            _resumen.Text = faltaMilestone
                ? "No se encuentra Milestone XProtect, o no responde. Es obligatorio para continuar."
                : $"Hay {(bloqueantes == 1 ? "1 requisito" : $"{bloqueantes} requisitos")} sin cumplir. " +
                  "Resolvelos y hacé clic en \"Volver a verificar\".";
        }
    }

    /// <summary>Un requisito como una fila: estado, nombre y detalle.</summary>
    private static Control Fila(Requisito r)
    {
        // Cumple maps to a check mark and Advertencia to "!". Any other state, including Error,
        // maps to a cross.
        var (simbolo, color) = r.Estado switch
        {
            EstadoDeRequisito.Cumple => ("✔", Estilo.Ok),
            EstadoDeRequisito.Advertencia => ("!", Estilo.Aviso),
            _ => ("✖", Estilo.Error),
        };

        var fila = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 2, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0, 0, 0, 8),
        };
        // A fixed 30-pixel column holds the mark, and the text column takes the remaining width.
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
        fila.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var marca = new Label
        {
            Text = simbolo, ForeColor = color, Font = Estilo.Simbolo, AutoSize = true,
            Margin = Padding.Empty,
        };
        fila.Controls.Add(marca, 0, 0);
        // The mark spans both the name row and the detail row.
        fila.SetRowSpan(marca, 2);

        fila.Controls.Add(Estilo.Parrafo(r.Nombre, fuente: Estilo.Negrita, separacion: 0), 1, 0);
        // The detail is shown in the error color only when the requirement blocks progress.
        fila.Controls.Add(Estilo.Parrafo(r.Detalle,
            color: r.Bloquea ? Estilo.Error : Estilo.TextoSecundario, separacion: 0), 1, 1);
        return fila;
    }
}
