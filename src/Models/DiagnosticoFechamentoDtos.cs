/*
 * Defines immutable records that carry an open shift's summary and divergence findings as JSON,
 * binding each positional property to a snake_case name through JsonPropertyName so
 * System.Text.Json reads and writes that exact wire shape. ResumoTurnoAtualDto nests lists of
 * VendaResumoTurnoDto and EstornoRegistroDto rows, while DiagnosticoDivergenciaDto stands alone
 * and can point back to a sale by id and code. The records hold data only, with no validation.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Vellaza.PDVServer.Models
{
    /// <summary>
    /// Money fields are decimal, so values like 10.10 keep exact cents through serialization.
    /// Nothing here checks that the per-method totals add up to the gross total or that gross minus
    /// refunds equals net. With default serializer options, a JSON payload that omits either list
    /// yields null rather than an empty list.
    /// </summary>
    public record ResumoTurnoAtualDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("aberto_em")]
        string AbertoEm,
        [property: System.Text.Json.Serialization.JsonPropertyName("total_vendas_contagem")]
        int TotalVendasContagem,
        [property: System.Text.Json.Serialization.JsonPropertyName("sistema_cartoes_total")]
        decimal SistemaCartoesTotal,
        [property: System.Text.Json.Serialization.JsonPropertyName("sistema_pix_total")]
        decimal SistemaPixTotal,
        [property: System.Text.Json.Serialization.JsonPropertyName("sistema_dinheiro_total")]
        decimal SistemaDinheiroTotal,
        [property: System.Text.Json.Serialization.JsonPropertyName("sistema_outros_total")]
        decimal SistemaOutrosTotal,
        [property: System.Text.Json.Serialization.JsonPropertyName("sistema_total_bruto")]
        decimal SistemaTotalBruto,
        [property: System.Text.Json.Serialization.JsonPropertyName("sistema_estornos_total")]
        decimal SistemaEstornosTotal,
        [property: System.Text.Json.Serialization.JsonPropertyName("sistema_total_liquido")]
        decimal SistemaTotalLiquido,
        [property: System.Text.Json.Serialization.JsonPropertyName("estornos_turno")]
        List<EstornoRegistroDto> EstornosTurno,
        [property: System.Text.Json.Serialization.JsonPropertyName("vendas_resumo")]
        List<VendaResumoTurnoDto> VendasResumo
    );

    /// <summary>
    /// DataHora stays a string, so no date parsing or time-zone conversion happens on
    /// deserialization. TemEstorno and ValorEstornado are independent fields, and nothing keeps
    /// them consistent.
    /// </summary>
    public record VendaResumoTurnoDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")]
        string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("codigo")]
        string Codigo,
        [property: System.Text.Json.Serialization.JsonPropertyName("data_hora")]
        string DataHora,
        [property: System.Text.Json.Serialization.JsonPropertyName("tipo")]
        string Tipo,
        [property: System.Text.Json.Serialization.JsonPropertyName("total_liquido")]
        decimal TotalLiquido,
        [property: System.Text.Json.Serialization.JsonPropertyName("forma_pagamento")]
        string FormaPagamento,
        [property: System.Text.Json.Serialization.JsonPropertyName("valor_estornado")]
        decimal ValorEstornado,
        [property: System.Text.Json.Serialization.JsonPropertyName("tem_estorno")]
        bool TemEstorno
    );

    /// <summary>
    /// The two trailing parameters default to null, so code can build a divergence without tying it
    /// to a sale. JSON without those keys also deserializes them as null.
    /// </summary>
    public record DiagnosticoDivergenciaDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("tipo")]
        string Tipo,
        [property: System.Text.Json.Serialization.JsonPropertyName("forma")]
        string Forma,
        [property: System.Text.Json.Serialization.JsonPropertyName("titulo")]
        string Titulo,
        [property: System.Text.Json.Serialization.JsonPropertyName("descricao")]
        string Descricao,
        [property: System.Text.Json.Serialization.JsonPropertyName("diferenca_valor")]
        decimal DiferencaValor,
        [property: System.Text.Json.Serialization.JsonPropertyName("venda_id_relacionada")]
        string? VendaIdRelacionada = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("codigo_venda_relacionada")]
        string? CodigoVendaRelacionada = null
    );
}
