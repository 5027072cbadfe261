/*
 * Checks four things: that installer options survive a write to appsettings JSON and a read back,
 * that merging keeps the operator's values, how the helper's raw output becomes a pass or fail
 * message for the operator, and how the machine's addresses are ordered. The tests call static
 * helpers directly with literal inputs. The only shared resource is the temporary folder that the
 * process test creates and removes itself.
 */
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;

namespace CybeTia.Instalador.Nucleo.Tests;

public sealed class ConfiguracionYRedTests
{
    [Fact]
    public void LoQueSeEscribeEnAppsettingsSeVuelveALeer()
    {
        // Every field gets a distinct value. The user name carries surrounding spaces and the
        // password mixes '+', '&' and a non-ASCII letter, so both trimming and JSON escaping are
        // exercised.
        var opciones = new OpcionesDeInstalacion
        {
            PuertoDelPanel = 9443, PanelAccesibleDesdeLaRed = true,
            HostDelEventServer = "es.example", PuertoDelEventServer = 9091, EventServerConTls = true,
            UriDelVms = "https://vms.example", UsuarioDelVms = " operador ", PasswordDelVms = "c+a&ñ", PermitirHttp = true,
        };
        // The existing file is not strict JSON: it has a comment and a trailing comma. Actualizar
        // must accept both and still keep the operator's Logging section.
        const string existente = """
            { // comentario del operador
              "Logging": { "Nivel": "Information" }, "Urls": "https://localhost:8099", "Panel": 3,
            }
            """;

        var json = ConfiguradorDeAppsettings.Actualizar(existente, opciones);

        Assert.Equal("Information", (string?)JsonNode.Parse(json)!["Logging"]?["Nivel"]);
        Assert.Contains("\"c+a&ñ\"", json);
        var leidas = new OpcionesDeInstalacion();
        // Reading back into a fresh options object. The next assertion expects the user name
        // trimmed to "operador", while the password keeps its exact text.
        ConfiguradorDeAppsettings.LeerOpciones(json, leidas);
        Assert.Equal((9443, true, "es.example", 9091, true, "https://vms.example", "operador", "c+a&ñ", true),
            (leidas.PuertoDelPanel, leidas.PanelAccesibleDesdeLaRed, leidas.HostDelEventServer, leidas.PuertoDelEventServer,
             leidas.EventServerConTls, leidas.UriDelVms, leidas.UsuarioDelVms, leidas.PasswordDelVms, leidas.PermitirHttp));
        // GuardaContrasena is expected to be true while the written JSON holds a password.
        Assert.True(ConfiguradorDeAppsettings.GuardaContrasena(json));

        // De vuelta a la identidad de Windows, la contraseña sale del archivo.
        opciones.UsuarioDelVms = "";
        // After the user name is cleared, Actualizar is run on the already written JSON. The
        // password must be dropped from the result, so GuardaContrasena turns false.
        Assert.False(ConfiguradorDeAppsettings.GuardaContrasena(ConfiguradorDeAppsettings.Actualizar(json, opciones)));
    }

    [Fact]
    public void CombinarSoloSumaLasClavesQueFaltan()
    {
        // The first argument is the existing file and the second is the package. Existing values
        // win: A stays 1 and S:X stays "operador". "Escalar" is a scalar here but an object in the
        // package, and the scalar 5 is kept without adding Z under it.
        var r = ConfiguradorDeAppsettings.ConservarExistente(
            """{ "A": 1, "S": { "X": "operador" }, "Escalar": 5 }""",
            """{ "A": 2, "S": { "X": "paquete", "Y": true }, "Escalar": { "Z": 1 }, "N": [1] }""");

        // Added keys are reported as colon-joined paths, in the order the package lists them.
        Assert.Equal(["S:Y", "N"], r.ClavesAgregadas);
        var raiz = JsonNode.Parse(r.Json)!;
        Assert.Equal((1, "operador", true, 5, 1), ((int)raiz["A"]!, (string?)raiz["S"]!["X"], (bool)raiz["S"]!["Y"]!, (int)raiz["Escalar"]!, raiz["N"]!.AsArray().Count));
    }

