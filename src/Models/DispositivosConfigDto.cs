/*
 * JSON-bound device settings record; each attribute maps a property to a snake_case key.
 */
namespace Vellaza.PDVServer.Models;

using System.Text.Json.Serialization;

/// <summary>
/// The scale and the printer list default to null, and automatic production printing defaults to
/// true.
/// </summary>
public record DispositivosConfigDto(
    [property: JsonPropertyName("impressao_producao_automatica")] bool ImpressaoProducaoAutomatica = true,
    [property: JsonPropertyName("balanca")] BalancaConfigDto? Balanca = null,
    [property: JsonPropertyName("impressoras")] List<ImpressoraConfigDto>? Impressoras = null);
