// Stand-in do WebService NFeAutorizacao4 da SEFAZ/SVRS (SOAP 1.2, modo síncrono), como o SefazTransmitter o chama:
// responde retEnviNFe com o cStat 104 do lote e o protNFe/infProt da nota (cStat 100 com nProt e digVal quando a NFe
// está assinada, o digest confere e a chave de 44 dígitos tem DV válido; uma rejeição nos demais casos).
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Vellaza.Stubs;

public static class SefazAutorizacao
{
    private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";
    private const string VerAplic = "SVRS-STANDIN-4.00";
    private static readonly HashSet<string> Autorizadas = [];
    private static long _sequencia;

    public static void Mapear(WebApplication app)
    {
        // Any POST path under /ws/ gets the authorization answer, whatever service it names,
        // unlike the real SEFAZ, which has a separate endpoint for each service.
        app.MapPost("/ws/{**servico}", async (HttpRequest req) =>
            Results.Content(Processar(await new StreamReader(req.Body).ReadToEndAsync()), "application/soap+xml; charset=utf-8"));
    }

    public static string Processar(string envelope)
    {
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        try { doc.LoadXml(envelope); }
        catch (XmlException) { return Resposta("2", "", "225", "Rejeição: Falha no Schema XML do lote", ""); }

        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("n", NsNfe);
        ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        var nfe = doc.SelectSingleNode("//n:enviNFe/n:NFe", ns);
        if (nfe == null) return Resposta("2", "", "225", "Rejeição: Falha no Schema XML do lote (NFe ausente)", "");

        var tpAmb = nfe.SelectSingleNode("n:infNFe/n:ide/n:tpAmb", ns)?.InnerText ?? "2";
        var cUF = nfe.SelectSingleNode("n:infNFe/n:ide/n:cUF", ns)?.InnerText ?? "";
        var id = nfe.SelectSingleNode("n:infNFe/@Id", ns)?.Value ?? "";
        var chave = id.StartsWith("NFe") ? id[3..] : id;
        var digVal = nfe.SelectSingleNode("ds:Signature/ds:SignedInfo/ds:Reference/ds:DigestValue", ns)?.InnerText ?? "";
        var (cStat, xMotivo) = Validar(nfe, ns, id, chave, digVal);

        var dhRecbto = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        var nProt = cStat == "100" ? $"<nProt>1{cUF}{DateTime.Now:yy}{Interlocked.Increment(ref _sequencia):D10}</nProt>" : "";
        Console.WriteLine($"[SefazAutorizacao] NFe {chave}: {cStat} {xMotivo}");
        var protNFe = $"<protNFe versao=\"4.00\"><infProt><tpAmb>{tpAmb}</tpAmb><verAplic>{VerAplic}</verAplic><chNFe>{chave}</chNFe>" +
                      $"<dhRecbto>{dhRecbto}</dhRecbto>{nProt}<digVal>{digVal}</digVal><cStat>{cStat}</cStat><xMotivo>{xMotivo}</xMotivo></infProt></protNFe>";
        return Resposta(tpAmb, cUF, "104", "Lote processado", protNFe);
    }

    private static (string CStat, string XMotivo) Validar(XmlNode nfe, XmlNamespaceManager ns, string id, string chave, string digVal)
    {
        if (chave.Length != 44 || !chave.All(char.IsAsciiDigit))
            return ("502", "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
        if (CalcularDV(chave[..43]) != chave[43] - '0')
            return ("236", "Rejeição: Chave de Acesso com dígito verificador inválido");

        var assinatura = nfe.SelectSingleNode("ds:Signature", ns);
        var referencia = assinatura?.SelectSingleNode("ds:SignedInfo/ds:Reference", ns);
        // SignatureValue is only checked for being present and not blank, whereas the real service
        // also verifies the signature against the signer's certificate, which this stub never
        // reads.
        if (assinatura == null || referencia == null || string.IsNullOrWhiteSpace(assinatura.SelectSingleNode("ds:SignatureValue", ns)?.InnerText))
            return ("225", "Rejeição: Falha no Schema XML da NFe (Signature ausente)");
        var metodo = referencia.SelectSingleNode("ds:DigestMethod/@Algorithm", ns)?.Value ?? "";
        if (referencia.Attributes?["URI"]?.Value != "#" + id || DigestInfNFe(nfe.SelectSingleNode("n:infNFe", ns)!, metodo) != digVal)
            return ("297", "Rejeição: Assinatura difere do calculado");

        lock (Autorizadas)
        {
            // Authorized keys live only in this process's memory, so after a restart the same key
            // is authorized again instead of being rejected as a duplicate.
            if (!Autorizadas.Add(chave)) return ("204", "Rejeição: Duplicidade de NF-e");
        }
        return ("100", "Autorizado o uso da NF-e");
    }

    // Digest do infNFe canonicalizado (C14N), como a referência "#Id" da assinatura o calcula
    private static string DigestInfNFe(XmlNode infNFe, string metodo)
    {
        var copia = new XmlDocument { PreserveWhitespace = true };
        copia.AppendChild(copia.ImportNode(infNFe, true));
        var c14n = new XmlDsigC14NTransform();
        c14n.LoadInput(copia);
        using var stream = (Stream)c14n.GetOutput(typeof(Stream));
        var hash = metodo.EndsWith("sha256") ? SHA256.HashData(stream) : SHA1.HashData(stream);
        return Convert.ToBase64String(hash);
    }

    private static int CalcularDV(string chave43)
    {
        int soma = 0, peso = 2;
        for (int i = chave43.Length - 1; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
            soma += (chave43[i] - '0') * peso;
        var resto = soma % 11;
        return resto < 2 ? 0 : 11 - resto;
    }

    private static string Resposta(string tpAmb, string cUF, string cStat, string xMotivo, string protNFe) =>
        "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" +
        "<nfeResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4\">" +
        $"<retEnviNFe xmlns=\"{NsNfe}\" versao=\"4.00\"><tpAmb>{tpAmb}</tpAmb><verAplic>{VerAplic}</verAplic><cStat>{cStat}</cStat>" +
        $"<xMotivo>{xMotivo}</xMotivo><cUF>{cUF}</cUF><dhRecbto>{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:sszzz}</dhRecbto>{protNFe}</retEnviNFe>" +
        "</nfeResultMsg></soap12:Body></soap12:Envelope>";
}
