namespace CybeTia.Compartido;

/// <summary>Decide si un hardware de XProtect es de los del parque por su modelo o su nombre.</summary>
public static class FiltroDeHardware
{
    /// <summary>
    /// Coincide cuando alguno de los patrones aparece (sin distinguir mayusculas) en el modelo o en el
    /// nombre; sin patrones, todo coincide.
    /// </summary>
    public static bool Coincide(string? modelo, string? nombre, IEnumerable<string>? patrones)
    {
        var lista = (patrones ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();
        if (lista.Count == 0) return true;
        return lista.Any(p => (modelo?.Contains(p, StringComparison.OrdinalIgnoreCase) ?? false)
                           || (nombre?.Contains(p, StringComparison.OrdinalIgnoreCase) ?? false));
    }
}
