using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Payload enviado pelo carrinho da Loja Online.
/// </summary>
public record NovoPedidoOnlineRequest(
    [property: JsonPropertyName("nome_cliente")]      string              NomeCliente,
    [property: JsonPropertyName("telefone_cliente")]  string              TelefoneCliente,
    [property: JsonPropertyName("endereco")]          string              Endereco,
    [property: JsonPropertyName("numero")]            string              Numero,
    [property: JsonPropertyName("complemento")]       string?             Complemento   = null,
    [property: JsonPropertyName("bairro")]            string              Bairro        = "Centro",
    [property: JsonPropertyName("cidade")]            string              Cidade        = "Paraty",
    [property: JsonPropertyName("itens")]             List<ItemPedidoDto> Itens         = null!,
    [property: JsonPropertyName("forma_pagamento")]   string              FormaPagamento = "ASAAS_PIX",
    [property: JsonPropertyName("troco_para")]        decimal?            TrocoPara     = null,
    [property: JsonPropertyName("observacoes")]       string?             Observacoes   = null
);
