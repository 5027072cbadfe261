namespace CybeTia.Services;

/// <summary>Valida usuario y clave del panel: true valen, false no, null sin servidor para preguntar.</summary>
public interface IValidadorDeUsuario
{
    Task<bool?> ValidarAsync(string usuario, string clave, CancellationToken ct = default);
}
