/*
 * NivelDeSalud has four values, and Iniciando is its default zero value.
 */
namespace CybeTia.Services;

public enum NivelDeSalud { Iniciando, Operativo, Degradado, Error }
