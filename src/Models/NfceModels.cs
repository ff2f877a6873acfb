namespace Vellaza.PDVServer.Models;

/// <summary>
/// Definição dos emitentes. Nas NFC-e, o cliente é opcional, 
/// mas o emitente é sempre obrigatório.
/// </summary>
public record NfeEmitenteInfo(
    string Cnpj,
    string RazaoSocial,
    string NomeFantasia,
    string InscricaoEstadual,
    int Crt = 1, // 1 = Simples Nacional
    string CodigoUfIbge = "33",
    string Uf = "RJ",
    string CodigoMunicipioIbge = "3303807",
    string Cidade = "Paraty",
    string Logradouro = "Rua do Comércio",
    string Numero = "100",
    string Bairro = "Centro",
    string Cep = "23970000"
);

/// <summary>
/// Definição do destinatário da nota. Na NFC-e, este objeto é opcional (N01).
/// </summary>
public record NfeDestinatarioInfo(
    string Documento, // CPF (11 dígitos) ou CNPJ (14 dígitos)
    string? Nome = null,
    string? InscricaoEstadual = null,
    string? Uf = null
);

/// <summary>
/// Resultado da emissão da nota junto à SEFAZ.
/// </summary>
public record NfeEmissaoResultado(
    [property: System.Text.Json.Serialization.JsonPropertyName("sucesso")] bool Sucesso,
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("c_stat")] string CStat,
    [property: System.Text.Json.Serialization.JsonPropertyName("x_motivo")] string XMotivo, // O motivo da SEFAZ
    [property: System.Text.Json.Serialization.JsonPropertyName("chave_acesso")] string ChaveAcesso, // A chave da NFC-e
    [property: System.Text.Json.Serialization.JsonPropertyName("protocolo")] string Protocolo, // O número do protocolo de autorização
    [property: System.Text.Json.Serialization.JsonPropertyName("qr_code_url")] string QrCodeUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("xml_assinado")] string XmlAssinado,
    [property: System.Text.Json.Serialization.JsonPropertyName("xml_proc")] string XmlProc, // O XML Original com o Protocolo (Para arquivar legalmente)
    [property: System.Text.Json.Serialization.JsonPropertyName("tempo_ms")] double TempoMs
);

/// <summary>
/// Request to cancel an issued note. The JSON names chave_acesso and protocolo match those in
/// NfeEmissaoResultado, so a client can send back the key and authorization protocol it received
/// from an issuance without remapping. Renaming one side alone breaks that pairing. All three
/// values are required positional parameters with no defaults, but the record itself does not
/// reject null or empty text.
/// </summary>
public record CancelarNotaRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("chave_acesso")] string ChaveAcesso,
    [property: System.Text.Json.Serialization.JsonPropertyName("protocolo")] string Protocolo,
    [property: System.Text.Json.Serialization.JsonPropertyName("justificativa")] string Justificativa
);
