using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Vellaza.PDVServer.Fiscal;

/// <summary>
/// Comunicação via mTLS (Mutual TLS) com os WebServices da SVRS (SEFAZ Virtual RS)
/// Autoriza NF-e Modelo 55 e NFC-e Modelo 65 em Homologação e Produção.
/// </summary>
public static class SefazTransmitter
{
    // Endereços de Homologação (Testes) e Produção (Autorizados RS - SVRS)
    private static readonly Dictionary<string, (string Homologacao, string Producao)> UrlsSefaz = new()
    {
        ["NFCE"] = (
            "https://nfce-homologacao.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx",
            "https://nfce.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx"
        ),
        ["NFE"] = (
            "https://nfe-homologacao.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx",
            "https://nfe.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx"
        )
    };

    // Endereço de autorização que substitui os da SVRS quando configurado (setting "SefazUrl")
    public static string? UrlSefaz { get; set; }

    /// <summary>
    /// Transport and parse problems never throw. They come back as cStat 999 with the message in
    /// xMotivo.
    /// </summary>
    public static async Task<SefazRetornoDto> TransmitirAsync(
        string xmlAssinado,
        X509Certificate2 certA1,
        int ambiente = 2, // Homologacao
        int modelo = 65) // Modelo da nota fiscal
    {
        bool isHm = (ambiente == 2);
        bool isNfce = (modelo == 65);
        string chaveModelo = isNfce ? "NFCE" : "NFE";
        // When UrlSefaz is set it is used for every model and environment, ignoring both.
        var url = UrlSefaz ?? (isHm ? UrlsSefaz[chaveModelo].Homologacao : UrlsSefaz[chaveModelo].Producao);

        // 1. Limpa o XML assinado removendo cabeçalhos e normalizando espaços/quebras (Obrigatório v4.00)
        var xmlLimpo = Regex.Replace(xmlAssinado, "<\\?xml.*?\\?>", "");
        // This also removes tabs and line breaks inside text values, not only the layout between
        // elements. The next line collapses whitespace between tags.
        xmlLimpo = Regex.Replace(xmlLimpo, "[\\r\\n\\t]+", "");
        xmlLimpo = Regex.Replace(xmlLimpo, ">\\s+<", "><").Trim();

        // 2. Construção do envelope SOAP 1.2
        string idLote = System.Random.Shared.Next(100000, 999999).ToString();
        // A ausência ou espaços inseridos entre os elementos podem corromper a validação do XSD.
        // O namespace correto para Autorizacao v4.00 usa 'NFeAutorizacao4'.
        string soapEnvelope = $@"<soap12:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope""><soap12:Body><nfeDadosMsg xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4""><enviNFe xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""4.00""><idLote>{idLote}</idLote><indSinc>1</indSinc>{xmlLimpo}</enviNFe></nfeDadosMsg></soap12:Body></soap12:Envelope>";

        // 3. Handler HTTP com mTLS forçando o certificado A1
        var handler = new SocketsHttpHandler
        {
            SslOptions =
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            }
        };

        // Without a certificate the request goes out with no client certificate.
        if (certA1 != null)
        {
            handler.SslOptions.ClientCertificates = new X509CertificateCollection { certA1 };
        }

        // The client and its handler are created and disposed on every call, so each transmission
        // opens a new TLS connection. Timeouts surface as exceptions, which the catch below turns
        // into cStat 999.
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(3) // Timeout rápido para failover offline (3s) antes do contador de 60s expirar
        };

        using var content = new StringContent(soapEnvelope, Encoding.UTF8, "application/soap+xml");

        try
        {
            // Every HTTP status is parsed the same way. An error body without cStat ends up as
            // cStat 999 from the parser.
            var response = await client.PostAsync(url, content);
            var respText = await response.Content.ReadAsStringAsync();

            return ParseRetornoSoap(respText);
        }
        catch (Exception ex)
        {
            return new SefazRetornoDto(false, "999", $"Erro de conexão com o WebService da SEFAZ ({url}): {ex.Message}", null, null);
        }
    }

    private static SefazRetornoDto ParseRetornoSoap(string soapXml)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(soapXml);

            // XPath ignorando namespaces herméticos da SEFAZ
            // O status da nota está em protNFe/infProt; o primeiro cStat da resposta síncrona é o do lote (104)
            XmlNode escopo = doc.SelectSingleNode("//*[local-name()='infProt']") ?? doc;
            // Searching inside infProt avoids picking up the batch cStat (104). When infProt is
            // absent, the first cStat of the whole response, which is the batch status, is used.
            var cStatNode = escopo.SelectSingleNode(".//*[local-name()='cStat']");
            var xMotivoNode = escopo.SelectSingleNode(".//*[local-name()='xMotivo']");
            // nProt is looked up across the whole document, not only within the infProt scope.
            var nProtNode = doc.SelectSingleNode("//*[local-name()='nProt']");

            string cStat = cStatNode?.InnerText ?? "999";
            string xMotivo = xMotivoNode?.InnerText ?? "Sem motivo informado pela SEFAZ";
            string? nProt = nProtNode?.InnerText;

            // cStat = 100 (Autorizado), 150 (Autorizado fora do prazo), 301/302 (Denegado / irregular)
            bool sucesso = (cStat == "100" || cStat == "150");

            // Only 100 and 150 count as success. Any other code, including denials, returns false
            // while keeping the raw response.
            return new SefazRetornoDto(sucesso, cStat, xMotivo, nProt, soapXml);
        }
        catch (Exception ex)
        {
            // Unparseable responses still carry the raw text.
            return new SefazRetornoDto(false, "999", "Erro ao parsear XML da SEFAZ: " + ex.Message, null, soapXml);
        }
    }
}
