/*
 * Validates a sale's issuer, recipient and items, then writes an NFC-e (model 65) or NF-e (model
 * 55) document as a compact XML string with no signature element, along with its 44-digit access
 * key. GerarXmlNfe gathers every validation failure before writing anything and returns them all
 * at once if there is any. Otherwise it builds the key from the UF code, emission year and month,
 * CNPJ, model, series, number, emission type and a random code, closed by the CalcularDV check
 * digit. One timestamp from GetDhEmiBrasil feeds the key, dhEmi and dhCont. Payment codes come
 * from DeparaFormaPagamento, and for model 65 a QR code URL from QrCodeGenerator is appended after
 * infNFe.
 */
using System.Text;
using System.Xml;
using Vellaza.PDVServer.Models;

namespace Vellaza.PDVServer.Fiscal;

/// <summary>
/// Suporta emissão de NFC-e (Modelo 65, sem destinatário, focada em varejo) e NF-e (Modelo 55, B2B, com destinatário/CPF/CNPJ).
/// Segue leiaute NF-e/NFC-e v4.00 exigido pela SEFAZ/SVRS.
/// Referência: Manual de Orientação do Contribuinte (MOC) - Versão 7.0
/// </summary>
public static class NfeXmlBuilder
{
    /// <summary>
    /// Returns Sucesso=false with empty XML, key and Id plus every error found, or Sucesso=true
    /// with the XML, the 44-digit key, its "NFe"-prefixed Id and an empty error list. Any modelo
    /// other than 65 takes the NF-e path, and ambiente is written unchanged to tpAmb, where 2 also
    /// swaps in the homologation texts.
    /// </summary>
    public static (bool Sucesso, string XmlNFe, string ChaveAcesso, string IdNfe, List<string> Erros) GerarXmlNfe(
        StoreConfigDto emitente,
        NfeDestinatarioInfo? destinatario,
        List<ItemPedidoDto> itens,
        string formaPagamento,
        int modelo = 65,
        int ambiente = 2, // Default: Homologação
        int serie = 1,
        long numeroNFe = 1001,
        bool contingencia = false,
        string? motivoContingencia = null,
        List<PagamentoRegistroDto>? pagamentos = null)
    {
        // Errors accumulate instead of returning on the first one, so the caller gets the full
        // list in one pass.
        var erros = new List<string>();

        // 1. Validações Fiscais Críticas
        // CNPJ deve ter 14 dígitos NUMÉRICOS
        var cnpjBruto = LimparDoc(emitente.Cnpj);
        // Drives the mandatory recipient check, tpImp, and whether the QR code block is written.
        bool isNfce = modelo == 65;

        // LimparDoc strips punctuation first, so "12.345.678/0001-90" is checked as 14 digits; a
        // null Cnpj becomes "" and fails the length test.
        if (!ValidarCnpj(cnpjBruto))
        {
            erros.Add("CNPJ do Emitente inválido: " + emitente.Cnpj);
        }

        if (string.IsNullOrWhiteSpace(emitente.InscricaoEstadual))
        {
            erros.Add("Inscrição Estadual do Emitente é obrigatória para emissão fiscal.");
        }

        // A null or empty list is only recorded here; the item loop below is bounded by
        // itens?.Count ?? 0, so it also survives null.
        if (itens == null || itens.Count == 0)
        {
            erros.Add("A nota fiscal deve conter pelo menos 1 item de produto.");
        }

        // Verificação específica do Destinatário para NF-e (Modelo 55)
        var docDest = LimparDoc(destinatario?.Documento ?? "");
        // Only model 55 requires a recipient document; for model 65 an empty one just leaves out
        // the dest group.
        if (!isNfce && string.IsNullOrWhiteSpace(docDest))
        {
            erros.Add("Para NF-e (Modelo 55), o CPF ou CNPJ do Destinatário é obrigatório por lei.");
        }

        // A document with another length, such as 12 digits, skips both check-digit branches and
        // falls through to the length error.
        if (!string.IsNullOrWhiteSpace(docDest))
        {
            if (docDest.Length == 11 && !ValidarCpf(docDest))
            {
                erros.Add("CPF do Destinatário inválido: " + destinatario?.Documento);
            }
            else if (docDest.Length == 14 && !ValidarCnpj(docDest))
            {
                erros.Add("CNPJ do Destinatário inválido: " + destinatario?.Documento);
            }
            else if (docDest.Length != 11 && docDest.Length != 14)
            {
                erros.Add("CPF/CNPJ do Destinatário deve ter 11 ou 14 dígitos: " + destinatario?.Documento);
            }
        }

        decimal vProdTotal = 0;
        // The loop validates each item and sums PrecoTotal into vProdTotal, which later becomes
        // both vProd and vNF in the totals and the QR code total.
        for (int idx = 0; idx < (itens?.Count ?? 0); idx++) // Null safe iteration
        {
            var item = itens![idx];
            // Missing NCM or CFOP fall back to fixed defaults, and the same defaults are applied
            // again when the det groups are written, so validation and output agree.
            var ncm = LimparDoc(item.Fiscal?.Ncm ?? "21069090");
            var cfop = LimparDoc(item.Fiscal?.Cfop ?? "5102");

            // A value that cleans down to "00" is accepted despite not having 8 digits.
            if (ncm.Length != 8 && ncm != "00") // "00" caso use itens de serviço/isentos
                erros.Add($"Item {idx + 1} ({item.Nome}): NCM deve conter 8 dígitos.");

            if (cfop.Length != 4)
                erros.Add($"Item {idx + 1} ({item.Nome}): CFOP deve conter 4 dígitos.");

            // Regra de Substituição Tributária (CFOP 5405 ou CSOSN 500 exigem CEST de 7 dígitos)
            if ((cfop == "5405" || item.Fiscal?.Csosn == "500"))
            {
                var cest = LimparDoc(item.Fiscal?.Cest ?? "");
                if (string.IsNullOrWhiteSpace(cest) || cest.Length != 7)
                {
                    erros.Add($"Item {idx + 1} ({item.Nome}): Produto com Substituição Tributária (CFOP 5405 / CSOSN 500) exige o código CEST de 7 dígitos.");
                }
            }

            // Valores de produto e venda não podem ser vazios
            if (item.Quantidade <= 0 || item.PrecoUnitario <= 0)
                erros.Add($"Item {idx + 1}: Quantidade e Valor Unitário devem ser maiores que zero.");

            // Only PrecoTotal is summed; it is not recomputed from Quantidade × PrecoUnitario.
            vProdTotal += item.PrecoTotal;
        }

        // Nothing is generated when any error was found, so the key and the random code below are
        // only drawn for valid input.
        if (erros.Count > 0)
        {
            return (false, string.Empty, string.Empty, string.Empty, erros);
        }

        // 2. Montagem do conteúdo para cálculo da Chave de Acesso
        var cUF = emitente.CodigoUfIbge ?? "33"; // RJ padrão
        // Taken once and reused for the key's YYMM, dhEmi and dhCont, so all three come from the
        // same instant.
        var dhEmi = GetDhEmiBrasil();
        // dhEmi starts "yyyy-MM-", so characters 2–3 are the last two year digits and characters
        // 5–6 the month, giving the four-digit YYMM field of the key.
        var aamm = dhEmi[2..4] + dhEmi[5..7];
        // Next's upper bound is exclusive, so the value always has 8 digits; it fills both the
        // key's random field and cNF.
        var random = Random.Shared.Next(10000000, 99999999);

        // Tipo de emissão: 1=normal, 9=NFC-e offline/contingência
        var tpEmis = contingencia ? "9" : "1";

        // Modelo da nota: 65 = NFC-e, 55 = NF-e
        string modeloStr = modelo.ToString("D2");
        // Series is zero-padded to 3 digits and the number to 9, so the key has fixed widths; ide
        // still writes the unpadded values.
        string serieStr = serie.ToString("D3");
        string nNFStr = numeroNFe.ToString("D9");

        // Construção segura da Chave de Acesso com Tipo de Emissão dinâmico
        var chave43 = $"{cUF}{aamm}{cnpjBruto}{modeloStr}{serieStr}{nNFStr}{tpEmis}{random}";
        // Appending the single check digit gives the 44-digit key, and idStr prefixes it with
        // "NFe" for the infNFe Id attribute.
        var dv = CalcularDV(chave43);
        var chaveCompleta = $"{chave43}{dv}";

        string idStr = $"NFe{chaveCompleta}";
        string cnf = random.ToString();

        // Determina o idDest correto baseado nas UFs (1=Interna, 2=Interestadual)
        int idDest = 1;
        // A recipient without UF counts as the issuer's UF, and "EX" is kept as internal, so
        // idDest becomes 2 only for a different Brazilian UF.
        var ufEmi = (emitente.Uf ?? "RJ").ToUpper();
        var ufDest = (destinatario?.Uf ?? ufEmi).ToUpper();
        if (ufDest != ufEmi && ufDest != "EX")
        {
            idDest = 2;
        }

        // 3. Construção do XML com base estrita no layout 4.00 da SEFAZ
        var sb = new StringBuilder();
        // No indentation and no XML declaration keep the output compact; the transmitter strips
        // declarations and whitespace again before wrapping it in SOAP.
        var xmlSettings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = false,
            OmitXmlDeclaration = true
        };

