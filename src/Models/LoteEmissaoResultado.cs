/*
 * Summarizes a batch emission as JSON: requested, authorized, contingency and failed counts, with
 * one emission result per sale in detalhes.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

public record LoteEmissaoResultado(
    [property: JsonPropertyName("total_solicitado")] int TotalSolicitado,
    [property: JsonPropertyName("total_autorizado")] int TotalAutorizado,
    [property: JsonPropertyName("total_contingencia")] int TotalContingencia,
    [property: JsonPropertyName("total_falhas")] int TotalFalhas,
    [property: JsonPropertyName("detalhes")] List<NfeEmissaoResultado> Detalhes
);
