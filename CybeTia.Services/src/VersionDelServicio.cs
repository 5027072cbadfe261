using System.Reflection;

namespace CybeTia.Services;

/// <summary>
/// La versión del servicio en la forma <c>X.Y.Z</c>: la del ensamblado sin el cuarto
/// número, que es como lo identifica quien lee el log.
/// </summary>
public static class VersionDelServicio
{
    public static string Texto { get; } = DelEnsamblado();

    private static string DelEnsamblado()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        // A version without a third number gives Build -1, so Math.Max shows 0: 1.2 becomes
        // «1.2.0».
        return v is null ? "" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }
}
