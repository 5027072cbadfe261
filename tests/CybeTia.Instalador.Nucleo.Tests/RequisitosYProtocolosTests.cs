/*
 * Checks prerequisites and protocol choice with in-memory versions of ISistema and
 * SondeoDeProtocolos, both keyed by "host:port" strings. Verificar writes empty package files into
 * a temporary folder and gets back three requirements in a fixed order: management server, event
 * server and package. A local service counts if it is running, while a remote one counts only if
 * its port answers. The protocol tests check that endpoints offering TLS are upgraded, that remote
 * plain-only endpoints are listed for confirmation, and that the real probe gives up within a time
 * bound.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CybeTia.Instalador.Nucleo.Tests;

public sealed class RequisitosYProtocolosTests : IDisposable
{
    private readonly string _paquete = Directory.CreateTempSubdirectory("paquete-").FullName;

    public void Dispose() => Directory.Delete(_paquete, recursive: true);

    /// <summary>
    /// abiertos lists the host:port pairs that answer. Services missing from the dictionary report
    /// NoInstalado, and the machine's only address is 10.0.0.5.
    /// </summary>
    private sealed class SistemaDePrueba(params string[] abiertos) : ISistema
    {
        public Dictionary<string, EstadoDeServicio> Servicios { get; } = [];
        public EstadoDeServicio EstadoDelServicio(string nombre) => Servicios.GetValueOrDefault(nombre, EstadoDeServicio.NoInstalado);
        public bool Responde(string host, int puerto) => abiertos.Contains($"{host}:{puerto}");
        public IReadOnlyList<string> DireccionesPropias() => ["10.0.0.5"];
    }

    /// <summary>
    /// Only whether a file exists matters, since every file is written empty.
    /// </summary>
    private static readonly string[] PaqueteCompleto = ["CybeTia.exe", "appsettings.json", Path.Combine("MipHelper", "MipHelper.exe")];

    private IReadOnlyList<Requisito> Verificar(SistemaDePrueba sistema, string uriDelVms, string hostDelEventServer, string[]? paquete = null)
    {
        // Files are added but never removed, so later calls in the same test still find earlier
        // files.
        foreach (var archivo in paquete ?? PaqueteCompleto)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_paquete, archivo))!);
            File.WriteAllText(Path.Combine(_paquete, archivo), "");
        }
        // The event server port is fixed at 9090, so expected details quote host:9090.
        var opciones = new OpcionesDeInstalacion { UriDelVms = uriDelVms, HostDelEventServer = hostDelEventServer, PuertoDelEventServer = 9090 };
        return new VerificadorDeRequisitos(sistema).Verificar(opciones, _paquete);
    }

    [Fact]
    public void EnEsteServidorCuentaElServicioEnEjecucionOElPuertoQueResponde()
    {
        var sistema = new SistemaDePrueba("10.0.0.5:9090");
        sistema.Servicios[Producto.ServicioManagementServer] = EstadoDeServicio.Corriendo;

        var r = Verificar(sistema, "http://localhost", "10.0.0.5");

        Assert.Equal([EstadoDeRequisito.Cumple, EstadoDeRequisito.Cumple, EstadoDeRequisito.Cumple], r.Select(q => q.Estado));
        Assert.Equal("Instalado y en ejecución en este servidor.", r[0].Detalle);
        Assert.Equal("Responde en 10.0.0.5:9090.", r[1].Detalle);
        Assert.True(VerificadorDeRequisitos.PuedeContinuar(r));

        // Detenido y sin nada en el puerto: bloquea, y el nombre dice Milestone (la página lo busca).
        sistema.Servicios[Producto.ServicioEventServer] = EstadoDeServicio.Detenido;
        // The event server is local and stopped, and localhost:9090 is not in abiertos, so the
        // requirement blocks.
        var detenido = Verificar(sistema, "http://localhost", "localhost")[1];
        Assert.True(detenido.Bloquea);
        Assert.Contains("Milestone", detenido.Nombre);
        Assert.StartsWith("Está instalado en este servidor pero no en ejecución (Detenido).", detenido.Detalle);
    }

    [Fact]
    public void EnOtroEquipoCuentaQueResponda()
    {
        // El servicio local no importa si las opciones apuntan a otro equipo.
        var sistema = new SistemaDePrueba("vms.example:8080");
        sistema.Servicios[Producto.ServicioEventServer] = EstadoDeServicio.Corriendo;

        // Both hosts are remote, so the locally running event service is ignored. The port 8080
        // comes from the URI.
        var r = Verificar(sistema, "http://vms.example:8080", "es.example");

        Assert.Equal((EstadoDeRequisito.Cumple, "Responde en vms.example:8080."), (r[0].Estado, r[0].Detalle));
        Assert.Equal(EstadoDeRequisito.Error, r[1].Estado);
        Assert.StartsWith("No responde en es.example:9090.", r[1].Detalle);
        Assert.False(VerificadorDeRequisitos.PuedeContinuar(r));
    }

    [Fact]
    public void LoQueFaltaBloqueaSalvoElAsistenteMip()
    {
        var r = Verificar(new SistemaDePrueba(), "http://localhost", "localhost", ["appsettings.json"]);

        Assert.All(r, q => Assert.True(q.Bloquea));
        // An http URI without a port is checked on port 80.
        Assert.StartsWith("No está instalado en este servidor ni responde en localhost:80.", r[0].Detalle);
        // Only appsettings.json was written, so the executable is missing, and the detail names
        // only that file.
        Assert.Equal($"Al paquete en {_paquete} le falta: CybeTia.exe.", r[2].Detalle);

        // appsettings.json is still in the folder from the first call, so only the helper is
        // missing, which gives a warning and allows continuing.
        var sinMip = Verificar(new SistemaDePrueba("localhost:80", "localhost:9090"), "http://localhost", "localhost", ["CybeTia.exe"]);
        Assert.Equal(EstadoDeRequisito.Advertencia, sinMip[2].Estado);
        Assert.True(VerificadorDeRequisitos.PuedeContinuar(sinMip));

        Directory.Delete(_paquete, recursive: true);
        Assert.StartsWith("No se encontró la carpeta", new VerificadorDeRequisitos(new SistemaDePrueba()).Verificar(new(), _paquete)[2].Detalle);
        // The folder is recreated so that Dispose can delete it.
        Directory.CreateDirectory(_paquete);
    }

    private sealed class SondeoDePrueba(string[] tls, params string[] abiertos) : SondeoDeProtocolos
    {
        public override Task<bool> RespondeAsync(string host, int puerto) =>
            Task.FromResult(abiertos.Contains($"{host}:{puerto}") || tls.Contains($"{host}:{puerto}"));
        public override Task<bool> AdmiteTlsAsync(string host, int puerto) => Task.FromResult(tls.Contains($"{host}:{puerto}"));
    }

    private static OpcionesDeInstalacion Opciones(string uri, string host) =>
        new() { UriDelVms = uri, HostDelEventServer = host, PuertoDelEventServer = 9090 };

    [Fact]
    public async Task LoQueSeOfreceCifradoSeUsaCifrado()
    {
        var opciones = Opciones("http://vms.example/ruta", "es.example");

        // The last argument is the machine's own addresses, so both hosts here are remote.
        var r = await EvaluadorDeProtocolos.EvaluarAsync(opciones, new SondeoDePrueba(["vms.example:443", "es.example:9090"]), ["10.0.0.5"]);
        EvaluadorDeProtocolos.Aplicar(r, opciones);

        Assert.Empty(r.SoloHttp);
        // The URI becomes https with its path kept, because vms.example answers TLS on 443. TLS is
        // also enabled for the event server.
        Assert.Equal(("https://vms.example/ruta", true), (opciones.UriDelVms, opciones.EventServerConTls));
    }

    [Fact]
    public async Task LoQueEnOtroEquipoSoloVaSinCifrarSePregunta()
    {
        var opciones = Opciones("http://vms.example", "es.example");

        var r = await EvaluadorDeProtocolos.EvaluarAsync(opciones, new SondeoDePrueba([], "vms.example:80", "es.example:9090"), ["10.0.0.5"]);
        EvaluadorDeProtocolos.Aplicar(r, opciones);

        // Both remote endpoints answer only without encryption, so they are listed in this format
        // and the options stay on http.
        Assert.Equal(["Management Server: http://vms.example", "Event Server: es.example:9090"], r.SoloHttp);
        var mensaje = EvaluadorDeProtocolos.MensajeDeConfirmacion(r);
        Assert.Contains("• Management Server: http://vms.example", mensaje);
        Assert.Contains("• Event Server: es.example:9090", mensaje);
        Assert.EndsWith("¿Querés continuar con la conexión sin cifrar?", mensaje);
        Assert.Equal(("http://vms.example", false), (opciones.UriDelVms, opciones.EventServerConTls));
    }

    [Fact]
    public async Task LoQueEstaEnEsteEquipoNoSePregunta()
    {
        var opciones = Opciones("http://10.0.0.5", "localhost");

        var r = await EvaluadorDeProtocolos.EvaluarAsync(opciones, new SondeoDePrueba([], "10.0.0.5:80", "localhost:9090"), ["10.0.0.5"]);

        Assert.Empty(r.SoloHttp);
        // Both endpoints are on this machine, so nothing is listed for confirmation and no https
        // URI is proposed.
        Assert.Null(r.UriHttpsDelVms);
    }

    [Fact]
    public async Task ElSondeoNoEsperaMasQueSuLimite()
    {
        // Acepta conexiones y no contesta nada: ni cierra ni saluda TLS.
        var servidor = new TcpListener(IPAddress.Loopback, 0);
        servidor.Start();
        var puerto = ((IPEndPoint)servidor.LocalEndpoint).Port;
        var aceptadas = new List<TcpClient>();
        // Accepted clients are kept in the list so their connections stay open without any reply
        // being sent.
        _ = Task.Run(async () => { while (true) aceptadas.Add(await servidor.AcceptTcpClientAsync()); });
        var sondeo = new SondeoDeProtocolos();
        var reloj = Stopwatch.StartNew();

        Assert.True(await sondeo.RespondeAsync("127.0.0.1", puerto));
        Assert.False(await sondeo.AdmiteTlsAsync("127.0.0.1", puerto));
        // Both probes together take 2 to 8 seconds. The TLS probe waits for a handshake that never
        // comes and stops at its own limit.
        Assert.InRange(reloj.Elapsed, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(8));

        servidor.Stop();
        // After Stop, connection attempts are refused, so the port no longer answers.
        Assert.False(await sondeo.RespondeAsync("127.0.0.1", puerto));
    }
}
