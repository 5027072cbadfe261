using System;
using System.Security.Cryptography;

namespace Licenciamiento.Nucleo;

/// <summary>
/// La clave <b>pública</b> RSA-3072 del fabricante, incrustada en el código del verificador.
/// Va en texto como SubjectPublicKeyInfo (base64) para cargarla con
/// <see cref="RSA.ImportSubjectPublicKeyInfo"/>.
///
/// <para><b>Esta constante NO es un secreto</b>: verificar requiere solo la clave pública.</para>
/// </summary>
public static class ClavePublicaDelFabricante
{
    /// <summary>
    /// Clave pública expresada como SubjectPublicKeyInfo en base64 (PEM sin cabeceras).
    /// </summary>
    private const string Spki =
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAuKxeEuwK4P+6rNITiwU3KkIjO9onODWNZ6tc"+
        "SOT2rnyYCx9gkDLXqkpQOCusiTCvAb5ao5mN/4fskz0OYUDyqo+xCXfny279Ydj1k+F2Uc/Ys9/8R1GM"+
        "/YDhB+PRjvkFmJjCI92BOHeIA1JqovGI+ts1D5Olle8sC8J58QWUalz45SgXSu9j+g0D/ierx/kCZm6D"+
        "Xle9V05ZVjcMkowm8CGACy2AnBJLdBVDHaUlQe2yDXK7QN4BHMMDPolTiO5otF3MwpcTTVXjsXsYpIw7"+
        "uAfxmrjBsg4Xob4m53NmsnwoQScgyi36FqtxK34RgNQ+2BYWmZkAxAODPWIBtZlEK9bdZWHuJNHuk7QF"+
        "ep3XXmdP9Je8BYnqI1nudMhgn8m2AyTzCkNPM1/t+FoM+wAaoN+aaqNnpp4yQ/OH/GzLnjABWCPWEuP2"+
        "G2Jf63rGcbC598bc1Bwiphr1OP2T3Oxfm8rRbQ1vWnSOpFyQ+99w1yAUOFZasOUVNwAmPDVhQuNtAgMB"+
        "AAE=";

    /// <summary>
    /// Crea una instancia de RSA cargada con la clave pública del fabricante.
    /// El llamador se encarga de hacer <c>Dispose</c>.
    /// </summary>
    public static RSA Crear()
    {
        // The caller owns the returned instance; the verifier disposes it in its finally block, so
        // a provider must hand out a fresh key each call.
#if NETFRAMEWORK
        var rsa = new RsaConBouncyCastle();
#else
        var rsa = RSA.Create();
#endif
        // Bytes read are discarded; an invalid key string throws here, which the verifier turns
        // into a FirmaInvalida rejection.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Spki), out _);
        return rsa;
    }
}
