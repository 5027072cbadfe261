namespace CybeTia.Services;

/// <summary>Fases del arranque del puente, en el orden en que ocurren (SaludDelPuente compara este orden).</summary>
public enum FaseDeArranque { Preparando, TiposDeEvento, Inventario, ConectandoCamaras, Listo }
