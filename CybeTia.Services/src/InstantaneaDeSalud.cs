namespace CybeTia.Services;

/// <summary>
/// Fotografa del estado del puente: que el proceso corra no basta, lo que importa es si las camaras conectan y
/// si llegan eventos.
/// </summary>
public sealed record InstantaneaDeSalud(
    NivelDeSalud Nivel,
    string Resumen,
    FaseDeArranque Fase,
    int? Progreso,
    int CamarasTotal,
    int CamarasEnLinea,
    IReadOnlyList<string> Problemas,
    DateTimeOffset Momento);
