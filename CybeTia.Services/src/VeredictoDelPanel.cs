/*
 * VeredictoDelPanel has five values, and Permitido is its default zero value.
 */
namespace CybeTia.Services;

public enum VeredictoDelPanel { Permitido, OtroEquipo, HostNoPermitido, RequiereLogin, FaltaEncabezado }
