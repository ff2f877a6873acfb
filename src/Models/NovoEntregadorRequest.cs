namespace Vellaza.PDVServer.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Request para cadastrar novo entregador.
/// Usado pelo gerente para registrar um novo entregador.
/// </summary>
/// <param name="Nome">Nome completo do entregador</param>
/// <param name="Telefone">Telefone do entregador</param>
/// <param name="Veiculo">Tipo de veículo: MOTO, BICICLETA, CARRO</param>
/// <param name="Placa">Placa do veículo (opcional)</param>
/// <param name="ChavePix">Chave PIX para pagamento (opcional)</param>
/// <param name="ValorDiaria">Valor diária acordada (opcional)</param>
/// <param name="RecebePorEntrega">Se recebe comissão por entrega</param>
/// <param name="TaxaPorEntrega">Valor da taxa por entrega (opcional)</param>
public record NovoEntregadorRequest(
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("telefone")] string Telefone,
    [property: JsonPropertyName("veiculo")] string Veiculo = "MOTO",
    [property: JsonPropertyName("placa")] string? Placa = null,
    [property: JsonPropertyName("chave_pix")] string? ChavePix = null,
    [property: JsonPropertyName("valor_diaria")] decimal ValorDiaria = 0,
    [property: JsonPropertyName("recebe_por_entrega")] bool RecebePorEntrega = false,
    [property: JsonPropertyName("taxa_por_entrega")] decimal TaxaPorEntrega = 0
);