        // The using block disposes the writer, which flushes everything into sb before
        // sb.ToString() is returned.
        using (var writer = XmlWriter.Create(sb, xmlSettings))
        {
            // The default namespace is declared only on NFe; every child inherits it because no
            // other namespace is passed.
            writer.WriteStartElement("NFe", "http://www.portalfiscal.inf.br/nfe");
            writer.WriteStartElement("infNFe");
            writer.WriteAttributeString("versao", "4.00");
            writer.WriteAttributeString("Id", idStr);

            // a) Grupo de Identificação da Nota
            writer.WriteStartElement("ide");
            writer.WriteElementString("cUF", cUF);
            writer.WriteElementString("cNF", cnf);
            // One courtesy item anywhere in the sale switches the operation nature of the whole
            // note.
            writer.WriteElementString("natOp", itens?.Any(x => x.Cortesia) == true ? "REMESSA EM BONIFICACAO OU BRINDE" : "VENDA DE MERCADORIA");
            writer.WriteElementString("mod", modelo.ToString());
            writer.WriteElementString("serie", serie.ToString());
            writer.WriteElementString("nNF", numeroNFe.ToString());
            writer.WriteElementString("dhEmi", dhEmi);
            writer.WriteElementString("tpNF", "1"); // 1=Saída
            writer.WriteElementString("idDest", idDest.ToString());
            writer.WriteElementString("cMunFG", emitente.CodigoMunicipioIbge ?? "3303807"); // Default: Paraty
            writer.WriteElementString("tpImp", isNfce ? "4" : "1"); // 4=Simplificado NFC-e, 1=Normal NF-e
            writer.WriteElementString("tpEmis", tpEmis);
            writer.WriteElementString("cDV", dv.ToString());
            writer.WriteElementString("tpAmb", ambiente.ToString());
            writer.WriteElementString("finNFe", "1"); // 1=NF-e normal
            writer.WriteElementString("indFinal", "1"); // 1=Venda final
            writer.WriteElementString("indPres", "1"); // 1=Presencial
            writer.WriteElementString("procEmi", "0");
            writer.WriteElementString("verProc", "VELLAZA-PDV-1.0");

            // Contingência offline: data/hora e justificativa
            if (contingencia)
            {
                // In contingency the contingency timestamp is the same as the emission timestamp,
                // and a blank reason is replaced by a fixed justification.
                writer.WriteElementString("dhCont", dhEmi);
                writer.WriteElementString("xJust",
                    string.IsNullOrWhiteSpace(motivoContingencia)
                        ? "SEFAZ temporariamente indisponivel para autorizacao online"
                        : motivoContingencia.Trim());
            }

            writer.WriteEndElement(); // ide

            // b) Grupo do Emitente
            writer.WriteStartElement("emit");
            writer.WriteElementString("CNPJ", cnpjBruto);
            writer.WriteElementString("xNome", emitente.RazaoSocial);
            // A null trade name repeats the company name.
            writer.WriteElementString("xFant", emitente.NomeFantasia ?? emitente.RazaoSocial);
            writer.WriteStartElement("enderEmit");
            // Missing address fields fall back to fixed defaults instead of failing validation.
            writer.WriteElementString("xLgr", emitente.Logradouro ?? "Rua Principal");
            writer.WriteElementString("nro", emitente.Numero ?? "100");
            writer.WriteElementString("xBairro", emitente.Bairro ?? "Centro");
            writer.WriteElementString("cMun", emitente.CodigoMunicipioIbge ?? "3303807");
            writer.WriteElementString("xMun", emitente.Cidade ?? "Paraty");
            writer.WriteElementString("UF", ufEmi);
            writer.WriteElementString("CEP", LimparDoc(emitente.Cep ?? "23970000"));
            writer.WriteElementString("cPais", "1058");
            writer.WriteElementString("xPais", "BRASIL");
            writer.WriteEndElement(); // enderEmit
            // Validation only ensured InscricaoEstadual is not blank; here it is reduced to
            // digits.
            writer.WriteElementString("IE", LimparDoc(emitente.InscricaoEstadual));
            // Crt is written as whatever the store configuration holds.
            writer.WriteElementString("CRT", emitente.Crt.ToString()); // 1=Simples Nacional
            writer.WriteEndElement(); // emit

            // c) Grupo do Destinatário (obrigatório para NF-e Modelo 55; opcional para NFC-e Modelo 65)
            if (!string.IsNullOrWhiteSpace(docDest))
            {
                writer.WriteStartElement("dest");
                // After validation the document is 11 or 14 digits, so anything not 14 is a CPF.
                if (docDest.Length == 14)
                    writer.WriteElementString("CNPJ", docDest);
                else
                    writer.WriteElementString("CPF", docDest);

                // In homologation the recipient name is replaced by the fixed test text regardless
                // of the configured name.
                writer.WriteElementString("xNome", ambiente == 2 ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL" : (destinatario?.Nome ?? "CONSUMIDOR FINAL"));
                writer.WriteElementString("indIEDest", "9"); // 9=Não contribuinte
                writer.WriteEndElement(); // dest
            }

            // d) Itens (det)
            for (int i = 0; i < itens!.Count; i++)
            {
                var item = itens[i];
                writer.WriteStartElement("det");
                writer.WriteAttributeString("nItem", (i + 1).ToString());

                // prod
                writer.WriteStartElement("prod");
                // The product code is the 1-based position in the list, matching nItem, not an
                // item identifier.
                writer.WriteElementString("cProd", (i + 1).ToString());
                writer.WriteElementString("cEAN", "SEM GTIN");
                // Only the first item's description is replaced in homologation; the others keep
                // their names.
                string xProd = (ambiente == 2 && i == 0) ? "NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL" : item.Nome;
                writer.WriteElementString("xProd", xProd);

                var ncm = LimparDoc(item.Fiscal?.Ncm ?? "21069090");
                writer.WriteElementString("NCM", ncm);

                // CEST (Obrigatório em casos de ST)
                var cest = LimparDoc(item.Fiscal?.Cest);
                // The CEST tag is written only when the cleaned value has exactly 7 digits; other
                // lengths are silently omitted for non-ST items.
                if (!string.IsNullOrWhiteSpace(cest) && cest.Length == 7)
                {
                    writer.WriteElementString("CEST", cest);
                }

                // cBenef: Código de benefício fiscal estadual. Tag é simplesmente omitida quando
                // o produto não tem benefício — NUNCA usar placeholder ("-", vazio) aqui porque a
                // SEFAZ rejeita a NF-e com erro de schema (Rejeição 278 / "Falha no schema XML").
                if (!string.IsNullOrWhiteSpace(item.Fiscal?.CBenef))
                {
                    writer.WriteElementString("cBenef", item.Fiscal!.CBenef!.Trim().ToUpper());
                }

                // Courtesy items always get CFOP 5910 in the XML, whatever CFOP was configured and
                // validated for them.
                var cfop = item.Cortesia ? "5910" : LimparDoc(item.Fiscal?.Cfop ?? "5102");
                writer.WriteElementString("CFOP", cfop);

                var uCom = (item.Unidade ?? "UN").ToUpper();
                writer.WriteElementString("uCom", uCom);
                // Invariant culture keeps the decimal point a dot regardless of server locale;
                // quantities and unit prices use 4 decimals, values 2.
                writer.WriteElementString("qCom", item.Quantidade.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteElementString("vUnCom", item.PrecoUnitario.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteElementString("vProd", item.PrecoTotal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

                writer.WriteElementString("cEANTrib", "SEM GTIN");
                writer.WriteElementString("uTrib", uCom);
                // Taxable unit, quantity and unit price mirror the commercial ones, so both sets
                // are always equal.
                writer.WriteElementString("qTrib", item.Quantidade.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteElementString("vUnTrib", item.PrecoUnitario.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteElementString("indTot", "1");
                writer.WriteEndElement(); // prod

                // imposto
                writer.WriteStartElement("imposto");
                writer.WriteStartElement("ICMS");

                // The order of the checks matters: a courtesy item gets ICMSSN400 even when it
                // also has CSOSN 500 or CFOP 5405.
                if (item.Cortesia)
                {
                    // ICMSSN400 - Não tributada
                    writer.WriteStartElement("ICMSSN400");
                    writer.WriteElementString("orig", "0");
                    writer.WriteElementString("CSOSN", "400");
                    writer.WriteEndElement();
                }
                else if (item.Fiscal?.Csosn == "500" || cfop == "5405")
                {
                    // ICMSSN500 - ICMS cobrado anteriormente por substituição tributária
                    writer.WriteStartElement("ICMSSN500");
                    writer.WriteElementString("orig", "0");
                    writer.WriteElementString("CSOSN", "500");
                    // Parâmetros zerados de suporte
                    writer.WriteElementString("vBCSTRet", "0.00");
                    writer.WriteElementString("pST", "0.00");
                    writer.WriteElementString("vICMSSubstituto", "0.00");
                    writer.WriteElementString("vICMSSTRet", "0.00");
                    writer.WriteEndElement();
                }
                else
                {
                    // ICMSSN102 - Tributada pelo Simples Nacional sem permissão de crédito
                    writer.WriteStartElement("ICMSSN102");
                    writer.WriteElementString("orig", "0");
                    writer.WriteElementString("CSOSN", "102");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement(); // ICMS

                writer.WriteStartElement("PIS");
                writer.WriteStartElement("PISNT");
                writer.WriteElementString("CST", "07"); // Operação Isenta / Não Tributada
                writer.WriteEndElement();
                writer.WriteEndElement(); // PIS

                writer.WriteStartElement("COFINS");
                writer.WriteStartElement("COFINSNT");
                writer.WriteElementString("CST", "07");
                writer.WriteEndElement();
                writer.WriteEndElement(); // COFINS

                writer.WriteEndElement(); // imposto
                writer.WriteEndElement(); // det
            }

            // e) Totais (total)
            var vProdFormatado = vProdTotal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            writer.WriteStartElement("total");
            writer.WriteStartElement("ICMSTot");
            writer.WriteElementString("vBC", "0.00");
            writer.WriteElementString("vICMS", "0.00");
            writer.WriteElementString("vICMSDeson", "0.00");
            // Tag vFCP (Obrigatória na v4)
            writer.WriteElementString("vFCP", "0.00");
            writer.WriteElementString("vBCST", "0.00");
            writer.WriteElementString("vST", "0.00");
            // Tag vFCPST (Obrigatória na v4)
            writer.WriteElementString("vFCPST", "0.00");
            // Tag vFCPSTRet (Obrigatória na v4)
            writer.WriteElementString("vFCPSTRet", "0.00");
            writer.WriteElementString("vProd", vProdFormatado);
            writer.WriteElementString("vFrete", "0.00");
            writer.WriteElementString("vSeg", "0.00");
            writer.WriteElementString("vDesc", "0.00");
            writer.WriteElementString("vII", "0.00");
            writer.WriteElementString("vIPI", "0.00");
            writer.WriteElementString("vIPIDevol", "0.00");
            writer.WriteElementString("vPIS", "0.00");
            writer.WriteElementString("vCOFINS", "0.00");
            writer.WriteElementString("vOutro", "0.00");
            // vNF equals vProd because every other total, discount included, is written as zero.
            writer.WriteElementString("vNF", vProdFormatado);
            writer.WriteEndElement(); // ICMSTot
            writer.WriteEndElement(); // total

            // f) Transporte (transp) - modFrete=9 = sem frete / retira (obrigatório para todos os modelos NF-e/NFC-e)
            writer.WriteStartElement("transp");
            writer.WriteElementString("modFrete", "9");
            writer.WriteEndElement(); // transp

            // g) Pagamento (obrigatório para NFC-e Modelo 65) - pode listar múltiplos pagamentos
            writer.WriteStartElement("pag");
            // When a payment list is given, each entry becomes its own detPag with its own value
            // and formaPagamento is ignored; their sum is not compared with vNF.
            if (pagamentos != null && pagamentos.Count > 0)
            {
                foreach (var pagto in pagamentos)
                {
                    writer.WriteStartElement("detPag");
                    var tPagPagto = DeparaFormaPagamento(pagto.Forma);
                    writer.WriteElementString("tPag", tPagPagto);
                    writer.WriteElementString("vPag", pagto.Valor.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

                    // Se for cartão de crédito (03), débito (04) ou PIX (17), exige tag <card><tpIntegra>2</tpIntegra></card> na v4
                    if (new[] { "03", "04", "17" }.Contains(tPagPagto))
                    {
                        writer.WriteStartElement("card");
                        writer.WriteElementString("tpIntegra", "2"); // 2=Pagamento Transacionado
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement(); // detPag
                }
            }
            else
            {
                // Fallback legado: usa único parâmetro de método
                writer.WriteStartElement("detPag");
                // With no payment list, a single detPag carries the whole note total under the
                // method mapped from formaPagamento.
                var tPagFallback = DeparaFormaPagamento(formaPagamento);
                writer.WriteElementString("tPag", tPagFallback);
                writer.WriteElementString("vPag", vProdFormatado);

                if (new[] { "03", "04", "17" }.Contains(tPagFallback))
                {
                    writer.WriteStartElement("card");
                    writer.WriteElementString("tpIntegra", "2");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement(); // detPag
            }
            writer.WriteEndElement(); // pag

            // infNFe is closed before infNFeSupl is written, so the supplementary QR code group
            // sits beside infNFe inside NFe.
            writer.WriteEndElement(); // infNFe

            // h) QR Code para NFC-e (Modelo 65)
            if (isNfce)
            {
                // Missing CSC id and code fall back to fixed values; the note total passed is
                // vProdTotal, the same value as vNF.
                var qrCodeUrl = QrCodeGenerator.GerarUrlQrCodeNfce(
                    chaveCompleta,
                    cUF,
                    ambiente,
                    emitente.IdCsc ?? "1",
                    emitente.Csc ?? "CODIGO-CSC-HOMOLOGACAO",
                    contingencia: contingencia,
                    totalNf: vProdTotal);

                writer.WriteStartElement("infNFeSupl");
                writer.WriteElementString("qrCode", qrCodeUrl);
                writer.WriteElementString("urlChave", "http://www.fazenda.rj.gov.br/nfce/consulta");
                writer.WriteEndElement(); // infNFeSupl
            }

            writer.WriteEndElement(); // NFe
        }

        // Erros is always empty at this point, since any error returned earlier.
        return (true, sb.ToString(), chaveCompleta, idStr, erros);
    }

    // --- Utility Helpers ---

    /// <summary>
    /// Retorna a data/hora atual no formato exigido pela SEFAZ / SVRS.
    /// Obtém a hora UTC do servidor, subtrai 5 minutos por precaução (clock skew) e converte para o fuso oficial do Brasil (UTC-3).
    /// </summary>
    public static string GetDhEmiBrasil()
    {
        // Obtém a hora UTC do sistema e subtrai 5 minutos por precaução (clock skew)
        DateTime dhEmi = DateTime.UtcNow.AddMinutes(-5);
        // Converte para fuso de Brasília oficial (UTC-3) sem depender do timezone OS-dependente
        DateTime dhBrasilia = dhEmi.AddHours(-3);
        // Retorna no formato exigido pela SEFAZ com fuso explícito -03:00
        return dhBrasilia.ToString("yyyy-MM-ddTHH:mm:ss-03:00");
    }

    /// <summary>
    /// Applies modulus 11 to the key: weights 2..9 are applied from the rightmost digit leftwards
    /// and restart at 2 after 9. Example for "12": 2×2 + 1×3 = 7, 7 % 11 = 7, digit 11 − 7 = 4.
    /// Remainders 0 and 1 both give 0, so the result is always 0–9. It assumes every character is a
    /// digit; anything else adds its character offset from '0'.
    /// </summary>
    public static int CalcularDV(string chave43)
    {
        int[] pesos = { 2, 3, 4, 5, 6, 7, 8, 9 };
        int soma = 0;
        int pesoIdx = 0;

        for (int i = chave43.Length - 1; i >= 0; i--)
        {
            int digito = chave43[i] - '0';
            soma += digito * pesos[pesoIdx];
            pesoIdx = (pesoIdx + 1) % pesos.Length;
        }

        int resto = soma % 11;
        int dv = (resto == 0 || resto == 1) ? 0 : 11 - resto;
        return dv;
    }

    /// <summary>
    /// Matching is by substring on the upper-cased, trimmed text, so the order of the checks
    /// decides ties: "CORTESIA PIX" maps to "90", and a text containing both PIX and CREDITO maps
    /// to "17". Null, empty or unrecognised text falls back to "01".
    /// </summary>
    public static string DeparaFormaPagamento(string forma)
    {
        var f = (forma ?? "").ToUpper().Trim();
        if (f.Contains("CORTESIA"))
            return "90"; // 90 = Sem pagamento
        if (f.Contains("PIX"))
            return "17"; // 17 = PIX
        if (f.Contains("CREDITO") || f.Contains("CRÉDITO"))
            return "03"; // 03 = Crédito de loja/Cartão de crédito
        if (f.Contains("DEBITO") || f.Contains("DÉBITO"))
            return "04"; // 04 = Débito
        if (f.Contains("DINHEIRO") || f.Contains("ESPECIE") || f.Contains("ESPÉCIE"))
            return "01"; // 01 = Dinheiro

        return "01"; // Default: Dinheiro
    }

    /// <summary>
    /// Keeps only characters that char.IsDigit accepts; null yields an empty string rather than
    /// throwing.
    /// </summary>
    private static string LimparDoc(string? doc)
    {
        return new string((doc ?? "").Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Rejects any length other than 11 and sequences of one repeated digit, such as "11111111111",
    /// whose check digits would otherwise come out consistent. Each check digit is 0 when the
    /// weighted sum mod 11 is below 2, otherwise 11 minus it: a remainder of 6 gives 5. The second
    /// digit's sum includes the first computed digit.
    /// </summary>
    private static bool ValidarCpf(string cpf)
    {
        if (cpf.Length != 11 || cpf.Distinct().Count() == 1) return false;
        int[] multiplicador1 = { 10, 9, 8, 7, 6, 5, 4, 3, 2 };
        int[] multiplicador2 = { 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 };
        string tempCpf = cpf.Substring(0, 9);
        int soma = 0;
        for (int i = 0; i < 9; i++) soma += (tempCpf[i] - '0') * multiplicador1[i];
        int resto = soma % 11;
        int digito1 = resto < 2 ? 0 : 11 - resto;
        tempCpf += digito1.ToString();
        soma = 0;
        for (int i = 0; i < 10; i++) soma += (tempCpf[i] - '0') * multiplicador2[i];
        resto = soma % 11;
        int digito2 = resto < 2 ? 0 : 11 - resto;
        return cpf.EndsWith($"{digito1}{digito2}");
    }

    /// <summary>
    /// Same scheme as the CPF check over 12 then 13 digits, with weights restarting at 9 after 2; a
    /// repeated-digit or non-14-digit value is rejected before any arithmetic.
    /// </summary>
    private static bool ValidarCnpj(string cnpj)
    {
        if (cnpj.Length != 14 || cnpj.Distinct().Count() == 1) return false;
        int[] multiplicador1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        int[] multiplicador2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        string tempCnpj = cnpj.Substring(0, 12);
        int soma = 0;
        for (int i = 0; i < 12; i++) soma += (tempCnpj[i] - '0') * multiplicador1[i];
        int resto = soma % 11;
        int digito1 = resto < 2 ? 0 : 11 - resto;
        tempCnpj += digito1.ToString();
        soma = 0;
        for (int i = 0; i < 13; i++) soma += (tempCnpj[i] - '0') * multiplicador2[i];
        resto = soma % 11;
        int digito2 = resto < 2 ? 0 : 11 - resto;
        return cnpj.EndsWith($"{digito1}{digito2}");
    }
}
