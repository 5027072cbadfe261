/*
 * Holds a test result: a connection flag, a message and two counts that default to zero.
 */
namespace CybeTia.Instalador.Nucleo;

public sealed record ResultadoDePrueba(bool Conecto, string Mensaje, int Hardware = 0, int Camaras = 0);
