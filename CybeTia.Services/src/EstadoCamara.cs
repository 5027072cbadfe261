namespace CybeTia.Services;

/// <summary>Estado de la conexion con una camara.</summary>
public enum EstadoCamara { Conectando, EnLinea, Reconectando, ErrorPersistente, SinConexion, Detenida }
