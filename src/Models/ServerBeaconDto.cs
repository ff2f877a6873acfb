using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// DTO do beacon com que o servidor se anuncia na LAN, com o endpoint HTTP e o contexto
/// de pareamento (pairing_token + pairing_uri).
/// </summary>
public record ServerBeaconDto(
    [property: JsonPropertyName("app")] string App,
    [property: JsonPropertyName("versao")] string Versao,
    [property: JsonPropertyName("nome_servidor")] string NomeServidor,
    [property: JsonPropertyName("nome_loja")] string NomeLoja,
    [property: JsonPropertyName("porta_http")] int PortaHttp,
    [property: JsonPropertyName("enderecos_ipv4")] List<string> EnderecosIpv4,
    [property: JsonPropertyName("hardware_id")] string HardwareId,
    [property: JsonPropertyName("pairing_token")] string PairingToken,
    [property: JsonPropertyName("pairing_uri")] string PairingUri,
    [property: JsonPropertyName("timestamp")] string Timestamp);
