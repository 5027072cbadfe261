using System;
using System.Security.Cryptography;

namespace Licenciamiento.Nucleo;

/// <summary>
/// Contenedor canónico de una licencia: <c>WEB-SAFE-BASE64URL(json).WEB-SAFE-BASE64URL(firma)</c>.
/// El JSON y la firma SIEMPRE viajan por separado y la firma SIEMPRE se verifica sobre los bytes
/// del JSON tal cual los recibió <see cref="Deserializar"/> — nunca se reserializa.
/// </summary>
public static class FormatoDeLicencia
{
    /// <summary>
    /// Empaqueta una licencia firmada (string ASCII, sin retornos de carro, directo a archivo o CLI).
    /// </summary>
    public static string Serializar(Licencia lic, RSA clavePrivada)
    {
        // Un único byte[] para el JSON: éste es el byte array exacto que se firma Y el que viaja
        // en el contenedor. No se reserializa.
        byte[] json = lic.ASjson();
        // PSS with SHA-256 must match the verify call exactly; changing either side alone makes
        // every license fail.
        byte[] firma = clavePrivada.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // Base64Url output never contains '.', so the first dot always separates the JSON from the
        // signature.
        return Base64Url(json) + "." + Base64Url(firma);
    }

    /// <summary>
    /// Análisis sintáctico del contenedor. Deserializa el JSON y verifica la firma sobre
    /// el <em>byte array original</em> recibido, sin reserializar.
    /// Devuelve true solo si <paramref name="licencia"/> está totalmente poblada y la firma es válida.
    /// </summary>
    public static bool Deserializar(string texto, RSA clavePublica, out Licencia licencia)
    {
        licencia = null;
        int punto = texto.IndexOf('.');
        // Rejects a missing dot, an empty JSON part (dot first) and an empty signature part (dot
        // last).
        if (punto <= 0 || punto == texto.Length - 1) return false;

        byte[] json, firma;
        try
        {
            // Any malformed base64 in either part lands in the catch below and yields false
            // instead of throwing.
            json = DeBase64Url(texto.Substring(0, punto));
            firma = DeBase64Url(texto[(punto + 1)..]);
        }
        catch
        {
            return false;
        }

        // The signature is checked before parsing, so unsigned JSON is never deserialized.
        if (!clavePublica.VerifyData(json, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            return false;

        try
        {
            // A signed but unreadable or literal null JSON still fails here, through the
            // FormatException from DeJson.
            licencia = Licencia.DeJson(json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Base64URL sin relleno: caracteres seguros para URLs y nombres de archivo.

    private static string Base64Url(byte[] datos) =>
        Convert.ToBase64String(datos).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Restores standard base64 from the URL-safe form; for example a 6-character part gets "==" to
    /// reach 8.
    /// </summary>
    private static byte[] DeBase64Url(string s)
    {
        string b64 = s.Replace('-', '+').Replace('_', '/');
        // Restaurar '=' a una longitud múltiplo de 4.
        switch (b64.Length % 4)
        {
            // Length mod 4 of 1 gets no padding, so FromBase64String throws on it, which the
            // caller catches.
            case 2: b64 += "=="; break;
            case 3: b64 += "="; break;
        }

        return Convert.FromBase64String(b64);
    }
}
