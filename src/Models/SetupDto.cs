/*
 * Records that carry the JSON body for finishing terminal and company setup, with each property
 * bound to a snake_case key through JsonPropertyName. ConcluirSetupRequest nests company data,
 * module flags, an optional first product and a flag for loading sample data.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>Concluir o setup do terminal/empresa (todos os dados vêm do front).</summary>
public record ConcluirSetupRequest(
    [property: JsonPropertyName("empresa")] SetupEmpresaDto Empresa,
    [property: JsonPropertyName("modulos")] SetupModulosDto Modulos,
    [property: JsonPropertyName("primeiro_produto")] SetupProdutoDto? PrimeiroProduto = null,
    [property: JsonPropertyName("carregar_dados_exemplo")] bool CarregarDadosExemplo = false);

/// <summary>
/// The first six fields are required constructor parameters; cep, logradouro, numero and bairro
/// default to null.
/// </summary>
public record SetupEmpresaDto(
    [property: JsonPropertyName("nome_fantasia")] string NomeFantasia,
    [property: JsonPropertyName("razao_social")] string RazaoSocial,
    [property: JsonPropertyName("cnpj_cpf")] string CnpjCpf,
    [property: JsonPropertyName("telefone")] string Telefone,
    [property: JsonPropertyName("cidade")] string Cidade,
    [property: JsonPropertyName("uf")] string Uf,
    [property: JsonPropertyName("cep")] string? Cep = null,
    [property: JsonPropertyName("logradouro")] string? Logradouro = null,
    [property: JsonPropertyName("numero")] string? Numero = null,
    [property: JsonPropertyName("bairro")] string? Bairro = null);

/// <summary>
/// QtdMesas is a plain int next to UsaMesas, and nothing here ties the two together.
/// </summary>
public record SetupModulosDto(
    [property: JsonPropertyName("usa_mesas")] bool UsaMesas,
    [property: JsonPropertyName("qtd_mesas")] int QtdMesas,
    [property: JsonPropertyName("usa_delivery")] bool UsaDelivery,
    [property: JsonPropertyName("usa_balcao")] bool UsaBalcao);

/// <summary>
/// Only nome has no default; when omitted, categoria becomes "geral", preco 0 and unidade "UN".
/// </summary>
public record SetupProdutoDto(
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("categoria")] string Categoria = "geral",
    [property: JsonPropertyName("preco")] decimal Preco = 0,
    [property: JsonPropertyName("unidade")] string Unidade = "UN");
