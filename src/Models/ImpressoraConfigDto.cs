/*
 * Holds one printer's settings, bound to snake_case JSON keys.
 */
namespace Vellaza.PDVServer.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Only Id and Nome lack defaults; the rest fall back to a network TCP printer on port 9100 for the
/// kitchen destination, with 80 mm paper, paper cutting on, drawer opening off, active, and no
/// Windows spooler name.
/// </summary>
public record ImpressoraConfigDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("tipo")] string Tipo = "REDE_TCP",
    [property: JsonPropertyName("endereco_ip")] string EnderecoIp = "192.168.1.200",
    [property: JsonPropertyName("porta_tcp")] int PortaTcp = 9100,
    [property: JsonPropertyName("nome_spooler_windows")] string? NomeSpoolerWindows = null,
    [property: JsonPropertyName("destino")] string Destino = "COZINHA",
    [property: JsonPropertyName("largura_mm")] int LarguraMm = 80,
    [property: JsonPropertyName("cortar_papel")] bool CortarPapel = true,
    [property: JsonPropertyName("abrir_gaveta")] bool AbrirGaveta = false,
    [property: JsonPropertyName("ativo")] bool Ativo = true);
