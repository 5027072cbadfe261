namespace CybeTia.Services;

/// <summary>POST /api/zona/grupo: grupo 1 a 5, o 0 para quitarlo.</summary>
public sealed record AsignacionDeGrupo(string CamaraId, string Espacio, int IndiceEnCamara, int Grupo);
