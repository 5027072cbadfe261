/*
 * Shows the terms of use, read from a resource embedded in the assembly, in a read-only box that
 * fills the page. Advancing stays blocked until the checkbox is ticked, and each tick raises the
 * page's change notification so the window rechecks PuedeAvanzar.
 */
namespace CybeTia.Instalador.Ui.Paginas;

/// <summary>
/// Aviso legal y aceptación de las condiciones de uso: sin aceptarlas no se puede avanzar.
/// </summary>
internal sealed class PaginaAvisoLegal : Pagina
{
    private readonly CheckBox _acepto;

    public PaginaAvisoLegal(EstadoDelAsistente estado) : base(estado)
    {
        var columna = Estilo.Columna();

        Estilo.Agregar(columna, Estilo.Parrafo(
            "Leé atentamente las condiciones de uso. Para continuar con la instalación tenés que aceptarlas."));

        var texto = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White,
            Dock = DockStyle.Fill,
            Font = Estilo.Normal,
            Text = Leer(),
            Margin = new Padding(0, 0, 0, 10),
            TabStop = false
        };
        // An empty selection at the start keeps the loaded text from showing as selected.
        texto.Select(0, 0);
        // A 100 percent row takes all the height left over by the auto-sized paragraph and
        // checkbox rows.
        Estilo.Agregar(columna, texto, SizeType.Percent, 100);

        _acepto = new CheckBox
        {
            Text = "Leí y acepto las condiciones de uso",
            AutoSize = true,
            Font = Estilo.Negrita,
            Margin = new Padding(0, 0, 0, 4)
        };
        // Without this notification the window would not enable or disable its next button when
        // the box is ticked.
        _acepto.CheckedChanged += (_, _) => NotificarCambio();
        Estilo.Agregar(columna, _acepto);

        Controls.Add(columna);
    }

    private static string Leer()
    {
        // If the resource is missing, the constructor throws while filling the box, and the page
        // is never built.
        using var flujo = typeof(PaginaAvisoLegal).Assembly.GetManifestResourceStream("AvisoLegal.txt")
            ?? throw new InvalidOperationException("Falta el recurso AvisoLegal.txt.");
        using var lector = new StreamReader(flujo);
        // A multiline TextBox breaks lines only on "\r\n", so bare "\n" endings are converted.
        return lector.ReadToEnd().ReplaceLineEndings("\r\n");
    }

    public override string Paso => "Aviso legal";
    public override string Titulo => "Aviso legal y condiciones de uso";
    public override string Subtitulo => "Condiciones bajo las que se licencia esta integración";
    public override bool PuedeAvanzar => _acepto.Checked;
}
