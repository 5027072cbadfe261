namespace CybeTia.Services;

/// <summary>POST /api/login.</summary>
public sealed record CredencialesDelPanel(string? Usuario, string? Clave);
