/*
 * Checks how SaludDelPuente turns its inputs into a health level, phase, progress percentage,
 * summary and problem list through Instantanea. The inputs are startup phases, inventory and
 * event-type results, camera states, and the event server's pause flag and end time.
 */
using CybeTia.Services;

namespace CybeTia.Tests;

public sealed class SaludDelPuenteTests
{
    private static EstadoDeCamara Camara(string id, EstadoCamara estado) => new() { CamaraId = id, Nombre = id, Ip = "127.0.0.1", Estado = estado };

    [Fact]
    public void ElArranqueAvanzaEnOrdenYTerminaCuandoTodasLasCamarasResolvieron()
    {
        var salud = new SaludDelPuente(new RelojFijo());
        salud.IniciarFase(FaseDeArranque.TiposDeEvento);
        salud.TiposDeEventoListos(true);
        salud.IniciarFase(FaseDeArranque.Inventario);
        salud.InventarioObtenido(true);
        salud.IniciarFase(FaseDeArranque.ConectandoCamaras);
        // Asking for Inventario after ConectandoCamaras does not move the phase back; the
        // snapshots still report ConectandoCamaras.
        salud.IniciarFase(FaseDeArranque.Inventario);

        // With one of two cameras online while connecting, progress is 65. Once both are online,
        // the snapshot itself moves to Listo and Operativo.
        var conectando = salud.Instantanea([Camara("a", EstadoCamara.EnLinea), Camara("b", EstadoCamara.Conectando)], false, null);
        var listo = salud.Instantanea([Camara("a", EstadoCamara.EnLinea), Camara("b", EstadoCamara.EnLinea)], false, null);

        Assert.Equal((NivelDeSalud.Iniciando, FaseDeArranque.ConectandoCamaras, 65), (conectando.Nivel, conectando.Fase, conectando.Progreso!.Value));
        Assert.Equal((NivelDeSalud.Operativo, FaseDeArranque.Listo), (listo.Nivel, listo.Fase));
    }

    [Fact]
    public void TrasElArranqueUnaCamaraCaidaDegradaYNingunaEnLineaEsError()
    {
        var salud = new SaludDelPuente(new RelojFijo());
        salud.InventarioObtenido(true);
        salud.IniciarFase(FaseDeArranque.ConectandoCamaras);
        // A snapshot with every camera online ends startup, so the later snapshots are judged as
        // running.
        salud.Instantanea([Camara("a", EstadoCamara.EnLinea), Camara("b", EstadoCamara.EnLinea)], false, null);

        var una = salud.Instantanea([Camara("a", EstadoCamara.EnLinea), Camara("b", EstadoCamara.Reconectando)], false, null);
        var ninguna = salud.Instantanea([Camara("a", EstadoCamara.ErrorPersistente), Camara("b", EstadoCamara.Reconectando)], false, null);

        // After startup, one camera down gives Degradado with a count summary, and none online
        // gives Error.
        Assert.Equal((NivelDeSalud.Degradado, "1 de 2 camaras en linea"), (una.Nivel, una.Resumen));
        Assert.Equal((NivelDeSalud.Error, "Ninguna camara conectada"), (ninguna.Nivel, ninguna.Resumen));
    }

    [Fact]
    public void UnEventServerEnPausaEsErrorAunConTodoEnLinea()
    {
        var salud = new SaludDelPuente(new RelojFijo());
        salud.InventarioObtenido(true);
        salud.IniciarFase(FaseDeArranque.Listo);

        // The pause flag with its end time makes the level Error even though every camera is
        // online.
        var s = salud.Instantanea([Camara("a", EstadoCamara.EnLinea)], true, DateTimeOffset.UtcNow.AddSeconds(30));

        Assert.Equal((NivelDeSalud.Error, "El Event Server no recibe eventos"), (s.Nivel, s.Resumen));
        Assert.Contains(s.Problemas, p => p.StartsWith("El Event Server no acepta conexiones"));
    }

    [Fact]
    public void UnInventarioFallidoSinCamarasConocidasEsErrorYaDuranteElArranque()
    {
        var salud = new SaludDelPuente(new RelojFijo());
        salud.IniciarFase(FaseDeArranque.Inventario);
        salud.InventarioObtenido(false);
        // Both failures count as problems, giving two, and with no known cameras the level is
        // already Error before startup ends.
        salud.TiposDeEventoListos(false);

        var s = salud.Instantanea([], false, null);

        Assert.Equal((NivelDeSalud.Error, "Sin inventario de XProtect", 2), (s.Nivel, s.Resumen, s.Problemas.Count));
    }
}
