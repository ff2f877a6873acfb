/*
 * Two immutable positional records that System.Text.Json reads and writes under the snake_case
 * names set by JsonPropertyName. The request carries counted amounts and operator data; the
 * response pairs a system summary with informed totals, differences, a status and a diagnostics
 * list.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models
{
    /// <summary>
    /// The property: target puts each JSON name on the generated property, where the serializer
    /// looks. Only the supervisor fields have defaults, so callers may omit them and they stay
    /// null. The opening time stays a raw string and no date parsing happens here.
    /// </summary>
    public record SalvarFechamentoCaixaRequest(
        [property: JsonPropertyName("data_hora_abertura")] string DataHoraAbertura,
        [property: JsonPropertyName("fundo_troco_inicial")] decimal FundoTrocoInicial,
        [property: JsonPropertyName("dinheiro_contado")] decimal DinheiroContado,
        [property: JsonPropertyName("sangrias")] decimal Sangrias,
        [property: JsonPropertyName("pix_manual")] decimal PixManual,
        [property: JsonPropertyName("maquinas")] List<MaquinaCartaoFechamentoDto> Maquinas,
        [property: JsonPropertyName("observacoes")] string Observacoes,
        [property: JsonPropertyName("operador_id")] string OperadorId,
        [property: JsonPropertyName("operador_nome")] string OperadorNome,
        [property: JsonPropertyName("operador_perfil")] string OperadorPerfil,
        [property: JsonPropertyName("supervisor_id")] string? SupervisorId = null,
        [property: JsonPropertyName("supervisor_nome")] string? SupervisorNome = null
    );

    /// <summary>
    /// Every amount is decimal, so sums and differences avoid binary rounding. Status is a free
    /// string with no fixed set of values in this record.
    /// </summary>
    public record DiagnosticoCaixaResponseDto(
        [property: JsonPropertyName("resumo_sistema")] ResumoTurnoAtualDto ResumoSistema,
        [property: JsonPropertyName("informado_cartoes_total")] decimal InformadoCartoesTotal,
        [property: JsonPropertyName("informado_pix_total")] decimal InformadoPixTotal,
        [property: JsonPropertyName("informado_dinheiro_liquido")] decimal InformadoDinheiroLiquido,
        [property: JsonPropertyName("informado_total_geral")] decimal InformadoTotalGeral,
        [property: JsonPropertyName("diferenca_cartoes")] decimal DiferencaCartoes,
        [property: JsonPropertyName("diferenca_pix")] decimal DiferencaPix,
        [property: JsonPropertyName("diferenca_dinheiro")] decimal DiferencaDinheiro,
        [property: JsonPropertyName("diferenca_total")] decimal DiferencaTotal,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("diagnosticos")] List<DiagnosticoDivergenciaDto> Diagnosticos
    );
}
