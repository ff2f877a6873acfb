namespace Vellaza.PDVServer.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Configuração de balança integrada ao PDV (checkout e buffet).
/// </summary>
/// <param name="Id">Identificador da balança (ex: balanca_principal)</param>
/// <param name="Nome">Nome amigável da balança</param>
/// <param name="PortaSerial">Porta COM (ex: COM1, COM3, COM4)</param>
/// <param name="BaudRate">Taxa de transmissão (padrão: 9600)</param>
/// <param name="DataBits">Bits de dados (padrão: 8)</param>
/// <param name="Protocolo">Protocolo de comunicação (padrão: TOLEDO_PRIX)</param>
/// <param name="Ativo">Se a balança está habilitada para leitura</param>
public record BalancaConfigDto(
    [property: JsonPropertyName("id")] string Id = "balanca_principal",
    [property: JsonPropertyName("nome")] string Nome = "Balança Checkout / Buffet",
    [property: JsonPropertyName("porta_serial")] string PortaSerial = "COM1",
    [property: JsonPropertyName("baud_rate")] int BaudRate = 9600,
    [property: JsonPropertyName("data_bits")] int DataBits = 8,
    [property: JsonPropertyName("protocolo")] string Protocolo = "TOLEDO_PRIX",
    [property: JsonPropertyName("ativo")] bool Ativo = true
);
