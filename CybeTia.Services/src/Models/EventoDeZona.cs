namespace CybeTia.Models;

/// <summary>Un cambio de estado de un area o linea: <c>Activo</c> true al empezar, false al terminar.</summary>
public sealed record EventoDeZona(Deteccion Deteccion, int IndiceEnCamara, bool Activo, DateTimeOffset Momento);
