/*
 * ResultadoDeReinicio has four values, and Aceptado is its default zero value.
 */
namespace CybeTia.Services;

public enum ResultadoDeReinicio { Aceptado, Reciente, NoEsServicio, Deshabilitado }
