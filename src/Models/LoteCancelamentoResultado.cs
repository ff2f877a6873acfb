/*
 * Summarizes a batch cancellation as JSON: requested, cancelled and failed counts, plus one result
 * per note in detalhes.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

public record LoteCancelamentoResultado(
    [property: JsonPropertyName("total_solicitado")] int TotalSolicitado,
    [property: JsonPropertyName("total_cancelado")] int TotalCancelado,
    [property: JsonPropertyName("total_falhas")] int TotalFalhas,
    [property: JsonPropertyName("detalhes")] List<CancelarNotaResultado> Detalhes
);
