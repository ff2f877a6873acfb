/*
 * Builds two receipt layouts as HTML strings: the NFC-e DANFE for a completed sale, and a
 * refund/return voucher. Both methods append inline-styled markup to a StringBuilder in the same
 * top-to-bottom order as the printed slip, all inside one outer div capped at 300px wide, and
 * return the finished string. Every value taken from the sale, the refund or the store config
 * passes through Html, which encodes it. The DANFE also uses FormatarChaveAcesso to split the
 * access key into groups. Optional blocks appear only when their source value is non-empty or
 * greater than zero.
 */
using System.Net;
using System.Text;
using Vellaza.PDVServer.Models;

namespace Vellaza.PDVServer.Printing;

public static class DanfeReceiptFormatter
{
    /// <summary>
    /// venda, config and venda.Itens are read without null checks; null string fields only become
    /// empty text through Html.
    /// </summary>
    public static string FormatarDanfeNfceHtml(VendaFinalizadaDto venda, StoreConfigDto config)
    {
        var sb = new StringBuilder();
        
        // Contingency is detected only by this exact, case-sensitive status; any other value,
        // including null, prints no contingency box.
        var isContingencia = venda.FiscalStatus == "CONTINGENCIA";
        // Approximate tax is a flat 18% of the net total, rounded to two places with the default
        // to-even midpoint rule: a net total of 57.90 gives 10.422, printed as 10.42.
        var aproxTotalTax = Math.Round(venda.TotalLiquido * 0.18m, 2);

        // ─── 1. Cabeçalho da Loja ───
        sb.Append("<div style=\"font-family: 'Courier New', Courier, monospace; font-size: 11px; line-height: 1.3; color: #000; width: 100%; max-width: 300px; margin: 0 auto; text-align: left;\">");
        
        // Logo da Loja
        sb.Append("<div style=\"text-align: center; margin-bottom: 6px;\">");
        // The logo loads from the server's config endpoint; onerror hides the image, so a missing
        // logo leaves no broken-image icon.
        sb.Append("<img src=\"/api/v1/config/logo\" alt=\"Logo da Empresa\" style=\"max-height: 54px; max-width: 150px; object-fit: contain; margin: 0 auto 4px auto; display: block;\" onerror=\"this.style.display='none';\" />");
        sb.Append($"<div style=\"font-weight: bold; font-size: 14px;\">{Html(config.NomeFantasia)}</div>");
        sb.Append("</div>");
        sb.Append($"<div style=\"text-align: center; font-size: 10px;\">{Html(config.RazaoSocial)}</div>");
        sb.Append($"<div style=\"text-align: center; font-size: 9px;\">CNPJ: {Html(config.Cnpj)} • IE: {Html(config.InscricaoEstadual)}</div>");
        sb.Append($"<div style=\"text-align: center; font-size: 9px;\">{Html(config.Logradouro)}, {Html(config.Numero)} - {Html(config.Bairro)} - {Html(config.Cidade)}/{Html(config.Uf)}</div>");
        sb.Append($"<div style=\"text-align: center; font-size: 9px;\">Tel: {Html(config.Telefone)}</div>");
        
        sb.Append("<div style=\"border-top: 1px dashed #000; margin: 6px 0;\"></div>");
        sb.Append("<div style=\"text-align: center; font-weight: bold; font-size: 11px;\">DANFE NFC-e</div>");
        sb.Append("<div style=\"text-align: center; font-size: 9px;\">Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica</div>");
        sb.Append("<div style=\"text-align: center; font-size: 8px; color: #444;\">NÃO PERMITE APROVEITAMENTO DE CRÉDITO DE ICMS</div>");
        
        // This boxed warning sits between the title block and the item list only for contingency
        // sales.
        if (isContingencia)
        {
            sb.Append("<div style=\"border: 2px solid #000; padding: 4px; margin: 6px 0; text-align: center; font-weight: bold; font-size: 11px;\">");
            sb.Append("EMITIDA EM CONTINGÊNCIA<br><span style=\"font-size: 8px; font-weight: normal;\">Pendente de autorização</span>");
            sb.Append("</div>");
        }

        sb.Append("<div style=\"border-top: 1px dashed #000; margin: 6px 0;\"></div>");

        // ─── 2. Itens Comprados ───
        sb.Append("<div style=\"display: flex; justify-content: space-between; font-weight: bold; font-size: 9px; margin-bottom: 4px;\">");
        sb.Append("<span># CÓDIGO | DESCRIÇÃO | QTD x UNIT</span>");
        sb.Append("<span>TOTAL</span>");
        sb.Append("</div>");

        // Item numbers come from each item's position in the list, not from any field of the item.
        for (int i = 0; i < venda.Itens.Count; i++)
        {
            var item = venda.Itens[i];
            // An item counts as weighed if its unit is exactly "KG" or its type is exactly "peso";
            // both comparisons are case-sensitive.
            var isPeso = item.Unidade == "KG" || item.Tipo == "peso";
            // Counted items show quantity with no decimals (2 prints as 2x), weighed items with
            // three decimals (0.5 prints as 0.500 kg). The weighing label is added in brackets
            // only when it is not null.
            var linhaDesc = !isPeso
                ? $"{item.Quantidade:F0}x R$ {item.PrecoUnitario:F2}  {Html(item.Nome)}"
                : $"{item.Quantidade:F3} kg x R$ {item.PrecoUnitario:F2}  {Html(item.Nome)}{(item.RotuloPesagem != null ? " [" + Html(item.RotuloPesagem) + "]" : "")}";
                
            sb.Append("<div style=\"display: flex; justify-content: space-between; margin-bottom: 2px;\">");
            // D3 pads the sequence to three digits, so the first item prints as 001.
            sb.Append($"<span style=\"font-size: 10px;\">{i + 1:D3} {linhaDesc}</span>");
            sb.Append($"<span style=\"font-size: 10px; font-weight: bold;\">R$ {item.PrecoTotal:F2}</span>");
            sb.Append("</div>");

            // Tara se presente
            if (isPeso && item.TaraKg.HasValue)
            {
                // When the gross weight is absent, it is rebuilt as net quantity plus tare; for
                // example 0.480 + 0.020 prints Bruto: 0.500 kg.
                sb.Append($"<div style=\"font-size: 9px; color: #555; padding-left: 12px;\">> Tara: {item.TaraKg.Value:F3} kg (Bruto: {(item.PesoBrutoKg ?? item.Quantidade + item.TaraKg.Value):F3} kg)</div>");
            }
        }

        sb.Append("<div style=\"border-top: 1px dashed #000; margin: 6px 0;\"></div>");

        // ─── 3. Totais ───
        sb.Append("<div style=\"display: flex; justify-content: space-between;\">");
        // This counts item lines, not the sum of quantities, so three units of one product count
        // as 1.
        sb.Append($"<span>Qtd. Total de Itens:</span><span>{venda.Itens.Count}</span>");
        sb.Append("</div>");
        sb.Append("<div style=\"display: flex; justify-content: space-between;\">");
        sb.Append($"<span>Subtotal dos Produtos:</span><span>R$ {venda.Subtotal:F2}</span>");
        sb.Append("</div>");
        // Discount, service fee and change rows are skipped when zero or negative.
        if (venda.Desconto > 0)
        {
            sb.Append("<div style=\"display: flex; justify-content: space-between;\">");
            sb.Append($"<span>Desconto:</span><span>- R$ {venda.Desconto:F2}</span>");
            sb.Append("</div>");
        }
        if (venda.TaxaServico > 0)
        {
            sb.Append("<div style=\"display: flex; justify-content: space-between;\">");
            sb.Append($"<span>Taxa de Serviço:</span><span>R$ {venda.TaxaServico:F2}</span>");
            sb.Append("</div>");
        }

        sb.Append("<div style=\"display: flex; justify-content: space-between; font-size: 13px; font-weight: bold; border-top: 1px solid #000; padding-top: 3px; margin-top: 3px;\">");
        // The total shown is TotalLiquido as received; it is not recomputed here from subtotal,
        // discount and fee.
        sb.Append($"<span>VALOR TOTAL R$:</span><span>R$ {venda.TotalLiquido:F2}</span>");
        sb.Append("</div>");

        // Forma de pagamento
        sb.Append("<div style=\"display: flex; justify-content: space-between; margin-top: 4px;\">");
        sb.Append($"<span>Forma de Pagamento:</span><span style=\"font-weight: bold;\">{Html(venda.FormaPagamento)}</span>");
        sb.Append("</div>");
        if (venda.Troco > 0)
        {
            sb.Append("<div style=\"display: flex; justify-content: space-between;\">");
            sb.Append($"<span>Troco:</span><span>R$ {venda.Troco:F2}</span>");
            sb.Append("</div>");
        }

        // Justificativa de Cortesia
        if (venda.Cortesia)
        {
            sb.Append("<div style=\"border: 1px dashed #000; padding: 4px; margin: 6px 0; text-align: center; font-weight: bold; font-size: 10px;\">");
            sb.Append("*** CORTESIA DA CASA ***");
            // The cortesia box prints even without a reason; the Motivo line is added only when
            // one is present.
            if (!string.IsNullOrEmpty(venda.MotivoCortesia))
            {
                sb.Append($"<br><span style=\"font-size: 8px; font-weight: normal;\">Motivo: {Html(venda.MotivoCortesia)}</span>");
            }
            sb.Append("</div>");
        }

        sb.Append("<div style=\"border-top: 1px dashed #000; margin: 6px 0;\"></div>");

        // ─── 4. Tributos Aproximados ───
        sb.Append($"<div style=\"font-size: 8px; text-align: center; color: #333;\">Tributos Incidentes Totais (Lei Fed. 12.741/2012): R$ {aproxTotalTax:F2} (18.00%)</div>");

        // ─── 5. Chave de Acesso & Consultas ───
        if (!string.IsNullOrEmpty(venda.FiscalChaveAcesso))
        {
            // Protocol, issue time and QR code all sit inside this block, so none of them prints
            // when the access key is empty.
            var chave = FormatarChaveAcesso(venda.FiscalChaveAcesso);
            sb.Append("<div style=\"border-top: 1px dashed #000; margin: 6px 0;\"></div>");
            sb.Append("<div style=\"text-align: center; font-weight: bold; font-size: 9px;\">CONSULTA PELA CHAVE DE ACESSO NO PORTAL DA SEFAZ:</div>");
            sb.Append($"<div style=\"text-align: center; font-size: 9px; font-weight: bold; letter-spacing: 0.5px; margin: 2px 0;\">{Html(chave)}</div>");
            if (!string.IsNullOrEmpty(venda.FiscalProtocolo))
            {
                sb.Append($"<div style=\"text-align: center; font-size: 8px;\">Protocolo: {Html(venda.FiscalProtocolo)}</div>");
            }
            sb.Append($"<div style=\"text-align: center; font-size: 8px;\">Data/Hora Emissão: {Html(venda.DataHora)}</div>");

            // QR code da SEFAZ em destaque
            if (!string.IsNullOrEmpty(venda.FiscalQrCode))
            {
                // The QR image comes from an external QR generation service. The SEFAZ payload is
                // URL-escaped into the data parameter, then the whole URL is HTML-encoded for the
                // src attribute. The QR code therefore only renders where that service can be
                // reached.
                var qrUrl = "https://api.qrserver.com/v1/create-qr-code/?size=150x150&data=" + Uri.EscapeDataString(venda.FiscalQrCode);
                sb.Append("<div style=\"text-align: center; margin: 8px 0;\">");
                sb.Append("<div style=\"font-size: 8px; margin-bottom: 2px;\">Consulta via leitor QR Code:</div>");
                sb.Append($"<img src=\"{Html(qrUrl)}\" alt=\"QR Code NFC-e\" style=\"width: 130px; height: 130px; display: inline-block;\" />");
                sb.Append("</div>");
            }
        }

        // ─── 6. Rodapé do Cliente & Operador ───
        sb.Append("<div style=\"border-top: 1px dashed #000; margin: 6px 0;\"></div>");
        // An empty document prints the customer as not identified, even if a name exists; with a
        // document, a null name becomes empty text.
        sb.Append($"<div style=\"font-size: 8px; text-align: center;\">CONSUMIDOR: {(string.IsNullOrEmpty(venda.ClienteDocumento) ? "NÃO IDENTIFICADO" : Html(venda.ClienteNome) + " (CPF/CNPJ: " + Html(venda.ClienteDocumento) + ")")}</div>");
        if (!string.IsNullOrEmpty(venda.OperadorNome))
        {
            // The operator name is uppercased before encoding, and a null profile falls back to
            // "CAIXA".
            sb.Append($"<div style=\"font-size: 8px; text-align: center; margin-top: 2px; font-weight: bold;\">OPERADOR: {Html(venda.OperadorNome.ToUpper())} ({Html(venda.OperadorPerfil ?? "CAIXA")})</div>");
        }
        sb.Append("<div style=\"text-align: center; font-size: 8px; color: #666; margin-top: 4px;\">Vellaza PDV • Sistema de Alta Performance</div>");

        sb.Append("</div>");
        return sb.ToString();
    }

