/*
 * Groups the customization choices offered for menu items into one immutable record: pizza flavors
 * and crusts, meat doneness, plate sides, combo drinks and portions, and sandwich extras and
 * removals. Each list is bound to a snake_case JSON key.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Three lists hold plain strings and the rest hold item DTOs. No parameter has a default, so a
/// constructor call must supply all eight lists.
/// </summary>
public record OpcoesCustomizacaoDto(
    [property: JsonPropertyName("sabores_pizza")]        List<PizzaSaborDto>       SaboresPizza,
    [property: JsonPropertyName("bordas_pizza")]         List<PizzaBordaDto>       BordasPizza,
    [property: JsonPropertyName("pontos_carne")]         List<string>              PontosCarne,
    [property: JsonPropertyName("acompanhamentos_prato")]List<string>              AcompanhamentosPrato,
    [property: JsonPropertyName("bebidas_combo")]        List<OpcaoItemSimplesDto> BebidasCombo,
    [property: JsonPropertyName("porcoes_combo")]        List<OpcaoItemSimplesDto> PorcoesCombo,
    [property: JsonPropertyName("adicionais_sanduiche")] List<OpcaoItemSimplesDto> AdicionaisSanduiche,
    [property: JsonPropertyName("remocoes_sanduiche")]   List<string>              RemocoesSanduiche
);
