/*
 * Defines two immutable request records, each bound to snake_case JSON keys through
 * JsonPropertyName so System.Text.Json can map payloads onto them. Both share payment method,
 * discount, customer document and name, emitir_nfce, courtesy, optional payment list and operator
 * fields; only the first adds an identifier, an item list and a delivery fee, and only the second
 * adds a single amount, payer and service-fee exemption flag.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Only Identificador, Itens and FormaPagamento have no default; every other parameter falls back
/// to null, 0 or false when omitted, and EmitirNfce being nullable keeps "not sent" distinct from
/// false.
/// </summary>
public record CriarVendaBalcaoRequest(
    [property: JsonPropertyName("identificador")] string Identificador,
    [property: JsonPropertyName("itens")] List<ItemPedidoDto> Itens,
    [property: JsonPropertyName("forma_pagamento")] string FormaPagamento,
    [property: JsonPropertyName("valor_recebido_dinheiro")] decimal? ValorRecebidoDinheiro = null,
    [property: JsonPropertyName("desconto")] decimal Desconto = 0,
    [property: JsonPropertyName("taxa_entrega")] decimal TaxaEntrega = 0,
    [property: JsonPropertyName("cpf_cnpj_cliente")] string? CpfCnpjCliente = null,
    [property: JsonPropertyName("nome_cliente")] string? NomeCliente = null,
    [property: JsonPropertyName("emitir_nfce")] bool? EmitirNfce = null,
    [property: JsonPropertyName("cortesia")] bool Cortesia = false,
    [property: JsonPropertyName("motivo_cortesia")] string? MotivoCortesia = null,
    [property: JsonPropertyName("pagamentos")] List<PagamentoRegistroDto>? Pagamentos = null,
    [property: JsonPropertyName("operador_id")] string? OperadorId = null,
    [property: JsonPropertyName("operador_nome")] string? OperadorNome = null,
    [property: JsonPropertyName("operador_perfil")] string? OperadorPerfil = null);

/// <summary>
/// FormaPagamento is the only required parameter; Valor is nullable, so an absent amount stays null
/// rather than becoming 0, unlike Desconto, which defaults to 0.
/// </summary>
public record FechamentoMesaRequest(
    [property: JsonPropertyName("forma_pagamento")] string FormaPagamento,
    [property: JsonPropertyName("valor")] decimal? Valor = null,
    [property: JsonPropertyName("pago_por")] string? PagoPor = null,
    [property: JsonPropertyName("desconto")] decimal Desconto = 0,
    [property: JsonPropertyName("isentar_taxa_servico")] bool IsentarTaxaServico = false,
    [property: JsonPropertyName("cpf_cnpj_cliente")] string? CpfCnpjCliente = null,
    [property: JsonPropertyName("nome_cliente")] string? NomeCliente = null,
    [property: JsonPropertyName("emitir_nfce")] bool? EmitirNfce = null,
    [property: JsonPropertyName("cortesia")] bool Cortesia = false,
    [property: JsonPropertyName("motivo_cortesia")] string? MotivoCortesia = null,
    [property: JsonPropertyName("pagamentos")] List<PagamentoRegistroDto>? Pagamentos = null,
    [property: JsonPropertyName("operador_id")] string? OperadorId = null,
    [property: JsonPropertyName("operador_nome")] string? OperadorNome = null,
    [property: JsonPropertyName("operador_perfil")] string? OperadorPerfil = null);
