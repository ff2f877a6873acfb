/*
 * Defines the immutable JSON shapes for order items and order rounds, mapping each C# property to
 * a snake_case JSON name through JsonPropertyName. ItemPedidoDto holds one item: quantity and
 * prices, optional weighing data in kilograms, customisations, pizza flavours and crust, combo
 * selections and fiscal attributes. RodadaComandaDto groups a list of such items under a round
 * number. Arguments left out when constructing an item fall back to the listed defaults: unit
 * "UN", zero prices and surcharges, no courtesy, and service fee applied.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models
{
    // --- Requisições e Respostas do PDV (Site) ---

    public record ItemPedidoDto(
        [property: JsonPropertyName("id_item")] string IdItem,
        [property: JsonPropertyName("tipo")] string Tipo,
        [property: JsonPropertyName("produto_id")] string ProdutoId,
        [property: JsonPropertyName("nome")] string Nome,
        [property: JsonPropertyName("quantidade")] decimal Quantidade,
        [property: JsonPropertyName("unidade")] string Unidade = "UN",
        [property: JsonPropertyName("preco_unitario")] decimal PrecoUnitario = 0,
        [property: JsonPropertyName("preco_total")] decimal PrecoTotal = 0,
        [property: JsonPropertyName("rotulo_pesagem")] string? RotuloPesagem = null,
        [property: JsonPropertyName("peso_bruto_kg")] decimal? PesoBrutoKg = null,
        [property: JsonPropertyName("tara_kg")] decimal? TaraKg = null,
        [property: JsonPropertyName("peso_liquido_kg")] decimal? PesoLiquidoKg = null,
        [property: JsonPropertyName("ponto_carne")] string? PontoCarne = null,
        [property: JsonPropertyName("adicionais")] List<string>? Adicionais = null,
        [property: JsonPropertyName("remocoes")] List<string>? Remocoes = null,
        [property: JsonPropertyName("observacao")] string? Observacao = null,
        [property: JsonPropertyName("acrescimos_adicionais")] decimal AcrescimosAdicionais = 0,
        [property: JsonPropertyName("sabores")] List<PizzaSaborDto>? Sabores = null,
        [property: JsonPropertyName("borda")] PizzaBordaDto? Borda = null,
        [property: JsonPropertyName("selecoes_combo")] List<ComboEtapaDto>? SelecoesCombo = null,
        [property: JsonPropertyName("cortesia")] bool Cortesia = false,
        [property: JsonPropertyName("aplica_taxa_servico")] bool AplicaTaxaServico = true,
        [property: JsonPropertyName("fiscal")] FiscalAttributesDto? Fiscal = null
    );

    /// <summary>
    /// HoraEnvio is kept as a plain string and is never parsed or checked here. Itens is declared
    /// non-nullable, unlike the item's optional lists.
    /// </summary>
    public record RodadaComandaDto(
        [property: JsonPropertyName("numero_rodada")] int NumeroRodada,
        [property: JsonPropertyName("garcom")] string Garcom,
        [property: JsonPropertyName("hora_envio")] string HoraEnvio,
        [property: JsonPropertyName("itens")] List<ItemPedidoDto> Itens
    );
}
