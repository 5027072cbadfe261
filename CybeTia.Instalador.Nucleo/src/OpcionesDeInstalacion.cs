namespace CybeTia.Instalador.Nucleo;

/// <summary>
/// Decisiones que el operador toma en el asistente. La escritura de appsettings.json la hace
/// <see cref="ConfiguradorDeAppsettings"/>.
/// </summary>
public sealed class OpcionesDeInstalacion
{
    /// <summary>Cuenta integrada de Windows con privilegios reducidos.</summary>
    public const string CuentaNetworkService = @"NT AUTHORITY\NetworkService";

    /// <summary>Cuenta integrada del sistema local.</summary>
    public const string CuentaLocalSystem = "LocalSystem";
    /// <summary>
    /// Stored as EventServer:UsarTls; false by default.
    /// </summary>
    public bool EventServerConTls { get; set; }

    /// <summary>Ruta absoluta del ejecutable del instalador.</summary>
    public string EjecutableDelInstalador { get; set; }

    /// <summary>
    /// Cuenta para el acceso básico al VMS. Vacía, el appsettings.json queda en el método de
    /// siempre (las credenciales de Windows).
    /// </summary>
    public string UsuarioDelVms { get; set; }

    /// <summary>Contraseña de <see cref="UsuarioDelVms"/>.</summary>
    public string PasswordDelVms { get; set; }

    /// <summary>
    /// Permite el acceso básico por HTTP; se guarda en appsettings.json como <c>SoloHttps</c>
    /// invertido.
    /// </summary>
    public bool PermitirHttp { get; set; }

    /// <summary>Hay un usuario para el acceso básico.</summary>
    public bool UsaUsuarioBasico => !string.IsNullOrWhiteSpace(UsuarioDelVms);

    /// <summary>Contraseña de la cuenta que ejecutará el servicio.</summary>
    public string PasswordDelServicio { get; set; }

    /// <summary>
    /// These defaults stay in effect when no earlier appsettings.json exists or a key in it is
    /// missing or invalid.
    /// </summary>
    public string RutaDeInstalacion { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CybeTia");
    public int PuertoDelPanel { get; set; } = 8099;
    public bool PanelAccesibleDesdeLaRed { get; set; }
    public string HostDelEventServer { get; set; } = "localhost";
    public int PuertoDelEventServer { get; set; } = 9090;
    public string UriDelVms { get; set; } = "http://localhost";
    /// <summary>
    /// The comparison is exact and case-sensitive, so a differently cased built-in account name
    /// counts as a user account.
    /// </summary>
    public string CuentaDelServicio { get; set; } = CuentaNetworkService;
    public bool AbrirFirewall { get; set; } = true;

    /// <summary>
    /// La cuenta del servicio no es una de las integradas (NetworkService o LocalSystem).
    /// </summary>
    public bool EsCuentaDeUsuario => CuentaDelServicio is not (CuentaNetworkService or CuentaLocalSystem);
}
