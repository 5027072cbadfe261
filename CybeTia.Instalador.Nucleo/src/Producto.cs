/*
 * Fixed names the installer uses for the Windows service, its process, the licence module, the
 * uninstaller key, the firewall rule and the tray app, plus the version read from the assembly.
 */
using System.Reflection;

namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Nombres y datos fijos del producto que usa la instalación
/// (<see cref="ProcesoDeInstalacion"/>).
/// </summary>
public static class Producto
{
    public const string Nombre = "Integración Elmebex para eventos y alarmas";
    public const string NombreCorto = "CybeTia";
    public const string NombreDelServicio = "CybeTia";
    public const string ProcesoDelServicio = "CybeTia";
    public const string ModuloDeLicencia = "CybeTia";
    public const string DescripcionDelServicio =
        "Lee analiticas de camaras Elmebex por SUNAPI discriminando zona, e inyecta Analytics Events en XProtect.";
    public const string ClaveDeDesinstalacion = "CybeTia";
    public const string ArchivoDelDesinstalador = "Desinstalar-CybeTia.exe";
    public const string ReglaDeFirewall = "CybeTia - Panel";
    /// <summary>
    /// The installer joins this folder with EjecutableDeBandeja to find the tray executable, both
    /// in the package and after copying.
    /// </summary>
    public const string CarpetaDeBandeja = "Bandeja";
    public const string ProcesoDeBandeja = "CybeTia.Bandeja";
    public const string EjecutableDeBandeja = "CybeTia.Bandeja.exe";
    public const string InicioAutomaticoDeBandeja = "CybeTiaBandeja";
    public const string Contacto = "soporte@integrador.example";
    public const string SitioWeb = "https://integrador.example";
    public const string ServicioManagementServer = "Milestone XProtect Management Server";
    public const string ServicioEventServer = "MilestoneEventServerService";

    public const string CarpetaDelPaquete = "paquete";

    /// <summary>
    /// Drops everything after the first '+' in the informational version, so "1.4.2+abc123" becomes
    /// "1.4.2". If the attribute is missing, the result is "0.0.0".
    /// </summary>
    public static string Version =>
        typeof(Producto).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";
}
