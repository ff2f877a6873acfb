/*
 * Positional record carrying a single Bairro string as request payload.
 */
namespace Vellaza.PDVServer.Models;

public record CalculoEntregaRequest(string Bairro);
