/*
 * Parses an XML string into an XmlDocument with DTDs prohibited, no external resolver, and caps on
 * both entity expansion and total document size.
 */
using System.Xml;

namespace Vellaza.PDVServer.Security;

public static class XmlSecurityHelper
{
    public static XmlDocument LoadSafeXml(string xmlContent)
    {
        // With DtdProcessing.Prohibit, any DOCTYPE makes Load throw an XmlException, and the
        // document may not exceed ten million characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = 1024,
            MaxCharactersInDocument = 10_000_000
        };

        var doc = new XmlDocument();
        doc.XmlResolver = null;

        using var stringReader = new StringReader(xmlContent);
        using var xmlReader = XmlReader.Create(stringReader, settings);
        doc.Load(xmlReader);
        return doc;
    }
}
