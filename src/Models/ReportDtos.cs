/*
 * Defines immutable positional records that carry a sales report summary as JSON. ReportSummaryDto
 * nests lists of payment, channel and daily-point records. Each parameter's attribute targets the
 * generated property, so System.Text.Json reads and writes the snake_case names instead of the C#
 * ones.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// One entry of the canais list. The property: target is needed because an attribute on a bare
/// record parameter would not reach the property the serializer inspects.
/// </summary>
public record SaleChannelSummaryDto(
    [property: JsonPropertyName("canal")] string Canal,
    [property: JsonPropertyName("nome_canal")] string NomeCanal,
    [property: JsonPropertyName("quantidade")] int Quantidade,
    [property: JsonPropertyName("total")] decimal Total,
    [property: JsonPropertyName("percentual")] decimal Percentual);

/// <summary>
/// One entry of serie_diaria. Data and Rotulo are plain strings, so any date format is left to the
/// code that builds the record.
/// </summary>
public record DailySalesPointDto(
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("rotulo")] string Rotulo,
    [property: JsonPropertyName("quantidade")] int Quantidade,
    [property: JsonPropertyName("total")] decimal Total);

/// <summary>
/// The period bounds are kept as strings, and the record does no validation. Agreement between the
/// totals, quantidade_vendas and ticket_medio depends entirely on the code that fills it.
/// </summary>
public record ReportSummaryDto(
    [property: JsonPropertyName("periodo_inicio")] string PeriodoInicio,
    [property: JsonPropertyName("periodo_fim")] string PeriodoFim,
    [property: JsonPropertyName("modo")] string Modo,
    [property: JsonPropertyName("faturamento_bruto")] decimal FaturamentoBruto,
    [property: JsonPropertyName("faturamento_liquido")] decimal FaturamentoLiquido,
    [property: JsonPropertyName("total_descontos")] decimal TotalDescontos,
    [property: JsonPropertyName("total_taxa_servico")] decimal TotalTaxaServico,
    [property: JsonPropertyName("total_taxa_entrega")] decimal TotalTaxaEntrega,
    [property: JsonPropertyName("total_estornos")] decimal TotalEstornos,
    [property: JsonPropertyName("total_cortesias")] decimal TotalCortesias,
    [property: JsonPropertyName("quantidade_vendas")] int QuantidadeVendas,
    [property: JsonPropertyName("ticket_medio")] decimal TicketMedio,
    [property: JsonPropertyName("pagamentos")] List<PaymentMethodSummaryDto> Pagamentos,
    [property: JsonPropertyName("canais")] List<SaleChannelSummaryDto> Canais,
    [property: JsonPropertyName("serie_diaria")] List<DailySalesPointDto> SerieDiaria);
