namespace CybeTia.Services;

/// <summary>
/// Estado de salud del puente. Reune la fase de arranque, los tipos de evento y el inventario de XProtect, y con
/// el estado de cada camara calcula una instantanea inmutable.
/// </summary>
/// <remarks>
/// <para>
/// Los avisos se derivan al vuelo en cada instantanea: no se guardan, asi no hay nada que puedan dejar obsoleto.
/// </para>
/// <para><b>Durante el arranque:</b> hasta que todas las camaras han conectado o fallado, el estado es "iniciando"
/// con su progreso, y no un error por las camaras que aun no estan en linea.</para>
/// </remarks>
public sealed class SaludDelPuente
{
    private readonly TimeProvider _reloj;
    private readonly object _candado = new();
    /// <summary>
    /// The phase only moves forward, so the order of the FaseDeArranque values sets the order of
    /// start-up.
    /// </summary>
    private FaseDeArranque _fase = FaseDeArranque.Preparando;
    /// <summary>
    /// This starts true so no event-type warning appears before setup has reported.
    /// </summary>
    private bool _tiposOk = true;
    /// <summary>
    /// A null value means no inventory read has happened yet. Only an explicit false adds a warning
    /// or can end start-up.
    /// </summary>
    private bool? _inventarioOk;

    /// <summary>
    /// Once this is true it stays true. Later calls to IniciarFase are then ignored, and start-up
    /// is never shown again.
    /// </summary>
    private bool _arranqueCompleto;
    private DateTimeOffset? _ultimoInventarioOk;

