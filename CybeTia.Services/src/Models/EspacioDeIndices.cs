namespace CybeTia.Models;

/// <summary>Los dos espacios de indices de una camara: sus areas definidas y sus lineas.</summary>
public enum EspacioDeIndices
{
    Area,
    Linea,
}
