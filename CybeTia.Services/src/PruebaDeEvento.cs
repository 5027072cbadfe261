namespace CybeTia.Services;

/// <summary>POST /api/probar: manda un evento del tipo dado.</summary>
public sealed record PruebaDeEvento(string Tipo, string CamaraId);
