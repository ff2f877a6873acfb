/*
 * Two immutable records carry update data: a check result, and a status snapshot that can embed
 * the latest check result.
 */
namespace Vellaza.PDVServer.Services;

/// <summary>
/// Erro is optional and defaults to null, so callers can omit it.
/// </summary>
public record UpdateCheckResult(
    bool TemAtualizacao,
    string VersaoAtual,
    string? VersaoDisponivel,
    bool Obrigatoria,
    string? Changelog,
    string? DownloadUrl,
    string? Sha256,
    string Status,
    string? Erro = null);

public record UpdateStatusDto(
    bool EmExecucao,
    string Etapa,
    int ProgressoPercent,
    string Mensagem,
    UpdateCheckResult? UltimaChecagem);
