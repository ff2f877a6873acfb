using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Dados de pareamento que um cliente LAN precisa pra identificar a loja e montar a URI
/// de conexao.
///
/// - NomeLoja: nome da loja.
/// - PortaHttp: porta do endpoint HTTP do servidor.
/// - EnderecosIpv4: enderecos IPv4 da maquina.
/// - PairingUri: URI de pareamento.
/// - QrCodeSvg: SVG do QR code dessa PairingUri. Opcional.
/// </summary>
public record PairingInfoDto(
    [property: JsonPropertyName("nome_loja")] string NomeLoja,
    [property: JsonPropertyName("porta_http")] int PortaHttp,
    [property: JsonPropertyName("enderecos_ipv4")] List<string> EnderecosIpv4,
    [property: JsonPropertyName("pairing_uri")] string PairingUri,
    [property: JsonPropertyName("qr_code_svg")] string? QrCodeSvg = null);
