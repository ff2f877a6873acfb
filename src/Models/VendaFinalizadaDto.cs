using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Shape de uma venda finalizada pelo PDV, serializada em JSON.
/// </summary>
public record VendaFinalizadaDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("codigo_venda")] string CodigoVenda,
    [property: JsonPropertyName("data_hora")] string DataHora,
    [property: JsonPropertyName("tipo")] string Tipo,
    [property: JsonPropertyName("identificador")] string? Identificador,
    [property: JsonPropertyName("cliente_nome")] string? ClienteNome,
    [property: JsonPropertyName("cliente_documento")] string? ClienteDocumento,
    [property: JsonPropertyName("itens")] List<ItemPedidoDto> Itens,
    [property: JsonPropertyName("subtotal")] decimal Subtotal,
    [property: JsonPropertyName("desconto")] decimal Desconto,
    [property: JsonPropertyName("taxa_servico")] decimal TaxaServico,
    [property: JsonPropertyName("taxa_entrega")] decimal TaxaEntrega,
    [property: JsonPropertyName("total_liquido")] decimal TotalLiquido,
    // Forma de pagamento principal da venda. Os detalhes das parcelas
    // estão em `Pagamentos`.
    [property: JsonPropertyName("forma_pagamento")] string? FormaPagamento,
    [property: JsonPropertyName("valor_recebido")] decimal ValorRecebido,
    [property: JsonPropertyName("troco")] decimal Troco,
    [property: JsonPropertyName("pix_copia_e_cola")] string? PixCopiaECola,
    [property: JsonPropertyName("pix_txid")] string? PixTxid,
    [property: JsonPropertyName("cortesia")] bool Cortesia,
    [property: JsonPropertyName("motivo_cortesia")] string? MotivoCortesia,
    // Status fiscal (NFC-e/MFe).
    [property: JsonPropertyName("fiscal_emitido")] bool FiscalEmitido,
    [property: JsonPropertyName("fiscal_chave_acesso")] string? FiscalChaveAcesso,
    [property: JsonPropertyName("fiscal_protocolo")] string? FiscalProtocolo,
    [property: JsonPropertyName("fiscal_status")] string? FiscalStatus,
    [property: JsonPropertyName("fiscal_qr_code")] string? FiscalQrCode,
    [property: JsonPropertyName("estoque_deduzido_externo")] bool EstoqueDeduzidoExterno,
    [property: JsonPropertyName("estoque_deduzido_em")] string? EstoqueDeduzidoEm,
    // Múltiplas parcelas de pagamento. Null = sem split.
    [property: JsonPropertyName("pagamentos")] List<PagamentoRegistroDto>? Pagamentos = null,
    // Operador que registrou a venda no PDV. Útil pra fechamento de caixa
    // por funcionário.
    [property: JsonPropertyName("operador_id")] string? OperadorId = null,
    [property: JsonPropertyName("operador_nome")] string? OperadorNome = null,
    [property: JsonPropertyName("operador_perfil")] string? OperadorPerfil = null,
    // Estornos por item/qtd, com o valor total estornado.
    [property: JsonPropertyName("estornos")] List<EstornoRegistroDto>? Estornos = null,
    [property: JsonPropertyName("valor_estornado_total")] decimal ValorEstornadoTotal = 0m,
    [property: JsonPropertyName("status_venda")] string StatusVenda = "CONCLUIDA");
