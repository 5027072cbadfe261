/*
 * Builds the two status rows of the bridge tab: the management server, whose host comes from the
 * VMS URI and whose state comes from inventory health, and the event server, whose state comes
 * from the sink's pause flag and last contact. Each row carries its address, whether it is on this
 * machine, a state word and a detail text that uses Hace for elapsed time.
 */
namespace CybeTia.Services;

/// <summary>Cómo acabó cada servidor del puente, en las palabras de la pestaña «Puente».</summary>
public sealed record EstadoDeServidor(string Direccion, bool Local, string Estado, string Detalle);

/// <summary>Los dos servidores que intercambian eventos de esta integración.</summary>
public sealed record EstadoDeServidores(
    EstadoDeServidor Management,
    EstadoDeServidor EventServer);

public static class EstadosDeServidores
{
    public static EstadoDeServidores Armar(
        SaludDelPuente salud,
        AnalyticsEventSink sink,
        OpcionesMipHelper mip,
        OpcionesEventServer evt,
        DateTimeOffset ahora)
    {
        var host = UbicacionDeServidor.HostDe(mip.UriDelVms);

        // InventarioOk is nullable, and null (no read yet) falls to the discard arm. A missing
        // last-read time leaves a trailing space that Trim removes.
        var management = new EstadoDeServidor(
            host,
            UbicacionDeServidor.EsLocal(host),
            salud.InventarioOk switch
            {
                true => "ok",
                false => "error",
                _ => "desconocido",
            },
            salud.InventarioOk switch
            {
                true => $"Inventario leído {(salud.UltimoInventarioOk is null ? "" : $"hace {Hace(ahora - salud.UltimoInventarioOk.Value)}")}".Trim(),
                false => "No se pudo leer el inventario de XProtect",
                _ => "Todavía no se leyó el inventario",
            });

        var direccion = $"{evt.Host}:{evt.Puerto}";
        // The pause check comes first, so a paused sink shows "error" even after earlier
        // successful contacts.
        var eventos = sink.EnPausa
            ? new EstadoDeServidor(direccion, UbicacionDeServidor.EsLocal(evt.Host), "error",
                "No acepta conexiones: se descartan los eventos")
            : sink.UltimoContacto is { } t
                ? new EstadoDeServidor(direccion, UbicacionDeServidor.EsLocal(evt.Host), "ok",
                    $"Última conexión hace {Hace(ahora - t)}")
                : new EstadoDeServidor(direccion, UbicacionDeServidor.EsLocal(evt.Host), "desconocido",
                    "Todavía no se envió ningún evento");

        return new EstadoDeServidores(management, eventos);
    }

    /// <summary>
    /// Values are truncated, not rounded: 90 s gives "1 min". A negative span also gives
    /// "instantes".
    /// </summary>
    internal static string Hace(TimeSpan t) =>
        t.TotalSeconds < 5 ? "instantes"
        : t.TotalMinutes < 1 ? $"{(int)t.TotalSeconds} s"
        : t.TotalHours < 1 ? $"{(int)t.TotalMinutes} min"
        : $"{(int)t.TotalHours} h";
}
