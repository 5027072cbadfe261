/*
 * Runs the installer and the uninstaller end to end against a temporary package folder and
 * destination folder. OperacionesDePrueba records each system call and tracks the service state in
 * memory. Instalar writes a licence signed with a shared RSA key, then runs ProcesoDeInstalacion
 * with a verifier that holds only that key's public half, and collects step events in _eventos.
 * Tests then check step outcomes by index, the order of recorded calls, the files left in the
 * destination, and how log lines written at service start become camera counts or warnings.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Licenciamiento.Nucleo;

namespace CybeTia.Instalador.Nucleo.Tests;

public sealed class ProcesoDeInstalacionTests : IDisposable
{
    /// <summary>
    /// Static so that every test signs with the same key ClavePublica exports. The private half
    /// stays inside this class.
    /// </summary>
    private static readonly RSA _clave = RSA.Create(2048);
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temporary root, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("instalacion-").FullName;
    /// <summary>
    /// Eventos appends synchronously in call order, so _eventos[^1] is the last event the process
    /// reported.
    /// </summary>
    private readonly Eventos _eventos = [];

    private string Paquete => Path.Combine(_raiz, "paquete");
    private string Destino => Path.Combine(_raiz, "destino");
    private string EnDestino(string archivo) => Path.Combine(Destino, archivo);

    public ProcesoDeInstalacionTests()
    {
        // The package contains the executable, one panel page, an empty slot map and an
        // appsettings file. That file includes Nueva:Clave, a key that older configurations lack,
        // so merges can be checked.
        Directory.CreateDirectory(Path.Combine(Paquete, "wwwroot"));
        File.WriteAllText(Path.Combine(Paquete, "CybeTia.exe"), "servicio");
        File.WriteAllText(Path.Combine(Paquete, "wwwroot", "index.html"), "panel");
        File.WriteAllText(Path.Combine(Paquete, "mapeo-slots.json"), "[]");
        File.WriteAllText(Path.Combine(Paquete, "appsettings.json"),
            """{ "Urls": "https://localhost:8099", "MipHelper": { "UriDelVms": "http://localhost" }, "Nueva": { "Clave": 1 } }""");
    }

    public void Dispose() => Directory.Delete(_raiz, recursive: true);

    /// <summary>Instala con una licencia firmada por <paramref name="firma"/> y verificada con la clave de la prueba.</summary>
    private ResultadoDeInstalacion Instalar(OperacionesDePrueba ops, OpcionesDeInstalacion? opciones = null, RSA? firma = null, string? licencia = null)
    {
        // By default only the destination is set, which leaves the panel local-only.
        opciones ??= new OpcionesDeInstalacion { RutaDeInstalacion = Destino };
        licencia ??= Path.Combine(_raiz, "licencia.lic");
        // The licence is bound to this machine's fingerprint and the product module. When a
        // foreign key is passed as firma, signature verification fails.
        File.WriteAllText(licencia, FormatoDeLicencia.Serializar(new Licencia
        {
            Cliente = "Cliente de prueba",
            Huella = HuellaDeMaquina.Calcular().Huella,
            Emitida = DateTimeOffset.UtcNow,
            Modulos = [Producto.ModuloDeLicencia],
        }, firma ?? _clave));

        // The validation closure receives the path to check and builds a verifier from the public
        // key for each call.
        var proceso = new ProcesoDeInstalacion(ops, opciones, Paquete, licencia,
            ruta => new VerificadorDeLicencia(ClavePublica).Validar(ruta, Producto.ModuloDeLicencia));
        return proceso.Ejecutar(_eventos);
    }

    /// <summary>
    /// Copies only the public part of _clave into a new RSA object, so verification runs without
    /// the private key.
    /// </summary>
    private static RSA ClavePublica()
    {
        var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(_clave.ExportSubjectPublicKeyInfo(), out _);
        return rsa;
    }

    /// <summary>
    /// Writes the line the started service would log, under logs in the destination, creating the
    /// folder first.
    /// </summary>
    private void EscribirRegistroDelServicio(string linea)
    {
        Directory.CreateDirectory(EnDestino("logs"));
        File.WriteAllText(EnDestino(Path.Combine("logs", "cybetia.log")), $"2026-12-14 [INF] {linea}\n");
    }

    [Fact]
    public void UnaInstalacionNuevaTerminaAunqueOmitaPasos()
    {
        // AlIniciar runs inside IniciarServicio, so the inventory line appears exactly when the
        // service starts.
        var ops = new OperacionesDePrueba(EstadoDeServicio.NoInstalado) { AlIniciar = () => EscribirRegistroDelServicio("Inventario: 3 camaras") };

        var r = Instalar(ops);

        Assert.True(r.Exito, r.Error);
        // Sin servicio anterior, con el panel solo local y sin bandeja en el paquete: esos pasos se omiten y se sigue.
        Assert.Equal([0, 6, 7], _eventos.Pasos(EstadoDePaso.Omitido));
        Assert.Equal([1, 2, 3, 4, 5, 8, 9], _eventos.Pasos(EstadoDePaso.Completado));
        Assert.Equal(3, r.CamarasDetectadas);
        Assert.Empty(r.Avisos);
        Assert.Equal("https://localhost:8099", r.UrlDelPanel);
        Assert.Equal("panel", File.ReadAllText(EnDestino(Path.Combine("wwwroot", "index.html"))));
        Assert.True(File.Exists(EnDestino("licencia.lic")));

        // Strips the arguments and drops polling calls, leaving the side effects in order:
        // permissions are granted, the service is created, the firewall rule is removed (local
        // panel), and the service is started.
        var orden = ops.Llamadas.Select(l => l[..l.IndexOf('(')]).Where(l => l is not ("Esperar" or "ConsultarServicio")).ToList();
        Assert.Equal(["OtorgarPermisos", "CrearServicio", "QuitarReglaDeFirewall", "IniciarServicio"], orden);
        // The password is null, and string.Join renders a null as empty text, which is why the
        // call ends in ", )".
        Assert.Contains($"CrearServicio(CybeTia, CybeTia, {EnDestino("CybeTia.exe")}, {OpcionesDeInstalacion.CuentaNetworkService}, )", ops.Llamadas);
    }

    [Fact]
    public void LaVerificacionLeeSoloLoQueElServicioEscribioDesdeEsteArranque()
    {
        // El registro es diario: una reinstalación del mismo día encuentra el inventario del arranque anterior.
        var registro = EnDestino(Path.Combine("logs", "hzb-.log"));
        Directory.CreateDirectory(EnDestino("logs"));
        // The log already holds an inventory line stamped one hour earlier, which comes from an
        // earlier start.
        File.WriteAllText(registro, $"{DateTime.Now.AddHours(-1):yyyy-MM-dd HH:mm:ss.fff zzz} [INF] Inventario: 5 camaras\n");
        var ops = new OperacionesDePrueba(EstadoDeServicio.NoInstalado)
        {
            AlIniciar = () => File.AppendAllText(registro, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [ERR] MipHelper devolvio error: clave rechazada\n"),
        };

        var r = Instalar(ops);

        Assert.True(r.Exito, r.Error);
        // The older inventory is ignored, so no camera count is reported, and the newer error
        // surfaces as the single warning.
        Assert.Null(r.CamarasDetectadas);
        Assert.Contains("clave rechazada", Assert.Single(r.Avisos));
    }

    [Fact]
    public void LaPrimeraFallaDetieneLaInstalacionYNombraSuPaso()
    {
        // Anotar throws on the call whose name matches FallarEn, so CrearServicio fails after
        // being recorded.
        var ops = new OperacionesDePrueba(EstadoDeServicio.NoInstalado) { FallarEn = nameof(IOperaciones.CrearServicio) };

        var r = Instalar(ops);

        Assert.False(r.Exito);
        // Error combines the step title with the exception message. The last event is step 5 with
        // Error status and only the message.
        Assert.Equal("Crear el servicio de Windows: CrearServicio falló", r.Error);
        Assert.Equal(new EventoDeInstalacion(5, EstadoDePaso.Error, "CrearServicio falló"), _eventos[^1]);
        // No step after the failure runs.
        Assert.DoesNotContain(ops.Llamadas, l => l.StartsWith("IniciarServicio"));
    }

    [Fact]
    public void UnaLicenciaQueNoVerificaDetieneLaInstalacionAntesDelServicio()
    {
        using var ajena = RSA.Create(2048);
        var ops = new OperacionesDePrueba(EstadoDeServicio.NoInstalado);

        // The licence is signed with an unrelated key while verification uses _clave's public
        // half.
        var r = Instalar(ops, firma: ajena);

        Assert.False(r.Exito);
        Assert.StartsWith("Instalar la licencia: La licencia copiada no es válida (FirmaInvalida)", r.Error);
        // The failure is reported on step 2, and the service is never created.
        Assert.Equal(2, _eventos[^1].Paso);
        Assert.DoesNotContain(ops.Llamadas, l => l.StartsWith("CrearServicio"));
    }

    [Fact]
    public void UnaReinstalacionValidaLaLicenciaConservadaDondeEsta()
    {
        // La desinstalación conserva licencia.lic; la reinstalación la elige en la carpeta de destino.
        Directory.CreateDirectory(Destino);
        // The licence source is already in the destination, so its source and target paths are the
        // same and installing it must leave it readable.
        var licencia = EnDestino("licencia.lic");

        var r = Instalar(new OperacionesDePrueba(EstadoDeServicio.NoInstalado), licencia: licencia);

        Assert.True(r.Exito, r.Error);
        Assert.True(new VerificadorDeLicencia(ClavePublica).Validar(licencia, Producto.ModuloDeLicencia).EsValida);
    }

    [Fact]
    public void UnServicioQueNoArrancaSeReintentaYLuegoFalla()
    {
        // En una reinstalación el registro trae los errores del arranque anterior, que no son de este.
        Directory.CreateDirectory(EnDestino("logs"));
        // Only an hour-old error exists in the log, and every start attempt throws.
        File.WriteAllText(EnDestino(Path.Combine("logs", "hzb-.log")), $"{DateTime.Now.AddHours(-1):yyyy-MM-dd HH:mm:ss.fff zzz} [ERR] MipHelper devolvio error: clave rechazada\n");
        var ops = new OperacionesDePrueba(EstadoDeServicio.NoInstalado) { FallarEn = nameof(IOperaciones.IniciarServicio) };

        var r = Instalar(ops);

        // Three attempts are expected, and the error quotes the exception as the cause Windows
        // reported.
        Assert.StartsWith("Iniciar el servicio: El servicio no arrancó tras 3 intentos. Causa informada por Windows: IniciarServicio falló", r.Error);
        // The old error line is not counted, so the message says the service wrote nothing to its
        // log.
        Assert.Contains("El servicio no llegó a escribir en su registro", r.Error);
        // Exactly three IniciarServicio calls are recorded.
        Assert.Equal(3, ops.Llamadas.Count(l => l.StartsWith("IniciarServicio")));
        // Entre intentos se cierra el proceso a medio arrancar.
        Assert.Equal(2, ops.Llamadas.Count(l => l == "CerrarProceso(CybeTia)"));
    }

    [Fact]
    public void UnaActualizacionConservaLaConfiguracionConRespaldoYElMapeo()
    {
        Directory.CreateDirectory(Destino);
        // This is the operator's slot map. The package's "[]" must not replace it.
        const string mapeo = """[{ "camara": "Entrada", "slot": 4 }]""";
        const string anterior = """
            { "Urls": "https://localhost:9443", "Propia": "del operador",
              "MipHelper": { "UriDelVms": "https://vms.example", "Usuario": "operador", "Password": "secreto" } }
            """;
        File.WriteAllText(EnDestino("mapeo-slots.json"), mapeo);
        File.WriteAllText(EnDestino("appsettings.json"), anterior);
        var opciones = new OpcionesDeInstalacion { RutaDeInstalacion = Destino };
        // Como el asistente: lo que dejó la instalación anterior vuelve a las opciones.
        Assert.True(InstalacionExistente.Precargar(opciones));
        // The service starts out running, so the installer has to stop and remove it first.
        var ops = new OperacionesDePrueba(EstadoDeServicio.Corriendo);

        var r = Instalar(ops, opciones);

        Assert.True(r.Exito, r.Error);
        Assert.Contains("DetenerYEliminarServicio(CybeTia)", ops.Llamadas);
        Assert.Equal(mapeo, File.ReadAllText(EnDestino("mapeo-slots.json")));

        // Exactly one backup, named appsettings.json.bak-*, holds the previous text byte for byte.
        var respaldo = Assert.Single(Directory.GetFiles(Destino, "appsettings.json.bak-*"));
        Assert.Equal(anterior, File.ReadAllText(respaldo));
        var json = JsonNode.Parse(File.ReadAllText(EnDestino("appsettings.json")))!;
        Assert.Equal("del operador", (string?)json["Propia"]);
        // A key that exists only in the package is added, while Urls and the MipHelper credentials
        // keep their previous values.
        Assert.Equal(1, (int?)json["Nueva"]?["Clave"]);
        Assert.Equal("https://localhost:9443", (string?)json["Urls"]);
        Assert.Equal(("https://vms.example", "operador", "secreto"),
            ((string?)json["MipHelper"]?["UriDelVms"], (string?)json["MipHelper"]?["Usuario"], (string?)json["MipHelper"]?["Password"]));
        // El respaldo y el archivo instalado guardan la contraseña: los dos quedan restringidos.
        Assert.Contains($"RestringirArchivo({Path.GetFileName(respaldo)}, {OpcionesDeInstalacion.CuentaNetworkService})", ops.Llamadas);
        // Both the backup and the installed file are restricted to the NetworkService account.
        Assert.Contains($"RestringirArchivo(appsettings.json, {OpcionesDeInstalacion.CuentaNetworkService})", ops.Llamadas);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LaDesinstalacionConservaLosDatosSalvoQueSePidaBorrarlos(bool borrarDatos)
    {
        var carpeta = Destino;
        // These files are operator data and survive uninstallation by default. The files in
        // programa, including nested folders, are removed.
        string[] datos = ["appsettings.json", "appsettings.json.bak-20260101000000", "licencia.lic", "mapeo-slots.json", Path.Combine("logs", "cybetia.log")];
        string[] programa = ["CybeTia.exe", Path.Combine("wwwroot", "docs", "guia.html"), Path.Combine("Bandeja", "CybeTia.Bandeja.exe")];
        foreach (var archivo in datos.Concat(programa))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(carpeta, archivo))!);
            File.WriteAllText(Path.Combine(carpeta, archivo), "x");
        }
        var ops = new OperacionesDePrueba(EstadoDeServicio.NoInstalado);

        // The service state is NoInstalado, so there is no service to stop.
        var r = new ProcesoDeDesinstalacion(ops, carpeta, borrarDatos).Ejecutar(_eventos);

        Assert.True(r.Exito, r.Error);
        // Sin servicio ni certificado del panel esos pasos se omiten y la desinstalación sigue.
        Assert.Equal([2, 4], _eventos.Pasos(EstadoDePaso.Omitido));
        // The uninstall entry is removed whether or not data is deleted.
        Assert.Contains("QuitarDesinstalador(CybeTia)", ops.Llamadas);
        if (borrarDatos)
        {
            // With borrarDatos set, the whole folder is removed, data included.
            Assert.False(Directory.Exists(carpeta));
            return;
        }
        var quedan = Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories).Select(a => Path.GetRelativePath(carpeta, a));
        // Without borrarDatos, exactly the data files remain, nested paths included.
        Assert.Equal(datos.Order(), quedan.Order());
        // Conservados lists top-level names, and the logs folder counts as one entry rather than
        // as its file.
        Assert.Equal(["appsettings.json", "appsettings.json.bak-20260101000000", "licencia.lic", "logs", "mapeo-slots.json"], r.Conservados.Order());
    }
}
