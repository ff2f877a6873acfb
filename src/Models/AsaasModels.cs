/*
 * Positional records that System.Text.Json maps to JSON for a charge response and for webhook
 * payloads. Each webhook payload nests one AsaasPaymentDetails record under the "payment" key.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// The "property:" target puts each JsonPropertyName on the generated property, where the
/// serializer reads names. These keys are snake_case, unlike the camelCase webhook keys.
/// </summary>
public record AsaasCobrancaResponse(
    [property: JsonPropertyName("sucesso")] bool Sucesso,
    [property: JsonPropertyName("cobranca_id")] string CobrancaId,
    [property: JsonPropertyName("valor_bruto")] decimal ValorBruto,
    [property: JsonPropertyName("taxa_asaas")] decimal TaxaAsaas,
    [property: JsonPropertyName("valor_liquido")] decimal ValorLiquido,
    [property: JsonPropertyName("pix_copia_e_cola")] string PixCopiaECola,
    [property: JsonPropertyName("pix_qr_code_b64")] string PixQrCodeB64,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("mensagem")] string Mensagem
);

public record AsaasWebhookPayload(
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("payment")] AsaasPaymentDetails Payment
);

/// <summary>
/// NetValue is nullable, so a JSON null there deserializes to null. A null for the non-nullable
/// decimal Value would fail instead.
/// </summary>
public record AsaasPaymentDetails(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("customer")] string Customer,
    [property: JsonPropertyName("value")] decimal Value,
    [property: JsonPropertyName("netValue")] decimal? NetValue,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("externalReference")] string ExternalReference
);
