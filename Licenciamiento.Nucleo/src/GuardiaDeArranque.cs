using System;
using System.IO;

namespace Licenciamiento.Nucleo;

/// <summary>
/// Un envoltorio conveniente para que una utilidad o un motor lo consuman: valida
/// el archivo estándar de licencia contra su nombre de módulo.
/// </summary>
public static class GuardiaDeArranque
{
    /// <summary>El nombre canónico del archivo de licencia.</summary>
    public const string NombreArchivo = "licencia.lic";

    /// <summary>Nombre del archivo de texto local que acumula los rechazos.</summary>
    public const string ArchivoDeRechazos = "licencia-rechazo.log";

    /// <summary>
    /// Valida el archivo .lic para un módulo; sin ruta explícita lo busca en la carpeta de la aplicación.
    /// </summary>
    public static ResultadoDeValidacion Verificar(string modulo, string rutaExplicita = null)
    {
        // An empty or whitespace path falls back to licencia.lic beside the executable.
        string ruta = rutaExplicita;
        if (string.IsNullOrWhiteSpace(ruta))
            ruta = Path.Combine(AppContext.BaseDirectory, NombreArchivo);

        var v = new VerificadorDeLicencia();
        return v.Validar(ruta, modulo);
    }

    /// <summary>
    /// Entrada para servicios en segundo plano, aplicaciones de escritorio; 
    /// detiene el arranque (ExitCode 78) si no existe o es inválido el .lic.
    /// </summary>
    public static void ExigirOAbortar(string modulo, Action<string> registrar, string rutaExplicita = null)
    {
        ResultadoDeValidacion res = Verificar(modulo, rutaExplicita);
        if (!res.EsValida)
        {
            string texto2 =
                $"LICENCIA INVALIDA ({res.Motivo}): {res.Detalle} " +
                $"Huella de este servidor: {HuellaDeMaquina.Formatear(res.HuellaActual)}";
            
            // Logged through the caller's sink first, then to the local file, because Exit below
            // ends the process.
            registrar(texto2);
            RegistrarRechazoEnArchivo(texto2);
            
            // Exit code 78 stops the process right here; nothing after this runs for an invalid
            // license.
            Environment.Exit(78);
        }

        // A warning never blocks startup; it is only logged next to the success message.
        if (!string.IsNullOrWhiteSpace(res.Advertencia))
            registrar($"Advertencia de licencia: {res.Advertencia}");

        // Null Vence means no expiry, and the message then says "sin vencimiento".
        string fecha = res.Licencia?.Vence?.ToString("yyyy-MM-dd") ?? "sin vencimiento";
        registrar($"Licencia valida para '{res.Licencia?.Cliente}' (modulo {modulo}, {fecha}).");
    }

    private static void RegistrarRechazoEnArchivo(string mensaje)
    {
        try
        {
            // Written beside the executable; any failure, such as no write permission, is
            // swallowed so logging never hides the rejection.
            string rutaDelArchivo = Path.Combine(AppContext.BaseDirectory, ArchivoDeRechazos);
            // añade o crea
            File.AppendAllText(rutaDelArchivo, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {mensaje}{Environment.NewLine}");
        }
        catch
        {
            // mejor esfuerzo absoluto
        }
    }
}
