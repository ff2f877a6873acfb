using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>Produto cadastrado no catálogo.</summary>
public record ProdutoDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("categoria")] string Categoria,
    [property: JsonPropertyName("preco_base")] decimal PrecoBase,
    [property: JsonPropertyName("unidade")] string Unidade = "UN",
    [property: JsonPropertyName("preco_por_quilo")] decimal? PrecoPorQuilo = null,
    [property: JsonPropertyName("tara_padrao_kg")] decimal? TaraPadraoKg = 0.0m,
    [property: JsonPropertyName("disponivel_delivery")] bool DisponivelDelivery = true,
    [property: JsonPropertyName("disponivel_loja")] bool DisponivelLoja = true,
    [property: JsonPropertyName("rotulo_pesagem")] string? RotuloPesagem = null,
    [property: JsonPropertyName("foto_url")] string? FotoUrl = null,
    [property: JsonPropertyName("impressora_id")] string? ImpressoraId = null,
    [property: JsonPropertyName("aplica_taxa_servico")] bool AplicaTaxaServico = true,
    [property: JsonPropertyName("fiscal")] FiscalAttributesDto? Fiscal = null
);

/// <summary>Sabor de uma pizza.</summary>
public record PizzaSaborDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("preco_individual")] decimal PrecoIndividual,
    [property: JsonPropertyName("categoria")] string Categoria = "tradicional",
    [property: JsonPropertyName("ingredientes")] List<string>? Ingredientes = null
);

/// <summary>Opção de borda de pizza.</summary>
public record PizzaBordaDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("preco")] decimal Preco
);

/// <summary>Uma etapa de escolha de combo (hambúrguer, bebida, acompanhamento).</summary>
public record ComboEtapaDto(
    [property: JsonPropertyName("etapa")] string Etapa,
    [property: JsonPropertyName("escolha")] string Escolha,
    [property: JsonPropertyName("ponto_carne")] string? PontoCarne = null,
    [property: JsonPropertyName("adicionais")] List<string>? Adicionais = null
);

/// <summary>Opção simples (adicional/extra de açaí) com preço base zero.</summary>
public record OpcaoItemSimplesDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("preco")] decimal Preco = 0.0m
);
