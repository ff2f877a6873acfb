/*
 * Shapes the JSON outcome of cancelling one note, with snake_case names set per property.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Positional record, so equality compares all five values.
/// </summary>
public record CancelarNotaResultado(
    [property: JsonPropertyName("sucesso")] bool Sucesso,
    [property: JsonPropertyName("chave_acesso")] string ChaveAcesso,
    [property: JsonPropertyName("protocolo_cancelamento")] string ProtocoloCancelamento,
    [property: JsonPropertyName("x_motivo")] string XMotivo,
    [property: JsonPropertyName("xml_evento")] string XmlEvento
);
