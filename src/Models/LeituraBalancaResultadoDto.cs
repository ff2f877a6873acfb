/*
 * Reports the outcome of a scale reading as a JSON-bound record with snake_case keys.
 */
namespace Vellaza.PDVServer.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Net weight is required; gross weight and tare are nullable, and the error message defaults to
/// null.
/// </summary>
public record LeituraBalancaResultadoDto(
    [property: JsonPropertyName("sucesso")] bool Sucesso,
    [property: JsonPropertyName("peso_liquido_kg")] decimal PesoLiquidoKg,
    [property: JsonPropertyName("peso_bruto_kg")] decimal? PesoBrutoKg,
    [property: JsonPropertyName("tara_kg")] decimal? TaraKg,
    [property: JsonPropertyName("estavel")] bool Estavel,
    [property: JsonPropertyName("mensagem_erro")] string? MensagemErro = null);
