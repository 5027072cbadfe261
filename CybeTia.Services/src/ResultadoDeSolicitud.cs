/*
 * ResultadoDeSolicitud has four values, and Aceptada is its default zero value.
 */
namespace CybeTia.Services;

public enum ResultadoDeSolicitud { Aceptada, YaEnCurso, SinConexion, NoExiste }
