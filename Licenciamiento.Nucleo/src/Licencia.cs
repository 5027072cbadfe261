using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Licenciamiento.Nucleo;

/// <summary>
/// Contenido de la licencia — lo que se firma.
/// Vincula la licencia a una huella de máquina, un vencimiento opcional y los módulos habilitados.
/// </summary>
public sealed class Licencia
{
    /// <summary>Identificador único de la licencia.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    /// <summary>Nombre del cliente que recibe la licencia.</summary>
    [JsonPropertyName("cliente")]
    public string Cliente { get; set; } = "";

    /// <summary>Huella (MachineGuid + nombre de host) de la máquina para la que se emitió.</summary>
    [JsonPropertyName("huella")]
    public string Huella { get; set; } = "";

    /// <summary>Fecha hora de la creación</summary>
    [JsonPropertyName("emitida")]
    public DateTimeOffset Emitida { get; set; }

    /// <summary>Fecha de vencimiento; si está vacía nunca caduca.</summary>
    [JsonPropertyName("vence")]
    public DateTimeOffset? Vence { get; set; }

    /// <summary>
    /// <para>Módulos o características habilitadas.</para>
    /// <para>"*" habilita todos los módulos.</para>
    /// </summary>
    [JsonPropertyName("modulos")]
    public string[] Modulos { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Firma opcional del SLC de XProtect que se observó al emitir la licencia.
    /// Si difiere del actual, <b>no se rechaza la licencia</b>: solo se genera una advertencia.
    /// </summary>
    [JsonPropertyName("slcObservado")]
    public string? SlcObservado { get; set; }

    /// <summary>Verifica si la licencia habilita el módulo (comodín ('*') o igualdad sin distinguir mayúsculas).</summary>
    public bool HabilitaModulo(string modulo) =>
        Modulos.Contains("*") || Modulos.Any(
            m => string.Equals(m, modulo, StringComparison.OrdinalIgnoreCase));

    /// <summary>Serializa a los bytes exactos que se firman, sin campos nulos y en línea</summary>
    public byte[] ASjson() => JsonSerializer.SerializeToUtf8Bytes(this, Opciones);

    /// <summary>Deserializa la licencia; si el JSON está vacío lanza una excepción de formato.</summary>
    public static Licencia DeJson(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<Licencia>(json, Opciones)
        ?? throw new FormatException("Licencia vacia o ilegible.");

    /// <summary>
    /// Verification checks the received bytes, not these options; they only fix the shape the
    /// signer produces, and changing them affects newly issued licenses only.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, // serialización canónica en línea
        WriteIndented = false // serialización canónica en línea
    };
}
