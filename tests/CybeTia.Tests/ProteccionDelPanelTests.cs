/*
 * Table-tests ProteccionDelPanel.Evaluar, which maps a request to a verdict. Its inputs are the
 * source and destination addresses, the Host header, the method, a header-present flag, the
 * local-only flag, the server name "SERVIDOR" and whether a session exists.
 */
using System.Net;
using CybeTia.Services;

namespace CybeTia.Tests;

public sealed class ProteccionDelPanelTests
{
    /// <summary>
    /// Each row shows one rule. An IPv4-mapped IPv6 source matches its IPv4 destination. The bare
    /// server name is accepted as Host, but a longer name starting with it is not. A POST needs the
    /// header even locally. Another machine is refused in local-only mode, needs a session
    /// otherwise, and still needs the header to POST.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", "127.0.0.1", "localhost", "GET", false, true, false, VeredictoDelPanel.Permitido)]
    [InlineData("::ffff:10.1.2.3", "10.1.2.3", "SERVIDOR", "GET", false, true, false, VeredictoDelPanel.Permitido)]
    [InlineData("127.0.0.1", "127.0.0.1", "panel.ejemplo.com", "GET", false, true, false, VeredictoDelPanel.HostNoPermitido)]
    [InlineData("127.0.0.1", "127.0.0.1", "SERVIDOR.ejemplo.com", "GET", false, true, false, VeredictoDelPanel.HostNoPermitido)]
    [InlineData("127.0.0.1", "127.0.0.1", "localhost", "POST", false, true, false, VeredictoDelPanel.FaltaEncabezado)]
    [InlineData("10.1.2.4", "10.1.2.3", "10.1.2.3", "GET", false, true, true, VeredictoDelPanel.OtroEquipo)]
    [InlineData("10.1.2.4", "10.1.2.3", "panel.ejemplo.com", "GET", false, false, false, VeredictoDelPanel.RequiereLogin)]
    [InlineData("10.1.2.4", "10.1.2.3", "panel.ejemplo.com", "POST", false, false, true, VeredictoDelPanel.FaltaEncabezado)]
    [InlineData("10.1.2.4", "10.1.2.3", "panel.ejemplo.com", "POST", true, false, true, VeredictoDelPanel.Permitido)]
    public void Evaluar(string origen, string destino, string host, string metodo, bool encabezado, bool soloLocal, bool sesion, VeredictoDelPanel esperado)
    {
        Assert.Equal(esperado, ProteccionDelPanel.Evaluar(IPAddress.Parse(origen), IPAddress.Parse(destino), host, metodo, encabezado, soloLocal, "SERVIDOR", sesion));
    }

    [Fact]
    public void SinDireccionDeOrigenNoEsEsteEquipo()
    {
        // A null source address counts as another machine, not as local. The session argument is
        // omitted here.
        Assert.Equal(VeredictoDelPanel.OtroEquipo, ProteccionDelPanel.Evaluar(null, IPAddress.Loopback, "localhost", "GET", false, true, "SERVIDOR"));
    }
}
