/// <summary>
/// Positional records that carry request input: the first parameters are required, and parameters
/// that default to null are optional and stay null when the caller omits them.
/// </summary>
public record AbrirComandaAvulsaRequest(string ClienteNome, string Localizacao, string Pulseira, string Garcom);
public record SelfServiceWeighRequest(decimal PesoKg, decimal PrecoQuilo, string ComandaId = null, string Pulseira = null, string Operador = null, string TaraNome = null);
public record VincularMesaRequest(string MesaId, string Operador = null);
public record UpdateApplyRequest(string DownloadUrl = null, string Sha256 = null);
public record SetEndpointRequest(string CloudApiUrl, string UpdateServerUrl = null, string Ambiente = null);
