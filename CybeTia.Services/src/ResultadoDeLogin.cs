/*
 * ResultadoDeLogin has six values, and Ok is its default zero value.
 */
namespace CybeTia.Services;

public enum ResultadoDeLogin { Ok, Rechazado, Bloqueado, SinServidor, SinUsuarioConfigurado, NoPermitido }
