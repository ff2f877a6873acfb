/*
 * Holds one delivery address as an immutable record, with each property bound to a lowercase JSON
 * key for serialization.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Only logradouro and numero are required. A constructor call that omits the others gets Centro,
/// Paraty and RJ for bairro, cidade and uf, and null for the rest.
/// </summary>
public record EnderecoEntregaDto(
    [property: JsonPropertyName("logradouro")]   string  Logradouro,
    [property: JsonPropertyName("numero")]       string  Numero,
    [property: JsonPropertyName("complemento")]  string? Complemento = null,
    [property: JsonPropertyName("bairro")]       string  Bairro = "Centro",
    [property: JsonPropertyName("cidade")]       string  Cidade = "Paraty",
    [property: JsonPropertyName("uf")]           string  Uf = "RJ",
    [property: JsonPropertyName("cep")]          string? Cep = null,
    [property: JsonPropertyName("referencia")]   string? Referencia = null
);
