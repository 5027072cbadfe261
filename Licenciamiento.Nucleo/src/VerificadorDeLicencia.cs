using System;
using System.IO;
using System.Security.Cryptography;

namespace Licenciamiento.Nucleo;

/// <summary>
/// Verifica un contenedor de licencia contra un módulo.
/// Las reglas son fijas y se aplican en orden:
/// 1. El archivo no existe: rechaza
/// 2. El archivo no se puede leer: rechaza
/// 3. Contenedor roto o firma inválida: rechaza
/// 4. Huella que no coincide con la de esta máquina: rechaza
/// 5. Licencia vencida: rechaza
/// 6. Módulo no habilitado: rechaza
/// </summary>
public sealed class VerificadorDeLicencia
{
    private readonly Func<RSA> _clavePublica;
    private readonly Func<DateTimeOffset> _ahora;
    private readonly Func<string?>? _slcActual; // SLC XProtect (advertencia)

    /// <summary>Proveedores opcionales: clave pública, reloj <c>ahora</c> y
    /// <c>slcActual</c>, que entrega el SLC de XProtect actual.</summary>
    public VerificadorDeLicencia(Func<RSA>? clavePublica = null, Func<DateTimeOffset>? ahora = null,
        Func<string?>? slcActual = null)
    {
        _clavePublica = clavePublica ?? ClavePublicaDelFabricante.Crear;
        _ahora = ahora ?? (() => DateTimeOffset.UtcNow);
        _slcActual = slcActual;
    }

    /// <summary>Valida el archivo en <c>rutaDelArchivo</c> y lo comprueba con <c>modulo</c>.</summary>
    public ResultadoDeValidacion Validar(string rutaDelArchivo, string modulo)
    {
        // Computed first so every rejection, even a missing file, reports this machine's hash for
        // requesting a new license.
        string huella = HuellaDeMaquina.Calcular().Huella;

        if (!File.Exists(rutaDelArchivo))
            return ResultadoDeValidacion.Rechazo(MotivoDeRechazo.ArchivoNoEncontrado,
                $"No se encontro el archivo de licencia en '{rutaDelArchivo}'.", huella);

        string texto;
        // Trim drops surrounding whitespace and newlines that editors or copy and paste may add
        // around the container.
        try { texto = File.ReadAllText(rutaDelArchivo).Trim(); }
        catch (Exception ex)
        {
            return ResultadoDeValidacion.Rechazo(MotivoDeRechazo.FormatoInvalido,
                $"No se pudo leer la licencia: {ex.Message}", huella);
        }

        RSA clave;
        try { clave = _clavePublica(); }
        catch (Exception ex)
        {
            return ResultadoDeValidacion.Rechazo(MotivoDeRechazo.FirmaInvalida,
                $"No se pudo cargar la clave publica del fabricante: {ex.Message}", huella);
        }

        try
        {
            // Contenedor roto o firma inválida: rechazo inmediato; no depende de la huella.
            if (!FormatoDeLicencia.Deserializar(texto, clave, out Licencia lic) || lic is null)
                return ResultadoDeValidacion.Rechazo(MotivoDeRechazo.FirmaInvalida,
                    "La firma de la licencia no es valida o el archivo esta corrupto.", huella);

            // Firma válida, pero emitida para otra máquina.
            if (!string.Equals(lic.Huella, huella, StringComparison.OrdinalIgnoreCase))
                return ResultadoDeValidacion.Rechazo(MotivoDeRechazo.HuellaNoCoincide,
                    "La licencia fue emitida para otro servidor. Solicite una licencia nueva con la huella de esta maquina.",
                    huella, lic);

            // Compared as absolute instants, so the offset inside the license does not matter; the
            // injectable clock allows tests.
            if (lic.Vence is { } vence && _ahora() > vence)
                return ResultadoDeValidacion.Rechazo(MotivoDeRechazo.Vencida,
                    $"La licencia vencio el {vence:yyyy-MM-dd}.", huella, lic);

            // Checked last, so an expired license reports Vencida even if the module is also
            // missing.
            if (!lic.HabilitaModulo(modulo))
                return ResultadoDeValidacion.Rechazo(MotivoDeRechazo.ModuloNoHabilitado,
                    $"La licencia no habilita el modulo '{modulo}'.", huella, lic);

            string? advertencia = null;
            // The check runs only when both a provider and a stored value exist; a blank current
            // value never warns.
            if (_slcActual is not null && !string.IsNullOrWhiteSpace(lic.SlcObservado))
            {
                string? actual = _slcActual();
                if (!string.IsNullOrWhiteSpace(actual) &&
                    !string.Equals(actual, lic.SlcObservado, StringComparison.OrdinalIgnoreCase))
                    advertencia = $"El SLC de XProtect ({actual}) no coincide con el observado al emitir " +
                                  $"({lic.SlcObservado}). Puede ser una migracion de licencia o una copia.";
            }

            // Reached only after signature, hash, expiry and module all pass.
            return new ResultadoDeValidacion
            {
                EsValida = true,
                Motivo = MotivoDeRechazo.Ninguno,
                Detalle = "Licencia valida.",
                Licencia = lic,
                HuellaActual = huella,
                Advertencia = advertencia
            };
        }
        finally { clave?.Dispose(); }
    }
}
