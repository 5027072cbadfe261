/*
 * Checks the license-request helpers. One test builds the plain-text body and the mailto link from
 * the same fingerprint, server name and timestamp, then confirms that the link's query carries
 * exactly that body. The other turns the QR matrix into pixels and reads it back with ZXing,
 * proving the encoded text survives the round trip. Consulta is the helper both tests use to pull
 * query parameters out of a mailto string.
 */
using Licenciamiento.Nucleo;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace CybeTia.Instalador.Nucleo.Tests;

public sealed class SolicitudDeLicenciaTests
{
    private const string Huella = "0f1e2d3c4b5a69788796a5b4c3d2e1f00f1e2d3c4b5a69788796a5b4c3d2e1f0";

    /// <summary>
    /// Takes everything after the first '?', splits it on '&amp;' and then on '=', and unescapes
    /// each value. If the input has no '?', IndexOf gives -1, so parsing starts at index 0.
    /// </summary>
    private static Dictionary<string, string> Consulta(string mailto) =>
        mailto[(mailto.IndexOf('?') + 1)..].Split('&').Select(p => p.Split('='))
            .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));

    [Fact]
    public void LaSolicitudLlevaLaHuellaElServidorYLoQueHayQueCompletar()
    {
        var fecha = new DateTimeOffset(2026, 12, 14, 10, 30, 0, TimeSpan.FromHours(-3));

        var cuerpo = SolicitudDeLicencia.Cuerpo(Huella, "SRV01", fecha);
        var enlace = SolicitudDeLicencia.EnlaceDeCorreo(Huella, "SRV01", fecha);

        Assert.Contains($"Huella del servidor: {HuellaDeMaquina.Formatear(Huella)}\r\n", cuerpo);
        Assert.Contains($"{Huella}\r\n", cuerpo);
        Assert.Contains("SRV01\r\n", cuerpo);
        Assert.Contains("2026-12-14 10:30 -03:00", cuerpo);
        Assert.Contains("Empresa: \r\n", cuerpo);
        Assert.Contains("Contacto técnico", cuerpo);

        // Slicing from index 7 skips the seven characters of "mailto:" and stops at '?', which
        // leaves only the recipient.
        Assert.Equal(("mailto", "licencias@soporte.example"), (enlace.Scheme, enlace.AbsoluteUri[7..enlace.AbsoluteUri.IndexOf('?')]));
        var consulta = Consulta(enlace.AbsoluteUri);
        Assert.Equal(cuerpo, consulta["body"]);
        Assert.Contains("SRV01", consulta["subject"]);
    }

    [Fact]
    public void ElQrGuardaElCorreoConLaHuellaExacta()
    {
        var texto = SolicitudDeLicencia.TextoParaQr(Huella, "SRV01");
        var matriz = SolicitudDeLicencia.MatrizQr(texto);

        // Se dibuja como lo haría la ventana, a 4 píxeles por módulo, y se lee con un lector de QR.
        int escala = 4, lado = matriz.GetLength(0) * escala;
        // Uses one Gray8 byte per pixel, with dark modules as 0 and light ones as 255. Dividing x
        // and y by escala maps each pixel back to its module, so every module becomes a 4x4 block.
        var pixeles = new byte[lado * lado];
        for (var y = 0; y < lado; y++)
            for (var x = 0; x < lado; x++)
                pixeles[y * lado + x] = matriz[y / escala, x / escala] ? (byte)0 : (byte)255;
        var leido = new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(
            new RGBLuminanceSource(pixeles, lado, lado, RGBLuminanceSource.BitmapFormat.Gray8))));

        Assert.Equal(texto, leido.Text);
        Assert.StartsWith("mailto:licencias@soporte.example?", texto);
        var cuerpo = Consulta(texto)["body"];
        Assert.Contains($"Huella: {Huella}\r\n", cuerpo);
        Assert.Contains("Servidor: SRV01\r\n", cuerpo);
    }
}
