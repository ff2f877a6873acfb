/*
 * Signs an XML document with an enveloped XML-DSig signature. The element whose Id is passed in is
 * referenced and digested with SHA-256 after enveloped-signature and C14N transforms. That digest
 * is signed with RSA-SHA256, and the resulting Signature element is appended to the document root.
 * The key comes from a base64 PKCS#12 certificate when one is given; otherwise a newly generated
 * 2048-bit RSA key is used. SefazRetornoDto is a separate record holding a success flag, status
 * code, reason, protocol and raw response XML.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace Vellaza.PDVServer.Fiscal;

public record SefazRetornoDto(
    bool Sucesso,
    string CStat,
    string XMotivo,
    string Protocolo,
    string XmlResposta
);

public static class SignerWorker
{
    public static string AssinarXml(string xmlConteudo, string tagIdParaAssinar, string certificadoBase64, string senhaCertificado)
    {
        var xmlDoc = Vellaza.PDVServer.Security.XmlSecurityHelper.LoadSafeXml(xmlConteudo);
        xmlDoc.PreserveWhitespace = true;

        X509Certificate2? certificate = null;
        System.Security.Cryptography.RSA rsaKey;

        if (!string.IsNullOrWhiteSpace(certificadoBase64))
        {
            var certBytes = Convert.FromBase64String(certificadoBase64);
            // EphemeralKeySet keeps the loaded private key in memory instead of persisting it to a
            // key store, and Exportable allows that key to be exported.
            certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(certBytes, senhaCertificado,
                System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable 
                | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
            rsaKey = certificate.GetRSAPrivateKey() ?? System.Security.Cryptography.RSA.Create(2048);
        }
        else
        {
            // Chave de desenvolvimento
            rsaKey = System.Security.Cryptography.RSA.Create(2048);
        }

        var signedXml = new SignedXml(xmlDoc);
        signedXml.SigningKey = rsaKey;

        // Setting explicit SignedInfo algorithms for wide compatibility with ICP-Brasil e Sefaz
        if (signedXml.SignedInfo != null)
        {
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        }

        // The "#id" URI makes SignedXml look up the element by its Id attribute, so an Id absent
        // from the document makes ComputeSignature throw.
        var reference = new Reference("#" + tagIdParaAssinar);
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigC14NTransform());
        reference.DigestMethod = SignedXml.XmlDsigSHA256Url;
        signedXml.AddReference(reference);

        // KeyInfo is attached only when a certificate was loaded, so signatures made with a
        // generated key carry no certificate.
        if (certificate != null)
        {
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;
        }
            
        signedXml.ComputeSignature();
        var signatureNode = signedXml.GetXml();

        // Aqui injetamos a tag Signature diretamente no final do XML (root level envelope)
        if (xmlDoc.DocumentElement != null)
        {
            // GetXml returns a node owned by a different document, so it must be imported before
            // AppendChild will accept it.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(signatureNode, true));
        }

        return xmlDoc.OuterXml;
    }
}
