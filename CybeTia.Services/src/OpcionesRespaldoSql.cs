namespace CybeTia.Services;

/// <summary>
/// Respaldo de la base de trabajo en SQL Server. Por defecto la conexion es con
/// autenticacion integrada contra la instancia local.
/// </summary>
public sealed class OpcionesRespaldoSql
{
    public bool Habilitado { get; set; } = true;

    /// <summary>Servidor y opciones de autenticacion de la cadena de conexion para el respaldo:
    /// <c>Server=...;TrustServerCertificate=True</c>. Por defecto, la instancia local con
    /// autenticacion integrada.</summary>
    public string ServidorYAuth { get; set; } = "Server=localhost;Trusted_Connection=True;TrustServerCertificate=True;";
}
