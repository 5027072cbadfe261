namespace CybeTia.Services;

/// <summary>El mantenimiento periodico (seccion Mantenimiento).</summary>
public sealed class OpcionesMantenimiento
{
    /// <summary>Cada cuanto corre una vuelta.</summary>
    public int MinutosEntreVueltas { get; set; } = 60;

    /// <summary>Cuanto se conserva el estado de una camara quitada del inventario.</summary>
    public int HorasDeRetencionDeCamaras { get; set; } = 24;

    /// <summary>Cuanto tiene que faltar una camara para olvidar sus slots.</summary>
    public int DiasParaOlvidarAusentes { get; set; } = 30;
}
