/*
 * Holds a product sales report for one period as an immutable record, with JSON keys fixed by
 * System.Text.Json attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// The property target puts each JsonPropertyName on the generated property instead of the
/// constructor parameter, so serialization uses these keys. The full product list and both rankings
/// share the item type ProductSalesItemDto.
/// </summary>
public record ProductSalesReportDto(
    [property: JsonPropertyName("periodo_inicio")] string PeriodoInicio,
    [property: JsonPropertyName("periodo_fim")] string PeriodoFim,
    [property: JsonPropertyName("total_itens_vendidos")] decimal TotalItensVendidos,
    [property: JsonPropertyName("faturamento_produtos")] decimal FaturamentoProdutos,
    [property: JsonPropertyName("total_produtos_catalogo")] int TotalProdutosCatalogo,
    [property: JsonPropertyName("produtos_ativos_loja")] int ProdutosAtivosLoja,
    [property: JsonPropertyName("produtos_ativos_delivery")] int ProdutosAtivosDelivery,
    [property: JsonPropertyName("produtos_pausados")] int ProdutosPausados,
    [property: JsonPropertyName("produtos")] List<ProductSalesItemDto> Produtos,
    [property: JsonPropertyName("ranking_mais_vendidos")] List<ProductSalesItemDto> RankingMaisVendidos,
    [property: JsonPropertyName("ranking_menos_vendidos")] List<ProductSalesItemDto> RankingMenosVendidos
);
