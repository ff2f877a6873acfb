using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Informações da loja online retornadas ao cliente.
/// </summary>
public record OnlineStoreInfoDto(
    [property: JsonPropertyName("nome_fantasia")]  string                      NomeFantasia,
    [property: JsonPropertyName("razao_social")]   string                      RazaoSocial,
    [property: JsonPropertyName("telefone")]       string?                     Telefone,
    [property: JsonPropertyName("loja_slug")]      string                      LojaSlug,
    [property: JsonPropertyName("link_compartilhavel")] string                 LinkCompartilhavel,
    [property: JsonPropertyName("horario_funcionamento")] string?              HorarioFuncionamento,
    [property: JsonPropertyName("regras_entrega_texto")]  string?              RegrasEntregaTexto,
    [property: JsonPropertyName("pedido_minimo")]         decimal              PedidoMinimo,
    [property: JsonPropertyName("taxa_entrega_padrao")]   decimal              TaxaEntregaPadrao,
    [property: JsonPropertyName("taxas_por_bairro")]      List<TaxaEntregaBairroDto> TaxasPorBairro,
    [property: JsonPropertyName("pdv_online")]            bool                 PdvOnline,
    [property: JsonPropertyName("aviso_indisponivel")]    string?              AvisoIndisponivel,
    [property: JsonPropertyName("permitir_pagamento_online")] bool             PermitirPagamentoOnline
);
