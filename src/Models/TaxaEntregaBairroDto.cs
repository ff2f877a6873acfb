using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Um bairro de entrega com a taxa cobrada e o tempo estimado de entrega.
/// </summary>
public record TaxaEntregaBairroDto(
    [property: JsonPropertyName("bairro")] string Bairro,
    [property: JsonPropertyName("taxa")] decimal Taxa,
    [property: JsonPropertyName("tempo_minutos")] int TempoMinutos = 45,
    [property: JsonPropertyName("ativo")] bool Ativo = true);
