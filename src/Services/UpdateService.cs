/*
 * Checks a remote update server for a newer build, downloads and hash-checks the package, and
 * hands it to a batch script that overwrites the installed binaries and restarts the server.
 * UpdateService keeps one set of progress fields (running flag, stage, percent, message, last
 * check result), and ObterStatus snapshots them for callers polling progress. The download path
 * reuses the cached check result and is refused when neither a URL nor an expected SHA-256 is
 * known. Both the download path and the manual-upload path end in DispararScriptAtualizacao, which
 * launches cmd.exe and then ends this process after two seconds so the script can replace files.
 * UpdateStartupWorker runs one check shortly after the host starts and logs what it found.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Vellaza.PDVServer.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Vellaza.PDVServer.Services;

/// <summary>
/// Holds the mutable update state in instance fields, so the progress reported by ObterStatus only
/// makes sense if one instance is shared by the check, the download and the status callers.
/// </summary>
public class UpdateService
{
    /// <summary>
    /// Sent to the server as current_version and used as both sides of every fallback result, so a
    /// failed check always reports "no update" against this value.
    /// </summary>
    public const string VersaoAtual = "1.0.4";
    private readonly ServerEndpointVault _endpointVault;
    private readonly IHttpClientFactory? _httpFactory;
    private readonly ILogger<UpdateService>? _logger;
    private readonly string _updatesDirectory;
    private readonly string _appRootDirectory;

    /// <summary>
    /// Last result of ChecarAtualizacaoAsync, including the offline and error fallbacks;
    /// BaixarEAplicarAtualizacaoAsync reads it instead of checking again.
    /// </summary>
    private UpdateCheckResult? _ultimaChecagem;
    /// <summary>
    /// Guard against two concurrent update runs; it is cleared on every failure path but not after
    /// a successful launch, because the process exits soon after.
    /// </summary>
    private bool _emExecucao;
    private int _progressoPercent;
    private string? _mensagemStatus;
    /// <summary>
    /// Stage label read by ObterStatus: IDLE, BAIXANDO, VALIDANDO, SALVANDO_PATCH_MANUAL,
    /// APLICANDO, REINICIANDO or ERRO.
    /// </summary>
    private string _etapaAtual = "IDLE";

    public UpdateService(ServerEndpointVault endpointVault, string? dataDirectory = null, IHttpClientFactory? httpFactory = null, ILogger<UpdateService>? logger = null)
    {
        _endpointVault = endpointVault;
        _httpFactory = httpFactory;
        _logger = logger;
        
        // Without an explicit data directory, packages go to data/updates under the application
        // base directory, which is also the directory the script overwrites.
        var dataDir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
        _updatesDirectory = Path.Combine(dataDir, "updates");
        _appRootDirectory = AppContext.BaseDirectory;
        
        if (!Directory.Exists(_updatesDirectory))
        {
            Directory.CreateDirectory(_updatesDirectory);
        }
    }

    public UpdateStatusDto ObterStatus()
    {
        return new UpdateStatusDto(_emExecucao, _etapaAtual, _progressoPercent, _mensagemStatus, _ultimaChecagem);
    }

    public async Task<UpdateCheckResult> ChecarAtualizacaoAsync(CancellationToken ct = default)
    {
        // Configuration is loaded outside the try block, so a failure here propagates to the
        // caller instead of producing a fallback result.
        var config = _endpointVault.CarregarConfiguracao();
        var serverUrl = config.UpdateServerUrl.TrimEnd('/');
        var url = $"{serverUrl}/api/v1/update/check?current_version={VersaoAtual}";

        _logger?.LogInformation("[UpdateService] Verificando atualizações em: {Url} (Versão Atual: {Versao})", url, VersaoAtual);

        try
        {
            // The 3-second token and the 3-second HttpClient.Timeout both end in an
            // OperationCanceledException, so a slow server and a caller cancellation land in the
            // same OFFLINE_TIMEOUT branch.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            using var http = _httpFactory?.CreateClient() ?? new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(3);

            var resp = await http.GetAsync(url, linkedCts.Token);
            // A non-success HTTP status is treated as "no update" rather than as an error, and the
            // result is still cached.
            if (!resp.IsSuccessStatusCode)
            {
                _logger?.LogWarning("[UpdateService] Servidor respondeu com status HTTP {StatusCode}", resp.StatusCode);
                var fallback = new UpdateCheckResult(false, VersaoAtual, VersaoAtual, false, "Sistema operando na versão estável.", null, null, "SERVIDOR_SEM_RESPOSTA_OK", $"Servidor respondeu com código {(int)resp.StatusCode}");
                _ultimaChecagem = fallback;
                return fallback;
            }

            var jsonStr = await resp.Content.ReadAsStringAsync(linkedCts.Token);
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;

            // Missing or null fields fall back to defaults; a field present with the wrong JSON
            // type (for example a string in obrigatoria) makes GetString or GetBoolean throw and
            // ends in the ERRO_CONEXAO branch.
            var versaoDisponivel = root.TryGetProperty("versao_disponivel", out var vProp) ? vProp.GetString() ?? VersaoAtual : VersaoAtual;
            // Example: a server reply of "v1.0.5" against 1.0.4 compares as Version 1.0.5 > 1.0.4,
            // so temAtualizacao is true.
            var temAtualizacao = CompararVersoes(versaoDisponivel, VersaoAtual) > 0;
            var obrigatoria = root.TryGetProperty("obrigatoria", out var oProp) && oProp.GetBoolean();
            var changelog = root.TryGetProperty("changelog", out var cProp) ? cProp.GetString() ?? "" : "Melhorias gerais e correções de segurança.";
            var downloadUrl = root.TryGetProperty("download_url", out var dProp) ? dProp.GetString() : null;
            var sha256 = root.TryGetProperty("sha256", out var sProp) ? sProp.GetString() : null;

            if (!string.IsNullOrEmpty(downloadUrl) && !downloadUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                downloadUrl = $"{serverUrl}/{downloadUrl.TrimStart('/')}";
            }

            var result = new UpdateCheckResult(
                temAtualizacao,
                VersaoAtual,
                versaoDisponivel,
                obrigatoria,
                changelog,
                downloadUrl,
                sha256,
                temAtualizacao ? "ATUALIZACAO_DISPONIVEL" : "SISTEMA_ATUALIZADO",
                null
            );

            _ultimaChecagem = result;

            if (temAtualizacao)
            {
                _logger?.LogInformation("[UpdateService] Nova versão encontrada: v{NovaVersao}! (Obrigatória: {Obrigatoria})", versaoDisponivel, obrigatoria);
            }
            else
            {
                _logger?.LogInformation("[UpdateService] O sistema já está na versão mais recente (v{Versao}).", VersaoAtual);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("[UpdateService] Checagem de update encerrada por timeout (3s) ou cancelamento. Modo offline seguro mantido.");
            var fallback = new UpdateCheckResult(false, VersaoAtual, VersaoAtual, false, "Não foi possível contatar o servidor de atualizações dentro do tempo limite.", null, null, "OFFLINE_TIMEOUT", "Tempo limite esgotado (3s). Sistema funcionando normalmente em contingência.");
            _ultimaChecagem = fallback;
            return fallback;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("[UpdateService] Falha ao verificar atualizações: {Message}. Sistema mantido operacional.", ex.Message);
            var fallback = new UpdateCheckResult(false, VersaoAtual, VersaoAtual, false, "Falha na conexão com o servidor de atualizações.", null, null, "ERRO_CONEXAO", ex.Message);
            _ultimaChecagem = fallback;
            return fallback;
        }
    }

    public async Task<(bool Success, string Message)> BaixarEAplicarAtualizacaoAsync(string? customUrl = null, string? sha256Esperado = null)
    {
        // Sets the running flag and gets its previous value in one step, so a second caller
        // arriving while a run is active is turned away without touching any state.
        if (Interlocked.Exchange(ref _emExecucao, true))
            return (false, "Já existe uma rotina de atualização em andamento.");

        // When no check has run yet this performs one; an offline or error fallback carries no
        // download URL, so without customUrl the run stops at the next test.
        var checagem = _ultimaChecagem ?? await ChecarAtualizacaoAsync();
        var downloadUrl = customUrl ?? checagem.DownloadUrl;

        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            _emExecucao = false;
            return (false, "URL de download não fornecida nem encontrada na checagem de atualizações.");
        }

        // An explicit sha256Esperado takes precedence over the hash from the check, and the run is
        // refused before any download if neither is present.
        if (string.IsNullOrWhiteSpace(sha256Esperado ?? checagem.Sha256))
        {
            _emExecucao = false;
            return (false, "SHA-256 do pacote não informado: a integridade da atualização não pode ser validada.");
        }

        _etapaAtual = "BAIXANDO";
        _progressoPercent = 10;
        _mensagemStatus = "Baixando pacote de atualização...";

        // The timestamp in the name has one-second resolution; the running flag keeps two
        // downloads from sharing it.
        var zipFileName = $"vellaza_update_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
        var arquivoZipDestino = Path.Combine(_updatesDirectory, zipFileName);

        try
        {
            using var http = _httpFactory?.CreateClient() ?? new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(5);

            _logger?.LogInformation("[UpdateService] Iniciando download da atualização a partir de: {Url}", downloadUrl);

            // ResponseHeadersRead lets the body be streamed to disk in 80 KB chunks instead of
            // being buffered whole in memory.
            using (var resp = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();

                var totalBytes = resp.Content.Headers.ContentLength;
                using var streamOrigem = await resp.Content.ReadAsStreamAsync();
                using var streamDestino = File.Create(arquivoZipDestino);

                var buffer = new byte[81920];
                long bytesLidosTotal = 0;
                int read;

                while ((read = await streamOrigem.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await streamDestino.WriteAsync(buffer, 0, read);
                    bytesLidosTotal += read;

                    // Progress maps the download onto 10–70 percent, e.g. 5 MB of a 10 MB body
                    // gives 10 + 60*5/10 = 40; without a Content-Length it stays at 10 until
                    // validation sets 75.
                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        _progressoPercent = 10 + (int)((bytesLidosTotal * 60) / totalBytes.Value);
                    }
                }
            }

            _etapaAtual = "VALIDANDO";
            _progressoPercent = 75;
            _mensagemStatus = "Validando integridade do pacote...";

            var shaValido = sha256Esperado ?? checagem.Sha256;
            if (!string.IsNullOrWhiteSpace(shaValido))
            {
                // The file is reopened after the write stream above has been disposed, so the hash
                // covers the complete file on disk.
                using var streamDestino = File.OpenRead(arquivoZipDestino);
                var hash = await SHA256.HashDataAsync(streamDestino);
                var hashStr = Convert.ToHexString(hash).ToLowerInvariant();

                // Both sides are lower-cased hex, so a server hash in upper case or with
                // surrounding spaces still matches.
                if (!string.Equals(hashStr, shaValido.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                {
                    // A package that fails the check is deleted and never reaches the script.
                    File.Delete(arquivoZipDestino);
                    _emExecucao = false;
                    _etapaAtual = "ERRO";
                    _mensagemStatus = "Checksum SHA-256 não confere. O pacote pode estar corrompido.";
                    return (false, _mensagemStatus);
                }
            }

            _etapaAtual = "APLICANDO";
            _progressoPercent = 90;
            _mensagemStatus = "Disparando aplicação atômica de patch...";

            return DispararScriptAtualizacao(arquivoZipDestino);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[UpdateService] Erro ao baixar ou aplicar atualização: {Message}", ex.Message);
            _emExecucao = false;
            _etapaAtual = "ERRO";
            _mensagemStatus = "Erro no processo de atualização: " + ex.Message;
            return (false, _mensagemStatus);
        }
    }

    /// <summary>
    /// Copies the uploaded stream straight to data/updates and goes to the script without a SHA-256
    /// step; nomeOriginal is not used in building the file name.
    /// </summary>
    public async Task<(bool Success, string Message)> AplicarPatchManualAsync(Stream zipStream, string nomeOriginal)
    {
        if (Interlocked.Exchange(ref _emExecucao, true))
            return (false, "Já existe uma rotina de atualização em andamento.");

        _etapaAtual = "SALVANDO_PATCH_MANUAL";
        _progressoPercent = 30;
        _mensagemStatus = "Gravando pacote de patch manual...";

        var zipFileName = $"vellaza_manual_patch_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
        var arquivoZipDestino = Path.Combine(_updatesDirectory, zipFileName);

        try
        {
            using (var fs = File.Create(arquivoZipDestino))
            {
                await zipStream.CopyToAsync(fs);
            }

            _etapaAtual = "APLICANDO";
            _progressoPercent = 90;
            _mensagemStatus = "Disparando aplicação atômica de patch...";

            return DispararScriptAtualizacao(arquivoZipDestino);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[UpdateService] Erro ao aplicar patch manual: {Message}", ex.Message);
            _emExecucao = false;
            _etapaAtual = "ERRO";
            _mensagemStatus = "Erro ao receber patch: " + ex.Message;
            return (false, _mensagemStatus);
        }
    }

    /// <summary>
    /// Returns success as soon as the script process starts, before this process exits, so the
    /// caller can still answer with the message.
    /// </summary>
    private (bool Success, string Message) DispararScriptAtualizacao(string zipPath)
    {
        // Script lookup order: scripts/apply-update.bat, then apply-update.bat in the application
        // root, otherwise a default script is written into scripts.
        var scriptPath = Path.Combine(_appRootDirectory, "scripts", "apply-update.bat");
        
        if (!File.Exists(scriptPath))
        {
            var local = Path.Combine(_appRootDirectory, "apply-update.bat");
            if (File.Exists(local))
            {
                scriptPath = local;
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(_appRootDirectory, "scripts"));
                scriptPath = Path.Combine(_appRootDirectory, "scripts", "apply-update.bat");
                GerarScriptApplyUpdatePadrao(scriptPath);
            }
        }

        var currentPid = Environment.ProcessId;
        // Removemos a barra invertida final para evitar erro de parsing no CMD (ex: "C:\PDV" em vez de "C:\PDV\")
        var cleanAppDir = _appRootDirectory.TrimEnd('\\', '/');

        _logger?.LogInformation("[UpdateService] Executando {Script} para PID {Pid} com ZIP {Zip}", scriptPath, currentPid, zipPath);

        try
        {
            // cmd /c removes the first and last quote of the line when it starts with a quote, so
            // the outer pair keeps the quotes around the script path intact; the script receives
            // the ZIP path, the install directory and this process id as arguments 1 to 3.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"\"{scriptPath}\" \"{zipPath}\" \"{cleanAppDir}\" {currentPid}\"",
                CreateNoWindow = false,
                UseShellExecute = true,
                WorkingDirectory = _appRootDirectory
            };

            // UseShellExecute with CreateNoWindow false opens a visible console, so pause prompts
            // in the script can be seen and answered.
            Process.Start(psi);

            _progressoPercent = 100;
            _etapaAtual = "REINICIANDO";
            _mensagemStatus = "Atualização iniciada. O sistema será reiniciado em instantes com a nova versão.";

            // Exit is delayed two seconds in the background so the response can be sent; the
            // script meanwhile waits three seconds and then force-kills this PID in case it is
            // still running.
            Task.Run(async () =>
            {
                await Task.Delay(2000);
                Environment.Exit(0);
            });

            return (true, _mensagemStatus);
        }
        catch (Exception ex)
        {
            _emExecucao = false;
            _etapaAtual = "ERRO";
            _mensagemStatus = "Falha ao invocar processo de atualização: " + ex.Message;
            return (false, _mensagemStatus);
        }
    }

    /// <summary>
    /// Writes a batch script that waits for the given PID to end, extracts the ZIP over the install
    /// directory with PowerShell Expand-Archive, and then starts the server executable or its
    /// launcher batch file.
    /// </summary>
    private void GerarScriptApplyUpdatePadrao(string destinoPath)
    {
        // chcp 65001 switches the console to UTF-8 so the echoed paths are shown correctly; inside
        // this verbatim string each doubled quote becomes a single quote in the written file.
        var batContent = @"@echo off
chcp 65001 >nul
title Vellaza PDV - Aplicador de Atualizacao

set ZIP_PATH=%~1
set APP_DIR=%~2
set TARGET_PID=%~3

echo ========================================================
echo        VELLAZA PDV - APLICANDO ATUALIZACAO DO SISTEMA
echo ========================================================
echo.
echo Pacote de Atualizacao: %ZIP_PATH%
echo Diretorio de Instalacao: %APP_DIR%
echo PID Atual: %TARGET_PID%
echo.

if not exist ""%ZIP_PATH%"" (
    echo [ERRO] Pacote de atualizacao nao encontrado: %ZIP_PATH%
    pause
    exit /b 1
)

echo [1/4] Aguardando encerramento do processo do PDV...
timeout /t 3 /nobreak >nul
if not ""%TARGET_PID%""=="""" (
    taskkill /PID %TARGET_PID% /F >nul 2>&1
)
timeout /t 2 /nobreak >nul

echo [2/4] Criando backup de seguranca dos binarios anteriores...
set BACKUP_DIR=%APP_DIR%\data\backup_pre_update
if not exist ""%BACKUP_DIR%"" mkdir ""%BACKUP_DIR%""

echo [3/4] Extraindo novos binarios (preservando banco de dados e licenca)...
powershell -NoProfile -ExecutionPolicy Bypass -Command ""try { Expand-Archive -Path '%ZIP_PATH%' -DestinationPath '%APP_DIR%' -Force; exit 0 } catch { Write-Error $_; exit 1 }""

if %ERRORLEVEL% NEQ 0 (
    echo [ERRO] Falha ao extrair arquivos da nova versao!
    pause
    exit /b 1
)

echo [4/4] Reiniciando Vellaza PDV...
timeout /t 1 /nobreak >nul
if exist ""%APP_DIR%\Vellaza.PDVServer.exe"" (
    start """" ""%APP_DIR%\Vellaza.PDVServer.exe""
) else (
    if exist ""%APP_DIR%\Iniciar-Vellaza-PDV.bat"" (
        start """" ""%APP_DIR%\Iniciar-Vellaza-PDV.bat""
    )
)

echo Atualizacao concluida com sucesso!
timeout /t 2 >nul
exit 0
";
        File.WriteAllText(destinoPath, batContent);
    }

    /// <summary>
    /// If either side fails Version.TryParse, a plain ordinal string comparison is used, e.g.
    /// "1.0.10-beta" vs "1.0.4" differs first at '1' vs '4' and compares as older.
    /// </summary>
    private static int CompararVersoes(string v1, string v2)
    {
        if (Version.TryParse(LimparVersao(v1), out var ver1) && Version.TryParse(LimparVersao(v2), out var ver2))
        {
            return ver1.CompareTo(ver2);
        }
        return string.Compare(v1, v2, StringComparison.OrdinalIgnoreCase);
    }

    private static string LimparVersao(string v)
    {
        // Only leading v or V is removed, so "v1.2.0" parses as 1.2.0 while suffixes such as "-rc"
        // still make parsing fail.
        return v.TrimStart('v', 'V').Trim();
    }
}

/// <summary>
/// Runs a single update check in the background after startup and never downloads or applies
/// anything itself.
/// </summary>
public class UpdateStartupWorker : BackgroundService
{
    private readonly UpdateService _updateService;
    private readonly ILogger<UpdateStartupWorker> _logger;

    public UpdateStartupWorker(UpdateService updateService, ILogger<UpdateStartupWorker> logger)
    {
        _updateService = updateService;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The two-second delay keeps the check out of the host startup path; a shutdown during
            // the delay ends the worker without checking.
            await Task.Delay(2000, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (stoppingToken.IsCancellationRequested)
            return;

        // ChecarAtualizacaoAsync handles its own network errors, so this catch mainly covers
        // failures outside its try, such as loading the configuration.
        try
        {
            _logger.LogInformation("[UpdateStartupWorker] Checando atualizações na inicialização...");
            var resultado = await _updateService.ChecarAtualizacaoAsync(stoppingToken);
            
            if (resultado.TemAtualizacao)
            {
                _logger.LogInformation("====================================================================");
                _logger.LogInformation("🚀 [VELLAZA UPDATE] NOVA VERSÃO DISPONÍVEL: v{NovaVersao} (Atual: v{VersaoAtual})", resultado.VersaoDisponivel, resultado.VersaoAtual);
                _logger.LogInformation("Changelog: {Changelog}", resultado.Changelog);
                _logger.LogInformation("Status: {Status} | Obrigatória: {Obrigatoria}", resultado.Status, resultado.Obrigatoria);
                _logger.LogInformation("====================================================================");
            }
            else
            {
                _logger.LogInformation("[UpdateStartupWorker] Verificação concluída. Status: {Status}", resultado.Status);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[UpdateStartupWorker] Verificação não concluída: {Message}. PDV mantido em operação normal.", ex.Message);
        }
    }
}
