using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Toca <b>solo</b> las claves que dependen de la máquina (dirección de escucha, EventServer y
/// MipHelper) sobre el <c>appsettings.json</c> habilitado; conserva el resto a nivel de valor.
/// </summary>
public static class ConfiguradorDeAppsettings
{
    /// <summary>
    /// Se aceptan comentarios y comas finales, pero se tratan como trivia y no se conservan: el
    /// archivo se reescribe completo.
    /// </summary>
    private static readonly JsonDocumentOptions Lectura = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly JsonSerializerOptions Escritura = new()
    {
        WriteIndented = true,
        // Sin esto System.Text.Json escapa caracteres no ASCII y símbolos como + o & en los valores.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Recibe el JSON actual y devuelve el nuevo. <see cref="JsonNode.Parse(string, JsonNodeOptions?, JsonDocumentOptions)"/>
    /// acepta comentarios aunque el archivo se reescriba sin ellos.
    /// </summary>
    public static string Actualizar(string json, OpcionesDeInstalacion opciones)
    {
        // A JSON null, array or scalar at the root is rejected here, so only a top-level object is
        // ever rewritten.
        if (JsonNode.Parse(json, documentOptions: Lectura) is not JsonObject raiz)
        {
            throw new FormatException("appsettings.json no contiene un objeto JSON.");
        }

        raiz["Urls"] = $"https://{(opciones.PanelAccesibleDesdeLaRed ? "0.0.0.0" : "localhost")}:{opciones.PuertoDelPanel}";

        // If "Panel" is missing or holds a non-object value, it is replaced by an empty section
        // before the key is set.
        var panel = Seccion(raiz, "Panel");
        panel["SoloLocal"] = !opciones.PanelAccesibleDesdeLaRed;

        var eventServer = Seccion(raiz, "EventServer");
        eventServer["Host"] = opciones.HostDelEventServer;
        eventServer["Puerto"] = opciones.PuertoDelEventServer;
        eventServer["UsarTls"] = opciones.EventServerConTls;

        var miphelper = Seccion(raiz, "MipHelper");
        miphelper["UriDelVms"] = opciones.UriDelVms;
        if (opciones.UsaUsuarioBasico)
        {
            miphelper["Usuario"] = opciones.UsuarioDelVms.Trim();
            // A null password is stored as an empty string, so the key is always present while a
            // basic user is configured.
            miphelper["Password"] = opciones.PasswordDelVms ?? "";
            miphelper["SoloHttps"] = !opciones.PermitirHttp;
        }
        else
        {
            // Sin usuario básico se quitan las credenciales para que la contraseña anterior no
            // siga en este archivo en claro.
            miphelper.Remove("Usuario");
            miphelper.Remove("Password");
            miphelper.Remove("SoloHttps");
        }

        // Comments and trailing commas from the input are not carried over to the output.
        return raiz.ToJsonString(Escritura);
    }

    public sealed record Combinacion(string Json, IReadOnlyList<string> ClavesAgregadas);

    /// <summary>
    /// Deja lo que el operador ya configuraba y suma lo que el paquete trae y el archivo instalado
    /// no tiene.
    ///
    /// Solo se suman claves que faltan, nunca se reemplaza un valor.
    /// </summary>
    public static Combinacion ConservarExistente(string existente, string delPaquete)
    {
        if (JsonNode.Parse(existente, documentOptions: Lectura) is not JsonObject actual)
        {
            throw new FormatException("El appsettings.json instalado no contiene un objeto JSON.");
        }

        if (JsonNode.Parse(delPaquete, documentOptions: Lectura) is not JsonObject nuevo)
        {
            throw new FormatException("El appsettings.json del paquete no contiene un objeto JSON.");
        }

        // Paths are recorded with ":" between levels, e.g. "MipHelper:UriDelVms", matching
        // configuration key notation.
        var agregadas = new List<string>();
        AgregarFaltantes(actual, nuevo, "", agregadas);
        return new Combinacion(actual.ToJsonString(Escritura), agregadas);
    }

    private static void AgregarFaltantes(JsonObject actual, JsonObject nuevo, string ruta, List<string> agregadas)
    {
        foreach (var (clave, valorDelPaquete) in nuevo)
        {
            // At the root the path is the bare key; below it the parent path is prefixed.
            var camino = ruta.Length == 0 ? clave : $"{ruta}:{clave}";

            if (!actual.ContainsKey(clave))
            {
                // The package value is deep-cloned because a node can have only one parent;
                // assigning it directly would fail while it still belongs to the package tree.
                actual[clave] = valorDelPaquete?.DeepClone();
                agregadas.Add(camino);
                continue;
            }

            // Recursion happens only when both sides are objects; an existing scalar or array is
            // kept as it is, even if the package holds a section there.
            if (actual[clave] is JsonObject seccionActual && valorDelPaquete is JsonObject seccionNueva)
            {
                AgregarFaltantes(seccionActual, seccionNueva, camino, agregadas);
            }
        }
    }

    private static JsonObject Seccion(JsonObject raiz, string nombre)
    {
        if (raiz[nombre] is JsonObject seccion)
        {
            return seccion;
        }

        var nueva = new JsonObject();
        raiz[nombre] = nueva;
        return nueva;
    }

    /// <summary>
    /// Lee hacia atrás lo que dejó la instalación anterior (puerto del panel, EventServer y
    /// MipHelper) para que el asistente no vuelva a los valores de fábrica.
    /// </summary>
    public static void LeerOpciones(string json, OpcionesDeInstalacion opciones)
    {
        if (JsonNode.Parse(json, documentOptions: Lectura) is not JsonObject raiz)
        {
            return;
        }

        if (raiz["Urls"]?.GetValue<string>() is { } urls
            && urls.Split(';')[0].Replace("0.0.0.0", "localhost").Replace("+", "localhost").Replace("*", "localhost") is var primeraUrl
            && Uri.TryCreate(primeraUrl, UriKind.Absolute, out var puntoDeEscucha)
            && puntoDeEscucha.Port > 0)
        {
            opciones.PuertoDelPanel = puntoDeEscucha.Port;
        }

        // The flag is only ever set to true here; a true or unreadable SoloLocal leaves the
        // caller's value unchanged.
        if (raiz["Panel"]?["SoloLocal"] is JsonValue soloLocal
            && soloLocal.TryGetValue<bool>(out var soloLocalActivo)
            && !soloLocalActivo)
        {
            opciones.PanelAccesibleDesdeLaRed = true;
        }

        if (raiz["EventServer"] is JsonObject eventServer)
        {
            if (eventServer["Host"]?.GetValue<string>() is { Length: > 0 } host)
            {
                opciones.HostDelEventServer = host;
            }

            // GetValue<int> throws on a non-numeric Puerto; Precargar catches that and treats the
            // whole read as failed.
            if (eventServer["Puerto"]?.GetValue<int>() is { } puerto && puerto > 0)
            {
                opciones.PuertoDelEventServer = puerto;
            }

            if (eventServer["UsarTls"] is JsonValue usarTls && usarTls.TryGetValue<bool>(out var tls))
            {
                opciones.EventServerConTls = tls;
            }
        }

        if (raiz["MipHelper"] is JsonObject miphelper)
        {
            if (miphelper["UriDelVms"]?.GetValue<string>() is { Length: > 0 } uri)
            {
                opciones.UriDelVms = uri;
            }

            // Sin "Usuario" el archivo está en el método de siempre y el operador sigue en Windows.
            if (miphelper["Usuario"]?.GetValue<string>() is { Length: > 0 } usuario)
            {
                opciones.UsuarioDelVms = usuario;
                // The password is read only together with a user, so a stray Password without
                // Usuario is not loaded.
                opciones.PasswordDelVms = miphelper["Password"]?.GetValue<string>();
                opciones.PermitirHttp = miphelper["SoloHttps"] is JsonValue soloHttps
                    && soloHttps.TryGetValue<bool>(out var soloHttpsActivo)
                        ? !soloHttpsActivo
                        // Sin SoloHttps guardado se deduce del esquema de la URI del VMS.
                        : opciones.UriDelVms.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Detecta, sin exponerla, si el archivo guarda una contraseña en claro.
    /// </summary>
    public static bool GuardaContrasena(string json)
    {
        try
        {
            // Any parse or type error counts as "no password", so this check never throws.
            return JsonNode.Parse(json, documentOptions: Lectura)?["MipHelper"]?["Password"] is { } password
                && password.GetValue<string>() is { Length: > 0 };
        }
        catch (Exception)
        {
            return false;
        }
    }
}