    // ─── Comprovante de Estorno / Devolução de Venda ───
    public static string FormatarComprovanteEstornoHtml(EstornoRegistroDto estorno, VendaFinalizadaDto? venda, StoreConfigDto config)
    {
        // venda may be null; then the sale identifier and original value rows are left out, and
        // every other row comes from estorno alone.
        var sb = new StringBuilder();

        sb.Append("<div style=\"font-family: 'Courier New', Courier, monospace; font-size: 11px; line-height: 1.3; color: #000; width: 100%; max-width: 300px; margin: 0 auto; text-align: left;\">");
        
        sb.Append("<div style=\"text-align: center; margin-bottom: 6px;\">");
        sb.Append("<img src=\"/api/v1/config/logo\" alt=\"Logo da Empresa\" style=\"max-height: 50px; max-width: 140px; object-fit: contain; margin: 0 auto 4px auto; display: block;\" onerror=\"this.style.display='none';\" />");
        sb.Append($"<div style=\"font-weight: bold; font-size: 14px;\">{Html(config.NomeFantasia)}</div>");
        sb.Append($"<div style=\"font-size: 9px;\">CNPJ: {Html(config.Cnpj)}</div>");
        sb.Append("<div style=\"border-top: 1px dashed #000; margin: 6px 0;\"></div>");
        sb.Append("<div style=\"font-weight: bold; font-size: 12px;\">COMPROVANTE DE ESTORNO & DEVOLUÇÃO</div>");
        sb.Append("<div style=\"font-size: 8px; color: #444;\">DOCUMENTO DE AUDITORIA & CONCILIAÇÃO DE CAIXA</div>");
        sb.Append($"<div style=\"font-size: 10px; font-weight: bold; margin-top: 2px;\">ID: {Html(estorno.Id)}</div>");
        sb.Append("</div>");

        sb.Append("<div style=\"border-top: 1px dashed #000; margin: 6px 0;\"></div>");

        sb.Append("<div style=\"font-size: 10px; margin-bottom: 4px;\">");
        sb.Append($"<div><strong>Data/Hora:</strong> {Html(estorno.DataHora)}</div>");
        // The refund's own sale code always prints, with the sale identifier in parentheses only
        // when venda is given.
        sb.Append($"<div><strong>Venda Original:</strong> {Html(estorno.CodigoVenda)} {(venda != null ? "(" + Html(venda.Identificador) + ")" : "")}</div>");
        if (venda != null)
        {
            // The original value comes from the sale, but the payment method label comes from the
            // refund record.
            sb.Append($"<div><strong>Valor Original:</strong> R$ {venda.TotalLiquido:F2} (via {Html(estorno.FormaOriginal)})</div>");
        }
        sb.Append("</div>");

        sb.Append("<div style=\"background: #f0f0f0; border: 1px solid #000; padding: 6px; margin: 8px 0; text-align: center;\">");
        sb.Append($"<div style=\"font-size: 11px; font-weight: bold;\">TIPO: ESTORNO {Html(estorno.Tipo)}</div>");
        // The minus sign is fixed text, and ValorEstornado is printed exactly as stored.
        sb.Append($"<div style=\"font-size: 15px; font-weight: 900; color: #000;\">VALOR: -R$ {estorno.ValorEstornado:F2}</div>");
        sb.Append($"<div style=\"font-size: 11px; margin-top: 2px;\"><strong>FORMA DEVOLVIDA:</strong> {Html(estorno.FormaEstorno)}</div>");
        // The PIX/reference line appears only when a receipt key is present.
        if (!string.IsNullOrEmpty(estorno.ChavePixComprovante))
        {
            sb.Append($"<div style=\"font-size: 9px; margin-top: 2px;\">Ref/Pix: {Html(estorno.ChavePixComprovante)}</div>");
        }
        // The remaining sale balance is read from the refund record, not computed from the sale
        // and refunded values.
        sb.Append($"<div style=\"font-size: 9px; margin-top: 4px; color: #444;\">Saldo Remanescente da Venda: R$ {estorno.SaldoRemanescenteVenda:F2}</div>");
        sb.Append("</div>");

        sb.Append("<div style=\"font-size: 10px; margin-bottom: 6px;\">");
        sb.Append($"<div><strong>Motivo/Justificativa:</strong> {Html(estorno.Motivo)}</div>");
        sb.Append($"<div><strong>Autorizado por:</strong> {Html(estorno.AutorizadoPorNome)} ({Html(estorno.AutorizadoPorPerfil)})</div>");
        if (!string.IsNullOrEmpty(estorno.OperadorCaixaNome))
        {
            sb.Append($"<div><strong>Operador de Caixa:</strong> {Html(estorno.OperadorCaixaNome)}</div>");
        }
        sb.Append("</div>");

        sb.Append("<div style=\"margin-top: 25px; text-align: center;\">");
        // The customer signature line is left blank, while the manager line below repeats the
        // authorizer's name above its caption.
        sb.Append("<div style=\"border-top: 1px solid #000; width: 85%; margin: 0 auto; padding-top: 4px; font-size: 9px;\">Assinatura do Cliente / Destinatário</div>");
        sb.Append("</div>");
        sb.Append("<div style=\"margin-top: 20px; text-align: center; margin-bottom: 15px;\">");
        sb.Append($"<div style=\"border-top: 1px solid #000; width: 85%; margin: 0 auto; padding-top: 4px; font-size: 9px;\">{Html(estorno.AutorizadoPorNome)}<br>Visto do Gerente / Administrador</div>");
        sb.Append("</div>");

        sb.Append("<div style=\"text-align: center; font-size: 8px; color: #666;\">Vellaza PDV • Trilha Segura de Auditoria</div>");
        sb.Append("</div>");

        return sb.ToString();
    }

    private static string Html(object? valor)
    {
        // Null becomes an empty string; any other value is turned to text with its own ToString
        // before HTML encoding.
        return WebUtility.HtmlEncode(valor?.ToString() ?? string.Empty);
    }

    private static string FormatarChaveAcesso(string chave)
    {
        // Keys that are not exactly 44 characters are returned unchanged.
        if (chave.Length != 44) return chave;
        var sb = new StringBuilder();
        // A 44-character key yields 11 groups of 4, each followed by a space; Trim drops the final
        // space, leaving 54 characters.
        for (int i = 0; i < 44; i += 4)
        {
            sb.Append(chave.Substring(i, 4)).Append(' ');
        }
        return sb.ToString().Trim();
    }
}
