namespace CybeTia.Services;

using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

/// <summary>
/// Comprueba las credenciales pidi&eacute;ndole el token al propio Milestone, con un grant password contra el
/// <c>/idp/connect/token</c> del VMS. Para esto solo importa si entra.
/// </summary>
public sealed class ValidadorEnMilestone : IValidadorDeUsuario
{
    private readonly IOptions<OpcionesMipHelper> _mip;
    private readonly ILogger<ValidadorEnMilestone> _log;

    public ValidadorEnMilestone(IOptions<OpcionesMipHelper> mip, ILogger<ValidadorEnMilestone> log)
    {
        _mip = mip;
        _log = log;
    }

    public async Task<bool?> ValidarAsync(string usuario, string clave, CancellationToken ct = default)
    {
        // The trailing slash makes the relative token path append to any base path instead of
        // replacing its last segment.
        var raiz = new Uri(_mip.Value.UriDelVms.TrimEnd('/') + "/");
        using var manejador = new HttpClientHandler();
        if (raiz.IsLoopback)
        {
            // El certificado del recording server se pide a su nombre de mquina, y este equipo lo tiene de propia
            // firma: en local no hay garanta
            manejador.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }

        // Past 15 seconds the request throws. The catch below turns that into null, not a
        // rejection.
        using var http = new HttpClient(manejador) { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            using var respuesta = await http.PostAsync(
                new Uri(raiz, "idp/connect/token"),
                new FormUrlEncodedContent(
                [
                    new("grant_type", "password"),
                    new("username", usuario),
                    new("password", clave),
                    new("client_id", "GrantValidatorClient"),
                ]),
                ct);

            if (respuesta.IsSuccessStatusCode)
            {
                return true;
            }

            // 400 y 401 son "el IDP respondi y no reconoce la clave"; no es estar sin Milestone
            if (respuesta.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                return false;
            }

            _log.LogWarning("El IDP de Milestone respondio {Codigo} al validar un usuario del panel", (int)respuesta.StatusCode);
            return null;
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, becomes null, which the caller reports as
            // no server rather than a failed login.
            _log.LogWarning("No se pudo validar un usuario del panel contra Milestone: {Motivo}", ex.Message);
            return null;
        }
    }
}
