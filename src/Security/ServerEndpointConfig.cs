/*
 * Immutable settings record for the cloud API and update-server endpoints.
 */
namespace Vellaza.PDVServer.Security;

public record ServerEndpointConfig(
    string CloudApiUrl,
    string UpdateServerUrl,
    string Ambiente = "PROVISORIO_TESTES",
    string? CriadoEm = null,
    string? Notas = null);
