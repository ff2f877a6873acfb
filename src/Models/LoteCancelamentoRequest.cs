/*
 * Shapes the JSON body that asks to cancel several access keys under one shared justification.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

public record LoteCancelamentoRequest(
    [property: JsonPropertyName("chave_acessos")] List<string> ChaveAcessos,
    [property: JsonPropertyName("justificativa")] string Justificativa
);
