using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

// DTO para atributos fiscais de produto
public record FiscalAttributesDto(
    [property: JsonPropertyName("ncm")] string Ncm = "21069090",
    [property: JsonPropertyName("cest")] string? Cest = null,
    [property: JsonPropertyName("cbenef")] string? CBenef = null,
    [property: JsonPropertyName("cfop")] string Cfop = "5102",
    [property: JsonPropertyName("csosn")] string Csosn = "102",
    [property: JsonPropertyName("cst_icms")] string? CstIcms = null,
    [property: JsonPropertyName("aliquota_icms")] decimal AliquotaIcms = 0m,
    [property: JsonPropertyName("cst_pis")] string CstPis = "07",
    [property: JsonPropertyName("aliquota_pis")] decimal AliquotaPis = 0m,
    [property: JsonPropertyName("cst_cofins")] string CstCofins = "07",
    [property: JsonPropertyName("aliquota_cofins")] decimal AliquotaCofins = 0m,
    [property: JsonPropertyName("origem")] string Origem = "0"
);

// DTO para categoria de produto
public record CategoriaDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("impressora_id")] string? ImpressoraId = null,
    [property: JsonPropertyName("imprimir_automatico")] bool ImprimirAutomatico = true
);

// DTO para validação fiscal de um produto
public record ValidacaoFiscalProdutoDto(
    [property: JsonPropertyName("produto_id")] string ProdutoId,
    [property: JsonPropertyName("produto_nome")] string ProdutoNome,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("erros")] List<string> Erros,
    [property: JsonPropertyName("alertas")] List<string> Alertas
);
