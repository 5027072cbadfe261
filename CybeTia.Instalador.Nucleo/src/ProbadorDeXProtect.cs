using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Prueba la conexión con el VMS y el usuario usando el asistente MIP del servicio. Hacerlo antes de instalar
/// evita el caso típico: crear el servicio, reiniciar, y recién ahí descubrir que la contraseña está mal y el
/// archivo de diagnóstico todavía no existe.
/// </summary>
public static class ProbadorDeXProtect
{
    /// <summary>El asistente MIP que viaja con el instalador, en la misma carpeta.</summary>
    public static string RutaDelSidecar(string carpetaDelPaquete) =>
        Path.Combine(carpetaDelPaquete, "MipHelper", "MipHelper.exe");

    /// <summary>
    /// Ejecuta <c>MipHelper.exe inventory</c> con las credenciales que se van a usar, con un límite de tiempo.
    /// Nunca tira excepciones: el resultado del asistente MIP lleva <c>success=false</c> cuando falla y este
    /// método lo traduce a un mensaje concreto.
    /// </summary>
    public static async Task<ResultadoDePrueba> ProbarAsync(
        string rutaDelSidecar, OpcionesDeInstalacion opciones, TimeSpan limite, CancellationToken ct = default)
    {
        // Un usuario de Windows no usa el asistente MIP: se prueba de otra forma y acá no se toca.
        if (!opciones.UsaUsuarioBasico) return new ResultadoDePrueba(false, "Esta prueba es para un usuario básico de Milestone.");
        if (!File.Exists(rutaDelSidecar))
            return new ResultadoDePrueba(false, $"No se encontró el programa de prueba en {rutaDelSidecar}.");

        var info = new ProcessStartInfo
        {
            FileName = rutaDelSidecar,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // Como el servicio: el asistente MIP escribe UTF-8, no el codepage de la consola.
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(rutaDelSidecar),
        };
        info.ArgumentList.Add("inventory");
        // Mismo contrato que el servicio: la contraseña viaja en la variable de entorno, nunca en la línea de
        // comandos, porque la línea de comandos queda visible en la lista de procesos de Windows.
        info.Environment["HZB_VMS_URI"] = opciones.UriDelVms;
        // Solo se pide el hardware de estas marcas.
        const string patronesDelServicio = "elmebex,wisenet,samsung";

        info.Environment["HZB_PATRONES"] = patronesDelServicio;
        info.Environment["HZB_VMS_USER"] = opciones.UsuarioDelVms.Trim();
        info.Environment["HZB_VMS_PASS"] = opciones.PasswordDelVms ?? "";
        info.Environment["HZB_SOLO_HTTPS"] = opciones.PermitirHttp ? "0" : "1";

        using var proceso = new Process { StartInfo = info };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(limite);
        try
        {
            proceso.Start();
            // Los dos canales a la vez, como el servicio: con stderr lleno el asistente se bloquea y stdout no termina.
            var errores = proceso.StandardError.ReadToEndAsync(cts.Token);
            var salida = await proceso.StandardOutput.ReadToEndAsync(cts.Token);
            await errores;
            await proceso.WaitForExitAsync(cts.Token);
            return Interpretar(salida, opciones);
        }
        catch (OperationCanceledException)
        {
            try { if (!proceso.HasExited) proceso.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return ct.IsCancellationRequested
                ? new ResultadoDePrueba(false, "Prueba cancelada.")
                : new ResultadoDePrueba(false,
                    $"XProtect no respondió en {(int)limite.TotalSeconds} s. Revisá la dirección del VMS " +
                    "y que el Management Server esté en ejecución.");
        }
        catch (Exception ex)
        {
            return new ResultadoDePrueba(false, $"No se pudo ejecutar la prueba: {ex.Message}");
        }
    }

    // Convierte el JSON del asistente MIP en un mensaje que sirva a quien está instalando.
    internal static ResultadoDePrueba Interpretar(string salida, OpcionesDeInstalacion opciones)
    {
        var json = salida.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith('{'));
        if (json is null) return new ResultadoDePrueba(false, "La prueba no devolvió ningún resultado. Revisá la dirección del VMS.");

        JsonElement raiz;
        try { raiz = JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { return new ResultadoDePrueba(false, "La prueba devolvió un resultado ilegible."); }

        if (raiz.TryGetProperty("error", out var errorEl))
        {
            var error = errorEl.GetString() ?? "";
            var tipo = raiz.TryGetProperty("tipo", out var t) ? t.GetString() ?? "" : "";
            return new ResultadoDePrueba(false, Traducir(error, tipo, opciones));
        }

        // El inventario en sí. Si el usuario no tiene permisos, XProtect entrega un inventario vacío sin error:
        // conecta, pero no ve nada. Es el caso que silenciosamente deja vacío el puente.
        var hardware = raiz.TryGetProperty("hardware", out var hw) && hw.ValueKind == JsonValueKind.Array ? hw : (JsonElement?)null;
        var cantidadHardware = hardware?.ValueKind == JsonValueKind.Array ? hardware.Value.GetArrayLength() : 0;

        var camaras = 0;
        if (cantidadHardware > 0)
            foreach (var h in hardware!.Value.EnumerateArray())
                if (h.TryGetProperty("camaras", out var cs) && cs.ValueKind == JsonValueKind.Array)
                    camaras += cs.GetArrayLength();

        if (cantidadHardware == 0)
            return new ResultadoDePrueba(true,
                "Conectó, pero no ve ningún hardware Elmebex. Si en Management Client sí hay, el usuario " +
                "no tiene permisos para verlo: tiene que estar en el rol Administrators.");

        return new ResultadoDePrueba(true, $"Conexión correcta: {cantidadHardware} hardware Elmebex y {camaras} cámaras visibles.", cantidadHardware, camaras);
    }

    private static string Traducir(string error, string tipo, OpcionesDeInstalacion opciones)
    {
        // El caso que más confunde: conectó bien, pero el usuario no puede.
        if (error.Contains("VMO61008") || error.Contains("sufficient permissions"))
            return "Conectó, pero XProtect rechaza al usuario por falta de permisos. Agregalo al rol Administrators (Management Client > Seguridad > Roles).";

        // No se llegó al servidor o la sesión fue rechazada: la dirección, el http o el certificado.
        if (tipo.Contains("ServerNotFound", StringComparison.OrdinalIgnoreCase)
            || error.Contains("ServerNotFound", StringComparison.OrdinalIgnoreCase)
            || error.Contains("No se pudo iniciar sesion", StringComparison.OrdinalIgnoreCase))
            return opciones.PermitirHttp
                ? $"No se pudo iniciar sesión en {opciones.UriDelVms}. Revisá que la dirección sea correcta, que el Management Server esté en ejecución y, si es https, que su certificado sea confiable en este equipo."
                : $"No se pudo iniciar sesión en {opciones.UriDelVms}. Si la dirección es http, o el https no tiene un certificado confiable en este equipo, marcá «Permitir conexión sin cifrar (http)»; si no, revisá la dirección.";

        // Credenciales rechazadas: tiene que ser un usuario básico, sin dominio.
        if (error.Contains("credentials", StringComparison.OrdinalIgnoreCase) && error.Contains("invalid", StringComparison.OrdinalIgnoreCase))
            return "XProtect rechazó el usuario o la contraseña. Tiene que ser un usuario básico de Milestone, sin dominio.";

        if (!string.IsNullOrWhiteSpace(error)) return $"XProtect respondió: {error}";
        return $"XProtect respondió con un error ({tipo}).";
    }
}
