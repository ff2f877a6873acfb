/*
 * Defines immutable record shapes for a stock sale event and its acknowledgement, whose generated
 * properties serialize through System.Text.Json under the snake_case names in each
 * JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// The three trailing parameters default to null, so callers may omit them; TotalItens is stored as
/// given and is not computed from Itens here.
/// </summary>
public record StockSaleEventDto(
    [property: JsonPropertyName("venda_id")]
    string VendaId,

    [property: JsonPropertyName("codigo_venda")]
    string CodigoVenda,

    [property: JsonPropertyName("data_hora")]
    string DataHora,

    [property: JsonPropertyName("tipo")]
    string Tipo,

    [property: JsonPropertyName("total_itens")]
    int TotalItens,

    [property: JsonPropertyName("itens")]
    List<StockSaleFeedItemDto> Itens,

    [property: JsonPropertyName("status_baixa")]
    string StatusBaixa,

    [property: JsonPropertyName("sistema_externo_nome")]
    string? SistemaExternoNome = null,

    [property: JsonPropertyName("protocolo_baixa_erp")]
    string? ProtocoloBaixaErp = null,

    [property: JsonPropertyName("data_confirmacao_baixa")]
    string? DataConfirmacaoBaixa = null
);

/// <summary>
/// Uses the same venda_id key as the event record; ProtocoloBaixaErp may be left null.
/// </summary>
public record StockAckRequest(
    [property: JsonPropertyName("venda_id")]
    string VendaId,

    [property: JsonPropertyName("sistema_externo_nome")]
    string SistemaExternoNome,

    [property: JsonPropertyName("protocolo_baixa_erp")]
    string? ProtocoloBaixaErp = null
);

/// <summary>
/// All three values are required positional parameters with no defaults.
/// </summary>
public record StockAckResponse(
    [property: JsonPropertyName("sucesso")]
    bool Sucesso,

    [property: JsonPropertyName("venda_id")]
    string VendaId,

    [property: JsonPropertyName("mensagem")]
    string Mensagem
);
