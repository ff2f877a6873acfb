using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Vellaza.PDVServer.Fiscal;

/// <summary>
/// Gerador de QR Code para NFC-e.
/// Gera URL no formato: [urlBase]?p=[chNFe]|2|[tpAmb]|[idCsc]|[Hash]
/// ou, em contingência offline: [urlBase]?p=[chNFe]|2|[tpAmb]|[diaEmi]|[vNF]|[digVal]|[idCsc]|[Hash]
/// </summary>
public static class QrCodeGenerator
{
    /// <summary>
    /// Gera a URL completa do QR Code da NFC-e.
    /// </summary>
    /// <param name="chaveAcesso">Chave de acesso de 44 dígitos</param>
    /// <param name="cUF">Código IBGE da UF do emitente (ex: "33" para RJ)</param>
    /// <param name="ambiente">1=Produção, 2=Homologação</param>
    /// <param name="idCsc">Identificador do CSC (ex: "1")</param>
    /// <param name="csc">Código de Segurança do Contribuinte</param>
    /// <param name="contingencia">Indicador de contingência offline (formato com dia, valor e digest)</param>
    /// <param name="totalNf">Valor total da NF-e (vNF; usado em contingência)</param>
    /// <param name="digestValue">DigestValue da assinatura (usado em contingência, em hexadecimal)</param>
    /// <param name="dhEmi">Data/hora de emissão (o dia é usado em contingência)</param>
    /// <returns>URL completa do QR Code</returns>
    public static string GerarUrlQrCodeNfce(
        string chaveAcesso,
        string cUF,
        int ambiente,
        string idCsc,
        string csc,
        bool contingencia = false,
        decimal totalNf = 0m,
        string? digestValue = null,
        string? dhEmi = null)
    {
        // 1. Monta a base da URL conforme ambiente
        var baseUrl = ObterUrlQrCodeNfce(cUF, ambiente);

        // 2. Converte o idCsc para número (padrão 1 se inválido)
        int idCscNum = int.TryParse(idCsc, out var idc) ? idc : 1;

        // 3. Monta a string para o hash (conteúdo do QR-code sem o hash)
        var qrCodeContentSemHash = contingencia // versao 2.0 da URL + ambiente (+ dia, valor e digest offline) + idCsc
            ? $"{chaveAcesso}|2|{ambiente}|{dhEmi?.Substring(8, 2)}|{totalNf.ToString("F2", CultureInfo.InvariantCulture)}|{Convert.ToHexStringLower(Encoding.UTF8.GetBytes(digestValue ?? ""))}|{idCscNum}"
            : $"{chaveAcesso}|2|{ambiente}|{idCscNum}";

        // 4. Concatena com o CSC e calcula SHA-1
        var conteudoParaHash = qrCodeContentSemHash + csc;
        // The CSC is appended with no separator and enters only the hash, never the URL. In the
        // contingency form the day is characters 8-9 of dhEmi ("yyyy-MM-dd…") and is empty when
        // dhEmi is null. A non-numeric idCsc becomes 1, and "0001" is also read as 1.
        var hashHex = GerarHashSha1Hex(conteudoParaHash);

        // 5. Monta a URL final: baseUrl + "?p=" + qrCodeContent + "|" + hash
        return $"{baseUrl}?p={qrCodeContentSemHash}|{hashHex}";
    }

    /// <summary>
    /// Retorna a URL base do QR Code da NFC-e conforme o ambiente.
    /// </summary>
    private static string ObterUrlQrCodeNfce(string cUF, int ambiente)
    {
        // Ambiente de Homologação (2) -> SVRS
        if (ambiente == 2)
        {
            // Any ambiente other than 2 is treated as production.
            return "https://nfce-homologacao.svrs.rs.gov.br/qrcode/QRCode";
        }

        // Ambiente de Produção (1) -> RJ
        return "https://consultadfe.fazenda.rj.gov.br/consultaNFCe/QRCode";
    }

    /// <summary>
    /// Gera hash SHA-1 em hexadecimal (conversão para uppercase para comparação com SEFAZ).
    /// </summary>
    private static string GerarHashSha1Hex(string texto)
    {
        // The hash hex is uppercase, unlike the lowercase digest field in the contingency content.
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(texto));
        return Convert.ToHexString(bytes);
    }
}