    /// <param name="reloj">Para las pruebas; en produccin la hora del sistema.</param>
    public SaludDelPuente(TimeProvider? reloj = null)
    {
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <summary>Avanza la fase de arranque (no retrocede, y la fase Listo es definitiva).</summary>
    public void IniciarFase(FaseDeArranque fase)
    {
        lock (_candado)
        {
            // A phase equal to or lower than the current one is dropped, so a late or repeated
            // call cannot move progress back.
            if (!_arranqueCompleto && fase > _fase)
            {
                _fase = fase;
            }
        }
    }

    /// <summary>Anota si los tipos de evento analtico quedaron creados y accesibles.</summary>
    public void TiposDeEventoListos(bool ok)
    {
        lock (_candado)
        {
            _tiposOk = ok;
        }
    }

    /// <summary>Anota el resultado de la ltima lectura del inventario de XProtect.</summary>
    public void InventarioObtenido(bool ok)
    {
        lock (_candado)
        {
            _inventarioOk = ok;
            if (ok)
            {
                _ultimoInventarioOk = _reloj.GetUtcNow();
            }
        }
    }

    /// <summary>ltimo resultado de la lectura del inventario; <c>null</c> si no hubo todavia ninguna.</summary>
    public bool? InventarioOk
    {
        get
        {
            lock (_candado) return _inventarioOk;
        }
    }

    /// <summary>Cundo fue la ltima lectura correcta del inventario; <c>null</c> si no hubo aun ninguna.</summary>
    public DateTimeOffset? UltimoInventarioOk
    {
        get
        {
            lock (_candado) return _ultimoInventarioOk;
        }
    }

    /// <summary>Calcula la instantnea de salud a partir del estado empujado y de la pausa del monitor de eventos.</summary>
    public InstantaneaDeSalud Instantanea(
        IReadOnlyCollection<EstadoDeCamara> camaras,
        bool eventServerEnPausa,
        DateTimeOffset? pausadoHasta)
    {
        // Stopped cameras are left out of every count, including the total the progress is
        // measured against.
        var total = camaras.Count(c => c.Estado != EstadoCamara.Detenida);
        var enLinea = camaras.Count(c => c.Estado == EstadoCamara.EnLinea);
        var sinConexion = camaras.Count(SinConexion);
        // A camera that is online but has consecutive errors is counted in both enLinea and
        // sinConexion, yet only once here.
        var resueltas = camaras.Count(c => c.Estado == EstadoCamara.EnLinea || SinConexion(c));

        // El arranque termina cuando todas las camaras han conectado o fallado: desde entonces cuenta el estado
        // real, y lo que dure una caida no vuelve a la fase inicial.
        lock (_candado)
        {
            // Start-up can only end from ConectandoCamaras. With no cameras, 0 >= 0 ends it on the
            // first snapshot in that phase.
            if (!_arranqueCompleto && _fase == FaseDeArranque.ConectandoCamaras && resueltas >= total)
            {
                _fase = FaseDeArranque.Listo;
            }

            // This also covers Listo being set directly through IniciarFase.
            if (_fase == FaseDeArranque.Listo)
            {
                _arranqueCompleto = true;
            }

            var problemas = new List<string>();

            if (!_tiposOk)
            {
                problemas.Add("No se pudieron crear los tipos de evento analitico en XProtect.");
            }

            // A failed read still leaves the known cameras in use, so the message depends on
            // whether any are left.
            if (_inventarioOk == false)
            {
                problemas.Add(total > 0
                    ? "No se pudo leer el inventario de XProtect: se siguen usando las camaras ya conocidas."
                    : "No se pudo leer el inventario de XProtect.");
            }

            if (eventServerEnPausa)
            {
                problemas.Add(pausadoHasta is { } hasta
                    ? $"El Event Server no acepta conexiones: se descartan los eventos (reintento a las {hasta.ToLocalTime():HH:mm:ss})."
                    : "El Event Server no acepta conexiones: se descartan los eventos.");
            }

            if (sinConexion > 0)
            {
                problemas.Add($"{sinConexion} de {total} camaras sin conexion.");
            }

            // This only applies after start-up and after an inventory read that succeeded but
            // produced no cameras.
            if (_arranqueCompleto && total == 0 && _inventarioOk == true)
            {
                problemas.Add("XProtect no tiene camaras Elmebex con credenciales legibles.");
            }

            // Arrancando: mientras no haya una pasada completa y el inventario no haya fallado.
            if (!_arranqueCompleto && _inventarioOk != false)
            {
                (string resumen, int progreso) = _fase switch
                {
                    FaseDeArranque.Preparando or FaseDeArranque.TiposDeEvento => ("Preparando los tipos de evento en XProtect", 5),
                    FaseDeArranque.Inventario => ("Leyendo el inventario de camaras de XProtect", 20),
                    _ => ($"Conectando camaras: {resueltas} de {total}", total == 0 ? 30 : 30 + (70 * resueltas / total)),
                };

                return new InstantaneaDeSalud(
                    NivelDeSalud.Iniciando, resumen, _fase, progreso,
                    total, enLinea, problemas, _reloj.GetUtcNow());
            }

            // Any one of these is an error: a paused Event Server, no camera online after start-up
            // with cameras present, or a failed inventory with nothing known. Pause takes priority
            // in the reason shown.
            if (eventServerEnPausa || (_arranqueCompleto && total > 0 && enLinea == 0) || (_inventarioOk == false && total == 0))
            {
                var razon = eventServerEnPausa ? "El Event Server no recibe eventos" : total > 0 ? "Ninguna camara conectada" : "Sin inventario de XProtect";
                return new InstantaneaDeSalud(
                    NivelDeSalud.Error, razon, _fase, null,
                    total, enLinea, problemas, _reloj.GetUtcNow());
            }

            if (problemas.Count > 0)
            {
                // When the only problem is disconnected cameras, the summary gives the counts.
                // Otherwise it uses the first problem without its final period.
                return new InstantaneaDeSalud(
                    NivelDeSalud.Degradado,
                    sinConexion > 0 && problemas.Count == 1
                        ? $"{enLinea} de {total} camaras en linea"
                        : problemas[0].TrimEnd('.'),
                    _fase, null, total, enLinea, problemas, _reloj.GetUtcNow());
            }

            return new InstantaneaDeSalud(
                NivelDeSalud.Operativo, $"Operativo: {enLinea} camaras en linea",
                _fase, null, total, enLinea, problemas, _reloj.GetUtcNow());
        }

        // Stopped cameras never count here. Any consecutive error counts a camera as disconnected,
        // whatever its state.
        static bool SinConexion(EstadoDeCamara c) =>
            c.Estado != EstadoCamara.Detenida
            && (c.Estado is EstadoCamara.Reconectando or EstadoCamara.SinConexion || c.ErroresSeguidos > 0);
    }
}
