/*
 * Carries one cash-register closing as a single immutable positional record for System.Text.Json,
 * pairing operator-entered amounts with system-side amounts, per-category differences, a status
 * string, diagnostics and included reversals. No value is computed or checked here, so any
 * consistency between the informed, system and difference fields depends on whoever builds the
 * record.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Each JsonPropertyName is applied to the generated property, and System.Text.Json binds
/// constructor parameters to properties by name, so the snake_case keys work both ways. A key
/// absent from incoming JSON yields null for strings and lists and zero for decimals. Record
/// equality compares the List fields by reference, not by their contents.
/// </summary>
public record FechamentoCaixaDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("data_hora_fechamento")] string DataHoraFechamento,
    [property: JsonPropertyName("data_hora_abertura")] string DataHoraAbertura,
    [property: JsonPropertyName("operador_id")] string OperadorId,
    [property: JsonPropertyName("operador_nome")] string OperadorNome,
    [property: JsonPropertyName("operador_perfil")] string OperadorPerfil,
    [property: JsonPropertyName("supervisor_nome")] string SupervisorNome,
    [property: JsonPropertyName("maquinas")] List<MaquinaCartaoFechamentoDto> Maquinas,
    [property: JsonPropertyName("fundo_troco_inicial")] decimal FundoTrocoInicial,
    [property: JsonPropertyName("dinheiro_contado")] decimal DinheiroContado,
    [property: JsonPropertyName("sangrias")] decimal Sangrias,
    [property: JsonPropertyName("dinheiro_liquido")] decimal DinheiroLiquido,
    [property: JsonPropertyName("pix_manual")] decimal PixManual,
    [property: JsonPropertyName("pix_maquininhas_total")] decimal PixMaquininhasTotal,
    [property: JsonPropertyName("pix_total_informado")] decimal PixTotalInformado,
    [property: JsonPropertyName("cartoes_total_informado")] decimal CartoesTotalInformado,
    [property: JsonPropertyName("total_geral_informado")] decimal TotalGeralInformado,
    [property: JsonPropertyName("sistema_cartoes_total")] decimal SistemaCartoesTotal,
    [property: JsonPropertyName("sistema_pix_total")] decimal SistemaPixTotal,
    [property: JsonPropertyName("sistema_dinheiro_total")] decimal SistemaDinheiroTotal,
    [property: JsonPropertyName("sistema_total_liquido")] decimal SistemaTotalLiquido,
    [property: JsonPropertyName("diferenca_cartoes")] decimal DiferencaCartoes,
    [property: JsonPropertyName("diferenca_pix")] decimal DiferencaPix,
    [property: JsonPropertyName("diferenca_dinheiro")] decimal DiferencaDinheiro,
    [property: JsonPropertyName("diferenca_total")] decimal DiferencaTotal,
    [property: JsonPropertyName("status_fechamento")] string StatusFechamento,
    [property: JsonPropertyName("diagnosticos")] List<DiagnosticoDivergenciaDto> Diagnosticos,
    [property: JsonPropertyName("estornos_incluidos")] List<EstornoRegistroDto> EstornosIncluidos,
    [property: JsonPropertyName("observacoes")] string Observacoes
);
