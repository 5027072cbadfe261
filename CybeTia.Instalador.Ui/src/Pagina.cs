namespace CybeTia.Instalador.Ui;

/// <summary>Una página del asistente: título, contenido y estado de los botones de navegación.</summary>
internal abstract class Pagina : UserControl
{
    protected Pagina(EstadoDelAsistente estado)
    {
        // Every page receives the same wizard state object and keeps it for its whole lifetime.
        Estado = estado;
        Dock = DockStyle.Fill;
        Font = Estilo.Normal;
        BackColor = Color.White;
        Padding = new Padding(28, 18, 28, 8);
    }

    protected EstadoDelAsistente Estado { get; }

    /// <summary>Nombre corto para el lateral de pasos.</summary>
    public abstract string Paso { get; }
    public abstract string Titulo { get; }
    public abstract string Subtitulo { get; }

    /// <summary>Si se puede avanzar desde esta página (ej. aceptando el aviso legal).</summary>
    public virtual bool PuedeAvanzar => true;
    /// <summary>
    /// Back is also hidden on the first page, whatever this value returns.
    /// </summary>
    public virtual bool PuedeVolver => true;
    public virtual bool PuedeCancelar => true;
    public virtual string TextoSiguiente => "Siguiente >";
    /// <summary>
    /// The window compares this text with "Cancelar" to decide whether to ask for confirmation
    /// before closing, so overriding it changes that behaviour.
    /// </summary>
    public virtual string TextoCancelar => "Cancelar";

    public event EventHandler? EstadoCambiado;

    /// <summary>
    /// Pages must call this whenever something that affects the navigation properties changes;
    /// otherwise the buttons keep their previous state.
    /// </summary>
    protected void NotificarCambio() => EstadoCambiado?.Invoke(this, EventArgs.Empty);

    /// <summary>Se llama al entrar en la página, por si necesita recalcular algo.</summary>
    public virtual void AlEntrar() { }
}
