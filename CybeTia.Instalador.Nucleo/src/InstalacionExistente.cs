namespace CybeTia.Instalador.Nucleo;

using System.IO;

/// <summary>
/// Reconoce lo que ya dejó instalado una corrida anterior del instalador a partir de su
/// appsettings.json, para no volver a preguntar lo que el operador ya confirmó.
/// </summary>
public static class InstalacionExistente
{
    /// <summary>
    /// Pre-carga el modelo con lo que dejó la corrida anterior. Devuelve si pudo leer un
    /// appsettings.json existente.
    /// </summary>
    public static bool Precargar(OpcionesDeInstalacion opciones)
    {
        var appsettings = Path.Combine(opciones.RutaDeInstalacion, ProcesoDeInstalacion.ArchivoDeConfiguracion);
        // A missing file means a fresh install; the options keep their defaults.
        if (!File.Exists(appsettings))
        {
            return false;
        }

        try
        {
            // LeerOpciones may have changed some options before throwing, so on failure those
            // values can be partly preloaded.
            ConfiguradorDeAppsettings.LeerOpciones(File.ReadAllText(appsettings), opciones);
            return true;
        }
        catch (Exception)
        {
            // Un archivo a medio escribir o de una versión muy vieja no impide configurar: el
            // asistente arranca con los valores por defecto y el operador ajusta.
            return false;
        }
    }
}
