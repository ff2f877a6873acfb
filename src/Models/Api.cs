/*
 * Declares immutable positional records that System.Text.Json reads and writes, with each
 * property's snake_case JSON name fixed by its JsonPropertyName attribute rather than taken from
 * the C# name. Money fields use decimal, so amounts are not subject to binary floating-point
 * rounding.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// The JSON names come from the attributes, so renaming a C# parameter here keeps the wire format
/// unchanged, while editing an attribute string changes it.
/// </summary>
public record EstornoRegistroDto(
[property: JsonPropertyName("id")] string Id,
[property: JsonPropertyName("venda_id")] string VendaId,
[property: JsonPropertyName("codigo_venda")] string CodigoVenda,
[property: JsonPropertyName("data_hora")] string DataHora,
[property: JsonPropertyName("tipo")] string Tipo,
[property: JsonPropertyName("valor_estornado")] decimal ValorEstornado,
[property: JsonPropertyName("forma_original")] string FormaOriginal,
[property: JsonPropertyName("forma_estorno")] string FormaEstorno,
[property: JsonPropertyName("chave_pix_comprovante")] string ChavePixComprovante,
[property: JsonPropertyName("motivo")] string Motivo,
[property: JsonPropertyName("autorizado_por_id")] string AutorizadoPorId,
[property: JsonPropertyName("autorizado_por_nome")] string AutorizadoPorNome,
[property: JsonPropertyName("autorizado_por_perfil")] string AutorizadoPorPerfil,
[property: JsonPropertyName("operador_caixa_id")] string OperadorCaixaId,
[property: JsonPropertyName("operador_caixa_nome")] string OperadorCaixaNome,
[property: JsonPropertyName("saldo_remanescente_venda")] decimal SaldoRemanescenteVenda);

/// <summary>
/// The last four parameters default to null, so callers may omit them in C# and they are left null
/// when absent from the JSON; the earlier six have no defaults.
/// </summary>
public record RealizarEstornoRequest(
[property: JsonPropertyName("tipo")] string Tipo,
[property: JsonPropertyName("valor")] decimal Valor,
[property: JsonPropertyName("forma_original")] string FormaOriginal,
[property: JsonPropertyName("forma_estorno")] string FormaEstorno,
[property: JsonPropertyName("chave_pix_comprovante")] string ChavePixComprovante,
[property: JsonPropertyName("motivo")] string Motivo,
[property: JsonPropertyName("supervisor_pin")] string? SupervisorPin = null,
[property: JsonPropertyName("supervisor_senha")] string? SupervisorSenha = null,
[property: JsonPropertyName("operador_id")] string? OperadorId = null,
[property: JsonPropertyName("operador_nome")] string? OperadorNome = null);

/// <summary>
/// Quantidade is an int count and Total a decimal sum.
/// </summary>
public record PaymentMethodSummaryDto(
[property: JsonPropertyName("forma")] string Forma,
[property: JsonPropertyName("quantidade")] int Quantidade,
[property: JsonPropertyName("total")] decimal Total,
[property: JsonPropertyName("percentual")] decimal Percentual);
