/*
 * Builds the nfeProc XML that is kept after an NF-e is authorised. The signed NFe is copied under
 * a new nfeProc root with versao 4.00, and a protNFe is appended after it. MontarNfeProc copies
 * the protNFe found in the SEFAZ response. GerarNfeProcContingencia builds the protNFe from a
 * given key, receipt time and protocol number. Both methods start from CriarNfeProc.
 */
using System.Xml;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Fiscal;

public record NfeProcResultado(string XmlProcCompleto);

/// <summary>
/// Monta o nfeProc (NFe assinada + protNFe) que deve ser arquivado legalmente após a autorização.
/// </summary>
public static class NfeProcAssembler
{
    private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";

    public static NfeProcResultado MontarNfeProc(string xmlAssinado, string xmlRespostaSefaz)
    {
        var (proc, raiz) = CriarNfeProc(xmlAssinado);
        // local-name() matches protNFe whatever its prefix or namespace, anywhere in the response,
        // and the first match is used.
        var prot = XmlSecurityHelper.LoadSafeXml(xmlRespostaSefaz).SelectSingleNode("//*[local-name()='protNFe']");
        // When the response has no protNFe, the result holds only the NFe and no error is raised.
        if (prot != null) raiz.AppendChild(proc.ImportNode(prot, true));
        return new NfeProcResultado(proc.OuterXml);
    }

    public static string GerarNfeProcContingencia(string xmlAssinado, string chaveAcesso, string protocolo, string dhRecbto)
    {
        var (proc, raiz) = CriarNfeProc(xmlAssinado);
        var prot = (XmlElement)raiz.AppendChild(proc.CreateElement("protNFe", NsNfe))!;
        prot.SetAttribute("versao", "4.00");
        var infProt = prot.AppendChild(proc.CreateElement("infProt", NsNfe))!;
        foreach (var (tag, valor) in new[] { ("chNFe", chaveAcesso), ("dhRecbto", dhRecbto), ("nProt", protocolo) })
            infProt.AppendChild(proc.CreateElement(tag, NsNfe))!.InnerText = valor;
        return proc.OuterXml;
    }

    private static (XmlDocument Proc, XmlElement Raiz) CriarNfeProc(string xmlAssinado)
    {
        var nfe = XmlSecurityHelper.LoadSafeXml(xmlAssinado);
        var proc = new XmlDocument { PreserveWhitespace = true };
        var raiz = (XmlElement)proc.AppendChild(proc.CreateElement("nfeProc", NsNfe))!;
        raiz.SetAttribute("versao", "4.00");
        raiz.AppendChild(proc.ImportNode(nfe.DocumentElement!, true));
        return (proc, raiz);
    }
}
