/*
 * Immutable records carry delivery data in and out as JSON: one to create a delivery order, one to
 * change an order's status, and one to describe a courier. Every property maps to a snake_case
 * JSON key through System.Text.Json, so payload keys differ from the C# names. Fields are
 * read-only, so a change means building a new record.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Name, phone, address and item list are required. TaxaEntrega and TrocoPara are nullable, so "not
/// given" stays distinct from zero.
/// </summary>
public record CriarPedidoDeliveryRequest(
    [property: JsonPropertyName("cliente_nome")] string ClienteNome,
    [property: JsonPropertyName("cliente_telefone")] string ClienteTelefone,
    [property: JsonPropertyName("endereco")] EnderecoEntregaDto Endereco,
    [property: JsonPropertyName("itens")] List<ItemPedidoDto> Itens,
    [property: JsonPropertyName("taxa_entrega")] decimal? TaxaEntrega = null,
    [property: JsonPropertyName("desconto")] decimal Desconto = 0m,
    [property: JsonPropertyName("forma_pagamento")] string FormaPagamento = "DINHEIRO",
    [property: JsonPropertyName("troco_para")] decimal? TrocoPara = null,
    [property: JsonPropertyName("observacoes")] string? Observacoes = null,
    [property: JsonPropertyName("origem")] string Origem = "TELEFONE",
    [property: JsonPropertyName("entregador_id")] string? EntregadorId = null,
    [property: JsonPropertyName("operador_id")] string? OperadorId = null,
    [property: JsonPropertyName("operador_nome")] string? OperadorNome = null);

/// <summary>
/// Only Status is required. The courier and cancellation fields stay null when absent.
/// </summary>
public record AtualizarStatusDeliveryRequest(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("entregador_id")] string? EntregadorId = null,
    [property: JsonPropertyName("entregador_nome")] string? EntregadorNome = null,
    [property: JsonPropertyName("motivo_cancelamento")] string? MotivoCancelamento = null);

/// <summary>
/// With no optional arguments, the courier is active, available, on a motorcycle, has zero
/// deliveries today and zero pay amounts.
/// </summary>
public record EntregadorDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("telefone")] string Telefone,
    [property: JsonPropertyName("veiculo")] string Veiculo = "MOTO",
    [property: JsonPropertyName("placa")] string? Placa = null,
    [property: JsonPropertyName("chave_pix")] string? ChavePix = null,
    [property: JsonPropertyName("valor_diaria")] decimal ValorDiaria = 0m,
    [property: JsonPropertyName("recebe_por_entrega")] bool RecebePorEntrega = false,
    [property: JsonPropertyName("taxa_por_entrega")] decimal TaxaPorEntrega = 0m,
    [property: JsonPropertyName("status")] string Status = "DISPONIVEL",
    [property: JsonPropertyName("entregas_hoje")] int EntregasHoje = 0,
    [property: JsonPropertyName("ativo")] bool Ativo = true);
