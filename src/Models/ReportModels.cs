/*
 * Defines immutable report payloads that System.Text.Json reads and writes under the snake_case
 * Portuguese names given in each JsonPropertyName attribute. Two summary records each carry a
 * reporting period and hold lists of detail rows. The service-tax summary nests per-attendant rows
 * and per-order rows. The courier summary nests per-courier rows, which in turn nest their
 * delivery rows. No record computes anything, so totals, percentages and positions hold whatever
 * values the creator passes to the constructor.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models
{
    /// <summary>
    /// The property: target attaches each JsonPropertyName to the generated property rather than to
    /// the constructor parameter, and that is what makes the serializer use it; without the target
    /// the JSON would carry the C# property name instead.
    /// </summary>
    public record ProductSalesItemDto(
        [property: JsonPropertyName("posicao")] int Posicao,
        [property: JsonPropertyName("produto_id")] string ProdutoId,
        [property: JsonPropertyName("nome")] string Nome,
        [property: JsonPropertyName("categoria")] string Categoria,
        [property: JsonPropertyName("quantidade_vendida")] decimal QuantidadeVendida,
        [property: JsonPropertyName("unidade")] string Unidade,
        [property: JsonPropertyName("faturamento_total")] decimal FaturamentoTotal,
        [property: JsonPropertyName("preco_medio")] decimal PrecoMedio,
        [property: JsonPropertyName("participacao_percent")] decimal ParticipacaoPercent,
        [property: JsonPropertyName("classificacao_abc")] string ClassificacaoAbc,
        [property: JsonPropertyName("disponivel_loja")] bool DisponivelLoja,
        [property: JsonPropertyName("disponivel_delivery")] bool DisponivelDelivery,
        [property: JsonPropertyName("aplica_taxa_servico")] bool AplicaTaxaServico
    );

    /// <summary>
    /// The period bounds are plain strings, so they serialize exactly as supplied, with no date
    /// formatting. Record equality compares the two lists by reference, so two summaries holding
    /// equal rows in different list instances are not equal.
    /// </summary>
    public record ServiceTaxReportSummaryDto(
        [property: JsonPropertyName("periodo_inicio")] string PeriodoInicio,
        [property: JsonPropertyName("periodo_fim")] string PeriodoFim,
        [property: JsonPropertyName("total_arrecadado")] decimal TotalArrecadado,
        [property: JsonPropertyName("total_contas_pagas")] int TotalContasPagas,
        [property: JsonPropertyName("total_contas_isentas")] int TotalContasIsentas,
        [property: JsonPropertyName("total_geral_contas")] int TotalGeralContas,
        [property: JsonPropertyName("percentual_adesao")] decimal PercentualAdesao,
        [property: JsonPropertyName("media_por_conta")] decimal MediaPorConta,
        [property: JsonPropertyName("atendentes")] List<WaiterServiceTaxDto> Atendentes,
        [property: JsonPropertyName("pedidos")] List<ServiceTaxOrderItemDto> Pedidos
    );

    /// <summary>
    /// Subtotal, TaxaServico and TotalFinal are independent constructor values alongside the Isenta
    /// flag. Nothing here derives TotalFinal from the other fields, so their consistency depends
    /// entirely on the code that builds the row.
    /// </summary>
    public record ServiceTaxOrderItemDto(
        [property: JsonPropertyName("identificador")] string Identificador,
        [property: JsonPropertyName("cliente")] string Cliente,
        [property: JsonPropertyName("atendente")] string Atendente,
        [property: JsonPropertyName("data_hora")] string DataHora,
        [property: JsonPropertyName("subtotal")] decimal Subtotal,
        [property: JsonPropertyName("taxa_servico")] decimal TaxaServico,
        [property: JsonPropertyName("isenta")] bool Isenta,
        [property: JsonPropertyName("total_final")] decimal TotalFinal
    );

    /// <summary>
    /// One row per attendant in the service-tax summary, whose Atendentes list holds these rows.
    /// </summary>
    public record WaiterServiceTaxDto(
        [property: JsonPropertyName("atendente")] string Atendente,
        [property: JsonPropertyName("total_atendimentos")] int TotalAtendimentos,
        [property: JsonPropertyName("valor_servico_gerado")] decimal ValorServicoGerado,
        [property: JsonPropertyName("participacao_percent")] decimal ParticipacaoPercent
    );

    /// <summary>
    /// The Entregadores list nests full CourierPerformanceDto objects, and each of those nests its
    /// own deliveries, so one summary serializes to a three-level JSON tree.
    /// </summary>
    public record CourierReportSummaryDto(
        [property: JsonPropertyName("periodo_inicio")] string PeriodoInicio,
        [property: JsonPropertyName("periodo_fim")] string PeriodoFim,
        [property: JsonPropertyName("total_entregas")] int TotalEntregas,
        [property: JsonPropertyName("total_diarias")] decimal TotalDiarias,
        [property: JsonPropertyName("total_repasse")] decimal TotalRepasse,
        [property: JsonPropertyName("entregadores")] List<CourierPerformanceDto> Entregadores
    );

    /// <summary>
    /// Placa and ChavePix are the only nullable members in this file. A null value is written as
    /// JSON null unless the serializer options are set to skip nulls.
    /// </summary>
    public record CourierPerformanceDto(
        [property: JsonPropertyName("entregador_id")] string EntregadorId,
        [property: JsonPropertyName("nome")] string Nome,
        [property: JsonPropertyName("telefone")] string Telefone,
        [property: JsonPropertyName("veiculo")] string Veiculo,
        [property: JsonPropertyName("placa")] string? Placa,
        [property: JsonPropertyName("chave_pix")] string? ChavePix,
        [property: JsonPropertyName("total_entregas")] int TotalEntregas,
        [property: JsonPropertyName("total_taxas_entrega")] decimal TotalTaxasEntrega,
        [property: JsonPropertyName("valor_diaria")] decimal ValorDiaria,
        [property: JsonPropertyName("total_repassar")] decimal TotalRepassar,
        [property: JsonPropertyName("entregas")] List<CourierDeliveryItemDto> Entregas
    );

    /// <summary>
    /// Status is a free-form string rather than an enum, so any value passes through serialization
    /// unchecked.
    /// </summary>
    public record CourierDeliveryItemDto(
        [property: JsonPropertyName("pedido_id")] string PedidoId,
        [property: JsonPropertyName("codigo")] string Codigo,
        [property: JsonPropertyName("cliente_nome")] string ClienteNome,
        [property: JsonPropertyName("bairro")] string Bairro,
        [property: JsonPropertyName("data_hora")] string DataHora,
        [property: JsonPropertyName("taxa_entrega")] decimal TaxaEntrega,
        [property: JsonPropertyName("status")] string Status
    );
}
