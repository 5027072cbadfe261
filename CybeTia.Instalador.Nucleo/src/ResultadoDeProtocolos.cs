namespace CybeTia.Instalador.Nucleo;

/// <summary>Lo que <see cref="EvaluadorDeProtocolos"/> averiguó de los servidores de XProtect.</summary>
/// <param name="UriHttpsDelVms">La dirección https del VMS cuando la ofrece y las opciones dicen http; si no, null.</param>
/// <param name="EventServerOfreceTls">El Event Server acepta TLS y las opciones todavía no lo usan.</param>
/// <param name="SoloHttp">Los servidores de otros equipos que solo se alcanzan sin cifrar, para mostrar al operador.</param>
public sealed record ResultadoDeProtocolos(string? UriHttpsDelVms, bool EventServerOfreceTls, IReadOnlyList<string> SoloHttp);
