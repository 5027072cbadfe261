namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Antes de instalar averigua si el Management Server atiende por https y si el Event Server acepta TLS.
/// Lo que se ofrece cifrado se usa cifrado; lo que en otro equipo solo se alcanza sin cifrar se le
/// pregunta al operador. Lo que está en este mismo equipo no sale a la red y no se pregunta.
/// </summary>
public static class EvaluadorDeProtocolos
{
    private const int PuertoHttps = 443;

    public static async Task<ResultadoDeProtocolos> EvaluarAsync(
        OpcionesDeInstalacion opciones, SondeoDeProtocolos sondeo, IEnumerable<string> direccionesPropias)
    {
        var propias = direccionesPropias.ToList();
        var soloHttp = new List<string>();
        var vms = new Uri(opciones.UriDelVms);
        var host = opciones.HostDelEventServer;
        var puerto = opciones.PuertoDelEventServer;

        // Las cuatro preguntas van a la vez: cada una puede tardar hasta el límite del sondeo.
        var vmsEsHttp = vms.Scheme == Uri.UriSchemeHttp;
        var vmsTls = vmsEsHttp ? sondeo.AdmiteTlsAsync(vms.Host, PuertoHttps) : Task.FromResult(false);
        var vmsResponde = vmsEsHttp ? sondeo.RespondeAsync(vms.Host, vms.Port) : Task.FromResult(false);
        var esTls = opciones.EventServerConTls ? Task.FromResult(false) : sondeo.AdmiteTlsAsync(host, puerto);
        var esResponde = opciones.EventServerConTls ? Task.FromResult(false) : sondeo.RespondeAsync(host, puerto);
        await Task.WhenAll(vmsTls, vmsResponde, esTls, esResponde);

        string? uriHttps = null;
        if (vmsTls.Result)
            uriHttps = $"https://{vms.Host}{(vms.PathAndQuery == "/" ? "" : vms.PathAndQuery)}";
        else if (vmsResponde.Result && !DireccionesDelEquipo.EsEsteEquipo(vms.Host, propias))
            soloHttp.Add($"Management Server: {vms.GetLeftPart(UriPartial.Authority)}");

        if (!esTls.Result && esResponde.Result && !DireccionesDelEquipo.EsEsteEquipo(host, propias))
            soloHttp.Add($"Event Server: {host}:{puerto}");

        return new ResultadoDeProtocolos(uriHttps, esTls.Result, soloHttp);
    }

    /// <summary>La pregunta para el operador cuando algún servidor solo se alcanza sin cifrar.</summary>
    public static string MensajeDeConfirmacion(ResultadoDeProtocolos resultado) =>
        "Estos servidores de XProtect solo aceptan conexiones sin cifrar:" + Environment.NewLine + Environment.NewLine +
        string.Concat(resultado.SoloHttp.Select(s => $"  • {s}{Environment.NewLine}")) + Environment.NewLine +
        "Las credenciales y los eventos van a viajar por la red sin cifrar. Lo recomendable es habilitar HTTPS " +
        "(y TLS en el Event Server) en Milestone y volver a ejecutar el instalador." + Environment.NewLine + Environment.NewLine +
        "¿Querés continuar con la conexión sin cifrar?";

    /// <summary>Pasa las opciones a https y a TLS donde el servidor los ofrece.</summary>
    public static void Aplicar(ResultadoDeProtocolos resultado, OpcionesDeInstalacion opciones)
    {
        if (resultado.UriHttpsDelVms is { } https) opciones.UriDelVms = https;
        if (resultado.EventServerOfreceTls) opciones.EventServerConTls = true;
    }
}
