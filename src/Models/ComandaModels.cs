/*
 * Immutable records whose properties System.Text.Json reads and writes under the snake_case names
 * in each JsonPropertyName attribute; they hold no logic and do not reference one another.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// All four amounts are required decimals, and nothing here checks that they add up.
/// </summary>
public record ValoresComandaDto(
    [property: JsonPropertyName("subtotal")] decimal Subtotal,
    [property: JsonPropertyName("taxa_servico_opcional")] decimal TaxaServicoOpcional,
    [property: JsonPropertyName("desconto")] decimal Desconto,
    [property: JsonPropertyName("total_a_pagar")] decimal TotalAPagar
);

/// <summary>
/// Only Forma and Valor are required; the rest default to null and may be omitted.
/// </summary>
public record PagamentoRegistroDto(
    [property: JsonPropertyName("forma")] string Forma,
    [property: JsonPropertyName("valor")] decimal Valor,
    [property: JsonPropertyName("registrado_em")] string? RegistradoEm = null,
    [property: JsonPropertyName("pago_por")] string? PagoPor = null,
    [property: JsonPropertyName("motivo_cortesia")] string? MotivoCortesia = null,
    [property: JsonPropertyName("recebido")] decimal? Recebido = null,
    [property: JsonPropertyName("troco")] decimal? Troco = null
);

/// <summary>
/// DataHora is a plain string, so no date format is enforced here.
/// </summary>
public record AuditoriaComandaDto(
    [property: JsonPropertyName("data_hora")] string DataHora,
    [property: JsonPropertyName("acao")] string Acao,
    [property: JsonPropertyName("operador")] string Operador,
    [property: JsonPropertyName("motivo")] string? Motivo = null,
    [property: JsonPropertyName("detalhes")] string? Detalhes = null
);
