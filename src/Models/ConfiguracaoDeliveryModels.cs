namespace Vellaza.PDVServer.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Configuração de delivery do tenant (taxas, tempo, etc.)
/// </summary>
/// <param name="TaxaEntregaPadrao">Taxa de entrega padrão</param>
/// <param name="PedidoMinimo">Pedido mínimo para delivery</param>
/// <param name="TempoMedioEntregaMin">Tempo médio de entrega em minutos</param>
/// <param name="RegrasEntrega">Regras de entrega em texto livre</param>
/// <param name="Bairros">Lista de bairros com taxas diferenciadas</param>
public record ConfiguracaoDeliveryDto(
    [property: JsonPropertyName("taxa_entrega_padrao")] decimal TaxaEntregaPadrao,
    [property: JsonPropertyName("pedido_minimo")] decimal PedidoMinimo,
    [property: JsonPropertyName("tempo_medio_entrega_min")] int TempoMedioEntregaMin,
    [property: JsonPropertyName("regras_entrega")] string RegrasEntrega,
    [property: JsonPropertyName("bairros")] List<TaxaEntregaBairroDto> Bairros
);

/// <summary>
/// Request para atualizar configurações de delivery.
/// </summary>
/// <param name="TaxaEntregaPadrao">Nova taxa padrão</param>
/// <param name="PedidoMinimo">Novo pedido mínimo</param>
/// <param name="TempoMedioEntregaMin">Novo tempo médio</param>
/// <param name="RegrasEntrega">Novas regras</param>
public record AtualizarConfiguracaoDeliveryRequest(
    [property: JsonPropertyName("taxa_entrega_padrao")] decimal TaxaEntregaPadrao,
    [property: JsonPropertyName("pedido_minimo")] decimal PedidoMinimo,
    [property: JsonPropertyName("tempo_medio_entrega_min")] int TempoMedioEntregaMin,
    [property: JsonPropertyName("regras_entrega")] string RegrasEntrega
);

/// <summary>
/// Request com o motivo do cancelamento.
/// </summary>
/// <param name="Motivo">Motivo do cancelamento (ex: "Cliente desistiu", "Item indisponível", "Erro de pedido")</param>
public record MotivoCancelamentoRequest(
    [property: JsonPropertyName("motivo")] string Motivo
);
