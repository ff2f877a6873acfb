/*
 * Immutable positional records, grouped by section, serve as request payloads. They hold data
 * only, with no methods or validation. Records compare by value, and optional parameters default
 * to null when omitted.
 */
using Vellaza.PDVServer.Models;
using System.ComponentModel.DataAnnotations;

namespace Vellaza.PDVServer;

// ─── Pizza tamanho ──────────────────────────────────────────────────────────
public record PizzaCalcRequest(
    List<string> SaborIds,
    string BordaId,
    string? RegraPizza = null
);

// ─── Mesa ───────────────────────────────────────────────────────────────────

public record AbrirMesaRequest(
    string    ClienteNome,
    int       Pessoas,
    string    Garcom,
    string?   Pulseira = null);

/// <summary>
/// Payload do lançamento de uma rodada na mesa.
/// </summary>
public record LancarRodadaRequest(
    List<ItemPedidoDto> Itens,
    string              Garcom);

// ─── Cancelar / Reabrir ─────────────────────────────────────────────────────

public record CancelarComandaRequest(string Operador, string Motivo);
/// <summary>
/// Same shape as CancelarComandaRequest but a distinct type, so the two payloads cannot be swapped
/// at compile time.
/// </summary>
public record ReabrirComandaRequest(string Operador, string Motivo);

// ─── NFC-e: cancelamento ────────────────────────────────────────────────────

public record CancelarNotaApiRequest(string Protocolo, string Justificativa);

/// <summary>
/// One batch entry pairing a Chave with its Protocolo.
/// </summary>
public record LoteCancelamentoItem(string Chave, string Protocolo);

/// <summary>
/// Holds one Justificativa for the whole Itens list, whereas CancelarNotaApiRequest pairs one with
/// a single Protocolo.
/// </summary>
public record LoteCancelamentoApiRequest(
    List<LoteCancelamentoItem> Itens,
    string                     Justificativa);
