/*
 * Positional record whose one Online flag forms a request payload.
 */
namespace Vellaza.PDVServer.Models;

public record HeartbeatRequest(bool Online);
