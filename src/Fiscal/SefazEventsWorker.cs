/*
 * Builds the envEvento XML for cancelling an authorised note: it checks the justification and
 * protocol, derives the event Id and issuing organ from the access key, and writes a single
 * cancellation event with a compact writer. The timestamp comes from NfeXmlBuilder.GetDhEmiBrasil,
 * and the returned XML carries no signature.
 */
using System.Text;
using System.Xml;

namespace Vellaza.PDVServer.Fiscal;

/// <summary>
/// Implementa o cancelamento de NFC-e autorizada: constrói o XML do envEvento.
/// </summary>
public static class SefazEventsWorker
{
    /// <summary>
    /// Returns Sucesso=false with empty XML and Id and a message when input is rejected, or the
    /// XML, the event Id and a null message on success.
    /// </summary>
    public static (bool Sucesso, string XmlEvento, string IdEvento, string? MensagemErro) GerarXmlCancelamento(
        string chaveAcesso,
        string protocoloAutorizacao,
        string justificativa,
        string cnpjEmitente,
        int ambiente = 2) // 2 = Homologacao
    {
        // The length is counted after trimming, so padding spaces do not count towards the
        // 15-character minimum, and the trimmed text is what gets written.
        if (string.IsNullOrWhiteSpace(justificativa) || justificativa.Trim().Length < 15)
            return (false, string.Empty, string.Empty, "A justificativa de cancelamento deve ter no mínimo 15 caracteres (exigência SEFAZ).");

        if (string.IsNullOrWhiteSpace(protocoloAutorizacao))
            return (false, string.Empty, string.Empty, "O protocolo de autorização original é obrigatório para cancelamento.");

        // The first two digits of the key are taken as the organ code; a key shorter than two
        // characters makes Substring throw.
        var cOrgao = chaveAcesso.Substring(0, 2);
        var tpEvento = "110111"; // Cancelamento
        var nSeqEvento = "1";
        // The Id is "ID", the event type, the key and the sequence padded to two digits; for a
        // 44-digit key that is 2 + 6 + 44 + 2 = 54 characters, while nSeqEvento is written
        // unpadded.
        var idEventoStr = $"ID{tpEvento}{chaveAcesso}{nSeqEvento.PadLeft(2, '0')}";
        var dhEvento = NfeXmlBuilder.GetDhEmiBrasil();

        var sb = new StringBuilder();
        var xmlSettings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = false,
            OmitXmlDeclaration = true
        };

        using (var writer = XmlWriter.Create(sb, xmlSettings))
        {
            writer.WriteStartElement("envEvento", "http://www.portalfiscal.inf.br/nfe");
            writer.WriteAttributeString("versao", "1.00");
            // The batch number is a random 6-digit value, not tied to the event Id.
            writer.WriteElementString("idLote", System.Random.Shared.Next(100000, 999999).ToString());

            writer.WriteStartElement("evento");
            writer.WriteAttributeString("versao", "1.00");

            writer.WriteStartElement("infEvento");
            writer.WriteAttributeString("Id", idEventoStr);
            writer.WriteElementString("cOrgao", cOrgao);
            writer.WriteElementString("tpAmb", ambiente.ToString());
            // Only the digits of the CNPJ are written; its check digits are not validated here.
            writer.WriteElementString("CNPJ", new string(cnpjEmitente.Where(char.IsDigit).ToArray()));
            writer.WriteElementString("chNFe", chaveAcesso);
            writer.WriteElementString("dhEvento", dhEvento);
            writer.WriteElementString("tpEvento", tpEvento);
            writer.WriteElementString("nSeqEvento", nSeqEvento);
            writer.WriteElementString("verEvento", "1.00");

            writer.WriteStartElement("detEvento");
            writer.WriteAttributeString("versao", "1.00");
            writer.WriteElementString("descEvento", "Cancelamento");
            writer.WriteElementString("nProt", protocoloAutorizacao);
            writer.WriteElementString("xJust", justificativa.Trim());
            writer.WriteEndElement();

            writer.WriteEndElement(); // infEvento
            writer.WriteEndElement(); // evento
            writer.WriteEndElement(); // envEvento
        }

        return (true, sb.ToString(), idEventoStr, null);
    }
}
