/*
 * Record serialized to JSON with snake_case names, holding a card machine's id, name, card total
 * and a PIX total that defaults to zero.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

public record MaquinaCartaoFechamentoDto(
    [property: JsonPropertyName("id")]
    string Id,

    [property: JsonPropertyName("nome")]
    string Nome,

    [property: JsonPropertyName("total_cartoes")]
    decimal TotalCartoes,

    // Pagamentos PIX confirmados na maquininha
    [property: JsonPropertyName("total_pix_maquininha")]
    decimal TotalPixMaquininha = 0
);
