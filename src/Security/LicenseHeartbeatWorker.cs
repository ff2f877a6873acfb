using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Vellaza.PDVServer.Security
{
    /// <summary>
    /// Serviço em Segundo Plano responsável pela validação periódica de licenças (Heartbeat Check).
    /// Renova assincronamente a licença localmente e estende o lease da PosLicense a cada 4 horas
    /// sem bloquear a Thread principal de emissão de cupons.
    /// </summary>
    public class LicenseHeartbeatWorker : BackgroundService
    {
        private readonly LicenseManager _licenseManager;
        private readonly ILogger<LicenseHeartbeatWorker> _logger;
        private readonly TimeSpan _intervalo = TimeSpan.FromHours(4);

        public LicenseHeartbeatWorker(LicenseManager licenseManager, ILogger<LicenseHeartbeatWorker> logger)
        {
            _licenseManager = licenseManager;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Iniciando Worker de Heartbeat da Licença Vellaza (Intervalo: a cada 4 horas)...");

            // 1. Aguarda 30s antes da primeira renovação para não travar o boot
            try
            {
                // If stopped during this wait, the method returns before the final "finalizado"
                // log line.
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Renewal runs first and the 4-hour wait starts only after it ends, so the
                    // real period is 4 hours plus the call time.
                    var (success, msg) = await _licenseManager.RenovarHeartbeatCloudAsync();
                    if (success)
                    {
                        _logger.LogInformation("[Heartbeat Licença] {Mensagem}", msg);
                    }
                    else
                    {
                        // Unsuccessful renewals are logged at Debug level and stay hidden when the
                        // minimum level is Information.
                        _logger.LogDebug("[Heartbeat Licença] {Mensagem}", msg);
                    }
                }
                catch (Exception ex)
                {
                    // Erros silenciosos de rede não fecham o PDV, mantendo a regra de Tolerância Offline.
                    _logger.LogWarning("[Heartbeat Licença] Falha na tentativa de renovação: {Message}", ex.Message);
                }

                try
                {
                    await Task.Delay(_intervalo, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            _logger.LogInformation("Worker de Heartbeat da Licença Vellaza finalizado.");
        }
    }
}
