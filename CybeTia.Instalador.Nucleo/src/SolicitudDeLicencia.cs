using Licenciamiento.Nucleo;
using QRCoder;

namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Los textos para pedir la licencia: el correo a licencias@soporte.example con la huella exacta, el
/// código QR que lo abre listo en un celular y la solicitud que se guarda en un archivo. Nada sale de la
/// máquina: el operador decide mandarlo.
/// </summary>
public static class SolicitudDeLicencia
{
    public const string Correo = "licencias@soporte.example";

    private static string Asunto(string equipo) => $"Solicitud de licencia {Producto.NombreCorto} - {equipo}";

    /// <summary>
    /// Lo que guarda el QR: un mailto con la huella sin formato y el nombre del servidor, corto para que
    /// el código sea legible desde la pantalla.
    /// </summary>
    public static string TextoParaQr(string huella, string equipo) => Mailto(equipo,
        $"Huella: {huella}\r\nServidor: {equipo}\r\nEmpresa: \r\nContacto técnico: \r\n");

    /// <summary>
    /// Los módulos del QR por [fila, columna], <c>true</c> = oscuro, con el margen blanco de 4 módulos
    /// alrededor que el lector necesita.
    /// </summary>
    public static bool[,] MatrizQr(string texto)
    {
        using var generador = new QRCodeGenerator();
        using var datos = generador.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M);
        var filas = datos.ModuleMatrix;
        var matriz = new bool[filas.Count, filas.Count];
        for (var f = 0; f < filas.Count; f++)
            for (var c = 0; c < filas[f].Length; c++)
                matriz[f, c] = filas[f][c];
        return matriz;
    }

    /// <summary>La solicitud completa, con la huella formateada y exacta, para guardar o mandar por correo.</summary>
    public static string Cuerpo(string huella, string equipo, DateTimeOffset fecha) =>
        $"Solicitud de licencia de {Producto.NombreCorto} ({Producto.Nombre})\r\n" +
        "\r\n" +
        $"Huella del servidor: {HuellaDeMaquina.Formatear(huella)}\r\n" +
        $"Huella exacta:       {huella}\r\n" +
        $"Servidor:            {equipo}\r\n" +
        $"Fecha:               {fecha:yyyy-MM-dd HH:mm zzz}\r\n" +
        $"Versión:             {Producto.Version}\r\n" +
        "\r\n" +
        "Completá antes de enviar:\r\n" +
        "Empresa: \r\n" +
        "Contacto técnico (nombre, correo y teléfono): \r\n" +
        "\r\n" +
        $"Enviar a {Correo}. La licencia llega como un archivo licencia.lic emitido para este servidor.\r\n";

    /// <summary>El enlace mailto con el asunto y la solicitud completa, para la aplicación de correo.</summary>
    public static Uri EnlaceDeCorreo(string huella, string equipo, DateTimeOffset fecha) =>
        new(Mailto(equipo, Cuerpo(huella, equipo, fecha)));

    private static string Mailto(string equipo, string cuerpo) =>
        $"mailto:{Correo}?subject={Uri.EscapeDataString(Asunto(equipo))}&body={Uri.EscapeDataString(cuerpo)}";
}