    /// <summary>
    /// Each row gives the raw helper output, the expected Conecto value and a fragment expected in
    /// the message. Text before the JSON must be skipped, and a missing or broken JSON fails. An
    /// empty hardware array still counts as connected. The last row totals 2 hardware entries and 2
    /// + 1 = 3 cameras.
    /// </summary>
    [Theory]
    [InlineData("sin json", false, "La prueba no devolvió ningún resultado")]
    [InlineData("{roto", false, "resultado ilegible")]
    [InlineData("conectando...\n{\"error\":\"VMO61008: no sufficient permissions\"}", false, "rechaza al usuario por falta de permisos")]
    [InlineData("{\"error\":\"x\",\"tipo\":\"ServerNotFoundMIPException\"}", false, "marcá «Permitir conexión sin cifrar (http)»")]
    [InlineData("{\"error\":\"The credentials are Invalid\"}", false, "usuario básico de Milestone, sin dominio")]
    [InlineData("{\"error\":\"otra cosa\"}", false, "XProtect respondió: otra cosa")]
    [InlineData("{\"hardware\":[]}", true, "no ve ningún hardware Elmebex")]
    [InlineData("{\"hardware\":[{\"camaras\":[1,2]},{\"camaras\":[3]}]}", true, "Conexión correcta: 2 hardware Elmebex y 3 cámaras visibles.")]
    public void ElResultadoDeLaPruebaSeTraduceParaElOperador(string salida, bool conecto, string mensaje)
    {
        var r = ProbadorDeXProtect.Interpretar(salida, new OpcionesDeInstalacion { UriDelVms = "http://vms", UsuarioDelVms = "op" });

        Assert.Equal(conecto, r.Conecto);
        // Contains rather than Equal, so messages may carry extra wording around the expected
        // fragment.
        Assert.Contains(mensaje, r.Mensaje);
    }

    [Fact]
    public async Task LaPruebaLeeElResultadoAunqueElAsistenteMipLleneStderr()
    {
        // Un asistente MIP que escribe más avisos por stderr de los que entran en el búfer de la tubería.
        var carpeta = Directory.CreateTempSubdirectory("miphelper-").FullName;
        var sidecar = Path.Combine(carpeta, "MipHelper.exe");
        // The script writes 200000 bytes to stderr before printing its JSON to stdout. If stderr
        // were not drained while the process ran, the child would block on a full pipe and the
        // probe would hit its 30-second limit.
        File.WriteAllText(sidecar, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\necho '{\"hardware\":[{\"camaras\":[1]}]}'\n");
        // Execute permission is set explicitly because WriteAllText creates a non-executable file
        // and the script is started as a program.
        File.SetUnixFileMode(sidecar, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var r = await ProbadorDeXProtect.ProbarAsync(sidecar,
                new OpcionesDeInstalacion { UriDelVms = "http://vms", UsuarioDelVms = "op" }, TimeSpan.FromSeconds(30));

            // Hardware counts the entries in the "hardware" array, which is one here.
            Assert.Equal((true, 1), (r.Conecto, r.Hardware));
        }
        finally
        {
            Directory.Delete(carpeta, recursive: true);
        }
    }

    [Fact]
    public void LasDireccionesVanDeLaEthernetFisicaConGatewayALosNombres()
    {
        // Each entry gives a name, a type, two flags and its addresses. The interface whose first
        // flag is false, and the loopback one, contribute nothing to the expected list.
        InterfazDeRed[] interfaces =
        [
            new("Hyper-V Virtual Ethernet Adapter vEthernet", NetworkInterfaceType.Ethernet, true, true, ["172.20.0.1"]),
            new("Intel Wireless", NetworkInterfaceType.Wireless80211, true, false, ["192.168.1.20"]),
            new("Intel Ethernet", NetworkInterfaceType.Ethernet, true, false, ["10.0.0.6"]),
            new("Realtek Ethernet", NetworkInterfaceType.Ethernet, true, true, ["169.254.3.3", "10.0.0.5"]),
            new("Apagada", NetworkInterfaceType.Ethernet, false, true, ["10.9.9.9"]),
            new("Loopback", NetworkInterfaceType.Loopback, true, false, ["127.0.0.1"]),
        ];

        // The strings after the interfaces are name candidates: a full name, an empty one, and the
        // same short name in two cases.
        var direcciones = DireccionesDelEquipo.Ordenar(interfaces, "srv01.dominio.example", "", "SRV01", "srv01");

        Assert.Equal(["10.0.0.5", "10.0.0.6", "192.168.1.20", "172.20.0.1", "srv01.dominio.example", "SRV01"], direcciones);
    }
}
