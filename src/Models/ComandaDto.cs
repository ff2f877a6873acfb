/*
 * Defines an immutable data record for a comanda and its JSON shape, with each property mapped to
 * a snake_case key through System.Text.Json attributes. It nests lists of other record types for
 * rounds, items, payments, audit entries and reversals, and carries money amounts as decimal.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models
{
    /// <summary>
    /// The `property:` target puts each JsonPropertyName on the generated property, which
    /// System.Text.Json also uses to bind constructor parameters during deserialization. The last
    /// nine parameters have defaults, so callers may omit them; Estornos then stays null rather
    /// than an empty list. Record equality compares the List members by reference, so two instances
    /// with equal contents but separate lists are unequal.
    /// </summary>
    public record ComandaDto(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("comanda_id")] string ComandaId,
        [property: JsonPropertyName("mesa_id")] string? MesaId,
        [property: JsonPropertyName("mesa_nome")] string MesaNome,
        [property: JsonPropertyName("cliente_nome")] string? ClienteNome,
        [property: JsonPropertyName("pessoas")] int Pessoas,
        [property: JsonPropertyName("garcom")] string Garcom,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("aberta_em")] string AbertaEm,
        [property: JsonPropertyName("fechada_em")] string? FechadaEm,
        [property: JsonPropertyName("rodadas")] List<RodadaComandaDto> Rodadas,
        [property: JsonPropertyName("itens")] List<ItemPedidoDto> Itens,
        [property: JsonPropertyName("valores")] ValoresComandaDto Valores,
        [property: JsonPropertyName("pagamentos_registrados")] List<PagamentoRegistroDto> PagamentosRegistrados,
        [property: JsonPropertyName("saldo_restante")] decimal SaldoRestante,
        [property: JsonPropertyName("possui_cortesia")] bool PossuiCortesia,
        [property: JsonPropertyName("liquidado_como_cortesia")] bool LiquidadoComoCortesia,
        [property: JsonPropertyName("motivo_cortesia")] string? MotivoCortesia,
        [property: JsonPropertyName("auditoria")] List<AuditoriaComandaDto> Auditoria,
        [property: JsonPropertyName("fiscal_chave_acesso")] string? FiscalChaveAcesso = null,
        [property: JsonPropertyName("fiscal_protocolo")] string? FiscalProtocolo = null,
        [property: JsonPropertyName("fiscal_contingencia")] bool FiscalContingencia = false,
        [property: JsonPropertyName("pulseira")] string? Pulseira = null,
        [property: JsonPropertyName("chamando_garcom")] bool ChamandoGarcom = false,
        [property: JsonPropertyName("chamada_garcom_em")] string? ChamadaGarcomEm = null,
        [property: JsonPropertyName("venda_id")] string? VendaId = null,
        [property: JsonPropertyName("valor_estornado_total")] decimal ValorEstornadoTotal = 0.0m,
        [property: JsonPropertyName("estornos")] List<EstornoRegistroDto>? Estornos = null
    );
}
