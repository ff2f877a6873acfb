using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

// ═══════════════════════════════════════════════════════════════
// MODELOS DE DELIVERY
// Pedido de delivery: criado → aceito → pronto → despachado → entregue
// ═══════════════════════════════════════════════════════════════

public record PedidoDeliveryDto(
    [property: JsonPropertyName("id")]                   string Id,
    [property: JsonPropertyName("codigo")]               string Codigo,            // ex: "DEL-0012"
    [property: JsonPropertyName("cliente_nome")]          string ClienteNome,
    [property: JsonPropertyName("cliente_telefone")]      string ClienteTelefone,
    [property: JsonPropertyName("endereco")]             EnderecoEntregaDto Endereco,
    [property: JsonPropertyName("itens")]                List<ItemPedidoDto> Itens,
    [property: JsonPropertyName("subtotal")]             decimal Subtotal,
    [property: JsonPropertyName("taxa_entrega")]          decimal TaxaEntrega,
    [property: JsonPropertyName("desconto")]             decimal Desconto,
    [property: JsonPropertyName("total_liquido")]        decimal TotalLiquido,
    [property: JsonPropertyName("forma_pagamento")]      string FormaPagamento,    // dinheiro | credito | debito | pix
    [property: JsonPropertyName("troco_para")]           decimal? TrocoPara = null,
    [property: JsonPropertyName("troco_levar")]          decimal? TrocoLevar = null,
    [property: JsonPropertyName("status")]               string Status = "RECEBIDO", // RECEBIDO|ACEITO|PREPARANDO|PRONTO|DESPACHADO|ENTREGUE|CANCELADO
    [property: JsonPropertyName("entregador_id")]        string? EntregadorId = null,
    [property: JsonPropertyName("entregador_nome")]      string? EntregadorNome = null,
    [property: JsonPropertyName("criado_em")]            string CriadoEm = "",
    [property: JsonPropertyName("enviado_preparo_em")]    string? EnviadoPreparoEm = null,
    [property: JsonPropertyName("despachado_em")]         string? DespachadoEm = null,
    [property: JsonPropertyName("entregue_em")]          string? EntregueEm = null,
    [property: JsonPropertyName("cancelado_em")]         string? CanceladoEm = null,
    [property: JsonPropertyName("motivo_cancelamento")]  string? MotivoCancelamento = null,
    [property: JsonPropertyName("tempo_estimado_min")]   int TempoEstimadoMin = 45, // estimativa em minutos
    [property: JsonPropertyName("observacoes")]          string? Observacoes = null,
    [property: JsonPropertyName("origem")]               string Origem = "TELEFONE", // TELEFONE | BALCAO | SELF | APP
    [property: JsonPropertyName("operador_id")]          string? OperadorId = null,
    [property: JsonPropertyName("operador_nome")]         string? OperadorNome = null
);
