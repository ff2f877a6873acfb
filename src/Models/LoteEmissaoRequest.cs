/*
 * Shapes the JSON body listing the sale identifiers to emit in one batch.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

public record LoteEmissaoRequest([property: JsonPropertyName("venda_ids")] List<string> VendaIds);
