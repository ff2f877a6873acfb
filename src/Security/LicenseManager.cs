/*
 * Decides whether this terminal may operate by reading a JSON license record from
 * vellaza_license.key in the data directory and running it through ordered checks. It keeps that
 * record current by calling a cloud API. AtivarViaCloudAsync trades account credentials plus the
 * hardware ID for a license and stores it, and RenovarHeartbeatCloudAsync sends the stored tenant
 * and token back to extend the lease or mark the subscription suspended. Both save through
 * SalvarLicencaLocal, which writes atomically. ObterStatusLicenca recomputes validity, remaining
 * days and fiscal permission from the stored record on every call, without network access.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using Vellaza.PDVServer.Models;

namespace Vellaza.PDVServer.Security
{
    public class LicenseManager
    {
        private readonly string _licensePath;
        /// <summary>
        /// When true and no license file exists, ObterStatusLicenca reports a fully enabled
        /// one-year license instead of asking for activation. The flag is also copied into
        /// ModoDesenvolvedor of the records this class builds.
        /// </summary>
        private readonly bool _devMode;
        private readonly IHttpClientFactory? _httpFactory;
        /// <summary>
        /// Last step of the cloud URL chain: an explicit customCloudUrl wins, then CloudApiUrl from
        /// _endpointVault's configuration, then this value, which defaults to a local address on
        /// port 5060.
        /// </summary>
        private readonly string _defaultCloudUrl;
        private readonly ServerEndpointVault? _endpointVault;

        public LicenseManager(string? dataDirectory = null, bool devMode = false, IHttpClientFactory? httpFactory = null, string? cloudUrl = null, ServerEndpointVault? endpointVault = null)
        {
            // Without an explicit directory, the key file lives in a "data" folder beside the
            // application binaries.
            string dir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
            _licensePath = Path.Combine(dir, "vellaza_license.key");
            _devMode = devMode;
            _httpFactory = httpFactory;
            _endpointVault = endpointVault;
            _defaultCloudUrl = cloudUrl ?? "http://localhost:5060";
        }

        /// <summary>
        /// Checks run in a fixed order and the first match decides: missing file, unreadable
        /// record, hardware mismatch, suspension, expired lease, trial rules, then the regular
        /// case. cnpj and razaoSocial only fill the records built when no file exists.
        /// </summary>
        public LicenseInfo ObterStatusLicenca(string cnpj = "00000000000000", string razaoSocial = "Vellaza PDV")
        {
            string hardwareId = HardwareFingerprint.ObterHardwareId();

            if (!File.Exists(_licensePath))
            {
                if (_devMode)
                {
                    return new LicenseInfo(
                        Cnpj: cnpj,
                        RazaoSocial: razaoSocial,
                        HardwareId: hardwareId,
                        DataEmissao: DateTime.UtcNow.ToString("yyyy-MM-dd"),
                        DataExpiracao: DateTime.UtcNow.AddYears(1).ToString("yyyy-MM-dd"),
                        Modulos: new List<string> { "PDV_CAIXA", "MESAS_COMANDAS", "QUILO_BALANCA", "NFCE_NATIVA", "ESTOQUE_INTEGRACOES" },
                        AssinaturaRsaB64: "DEV_MODE_ACTIVE",
                        Valida: true,
                        DiasRestantes: 365,
                        ModoDesenvolvedor: _devMode,
                        EmissaoFiscalPermitida: true,
                        Mensagem: "Modo Desenvolvedor ativo.",
                        TipoPlano: "DEV",
                        Status: "ATIVA",
                        EmissaoFiscalPermitidaRemote: true,
                        RequerAtivacaoPrimeiroAcesso: false,
                        LeaseExpiraEm: DateTime.UtcNow.AddDays(30).ToString("o"),
                        UltimoHeartbeat: DateTime.UtcNow.ToString("o")
                    );
                }
                
                // Not activated: invalid, no modules, and RequerAtivacaoPrimeiroAcesso set so the
                // caller can prompt for account credentials.
                return new LicenseInfo(
                    Cnpj: cnpj,
                    RazaoSocial: razaoSocial,
                    HardwareId: hardwareId,
                    DataEmissao: "",
                    DataExpiracao: "",
                    Modulos: new List<string>(),
                    AssinaturaRsaB64: "",
                    Valida: false,
                    DiasRestantes: 0,
                    ModoDesenvolvedor: _devMode,
                    EmissaoFiscalPermitida: false,
                    Mensagem: "Terminal não ativado. Informe seu e-mail e senha da Conta Vellaza para ativar este computador.",
                    TipoPlano: "NENHUM",
                    Status: "PENDENTE_ATIVACAO",
                    RequerAtivacaoPrimeiroAcesso: true
                );
            }

            try
            {
                // Reads the file directly rather than through ReadAllTextSafe, so no .bak fallback
                // applies here; read and JSON errors go to the catch below.
                string json = File.ReadAllText(_licensePath, Encoding.UTF8);
                var info = JsonSerializer.Deserialize<LicenseInfo>(json);
                // Only a JSON literal null deserializes to null, and only this path marks the
                // invalid result as needing activation.
                if (info == null)
                {
                    return CriarLicencaInvalida("Arquivo de licença corrompido.", requerAtivacao: true);
                }

                // The stored hardware ID must equal the one computed for this machine, so a key
                // file copied to another computer fails here. The copied record's Cnpj and
                // RazaoSocial are kept in the invalid result.
                if (info.HardwareId != hardwareId)
                {
                    return CriarLicencaInvalida("CÓPIA NÃO AUTORIZADA: O identificador de hardware não corresponde a esta máquina.", info);
                }

                // A suspension saved by the heartbeat's 403 handling is checked before the lease,
                // so it blocks even while the lease is still current.
                if (info.Status == "SUSPENSA")
                {
                    return info with {
                        Valida = false,
                        MensagemBloqueio = "Assinatura Suspensa: Regularize sua mensalidade para continuar utilizando o sistema.",
                        Mensagem = "Assinatura Suspensa: Regularize sua mensalidade para continuar utilizando o sistema."
                    };
                }

                // Skipped when LeaseExpiraEm is empty or unparseable. Once the stored lease time
                // has passed without a successful heartbeat extending it, the record is reported
                // as SEM_INTERNET.
                if (!string.IsNullOrEmpty(info.LeaseExpiraEm) && DateTime.TryParse(info.LeaseExpiraEm, out DateTime leaseExpira))
                {
                    if (DateTime.UtcNow > leaseExpira)
                    {
                        return info with {
                            Valida = false,
                            Status = "SEM_INTERNET",
                            MensagemBloqueio = "Conecte o seu terminal à internet para validar a licença ou entre em contato com o suporte.",
                            Mensagem = "Conecte o seu terminal à internet para validar a licença ou entre em contato com o suporte."
                        };
                    }
                }

                // Trial plans use DataExpiracao as the trial end. If that date does not parse, the
                // record falls through to the regular-plan branch below.
                if (info.TipoPlano == "TRIAL_7_DIAS" && DateTime.TryParse(info.DataExpiracao, out DateTime trialExpira))
                {
                    if (DateTime.UtcNow > trialExpira)
                    {
                        return info with {
                            Valida = false,
                            Status = "SUSPENSA",
                            DiasRestantes = 0,
                            MensagemBloqueio = "Assinatura Suspensa: O período de teste gratuito de 7 dias encerrou. Regularize seu plano para continuar.",
                            Mensagem = "Período de avaliação de 7 dias encerrado."
                        };
                    }

                    // Days are truncated, not rounded: an end 3.9 days away gives 3. Trials stay
                    // valid but never allow fiscal issuing.
                    int diasRestantes = Math.Max(0, (int)(trialExpira - DateTime.UtcNow).TotalDays);
                    return info with {
                        Valida = true,
                        DiasRestantes = diasRestantes,
                        EmissaoFiscalPermitida = false,
                        Mensagem = $"Modo Avaliação: {diasRestantes} dias restantes. Operações 100% liberadas."
                    };
                }

                // Default used when DataExpiracao does not parse. A parsed date 10.6 days ahead
                // gives 10, and a past date gives 0, yet the record below is still returned as
                // valid.
                int restantes = 30;
                if (DateTime.TryParse(info.DataExpiracao, out DateTime expira))
                {
                    restantes = Math.Max(0, (int)(expira - DateTime.UtcNow).TotalDays);
                }
                
                // Regular plans come out valid with fiscal issuing enabled, whatever
                // EmissaoFiscalPermitida value was stored.
                return info with {
                    Valida = true,
                    DiasRestantes = restantes,
                    EmissaoFiscalPermitida = true,
                    Mensagem = "Licença regular e ativa."
                };
            }
            catch (Exception ex)
            {
                // Any exception above, including malformed JSON, yields an invalid record that
                // does not request activation.
                return CriarLicencaInvalida("Erro na validação da licença: " + ex.Message);
            }
        }

        public async Task<(bool Success, string Message, LicenseInfo? License)> AtivarViaCloudAsync(string email, string senha, string? customCloudUrl = null)
        {
            // A null at one step of the chain falls through to the next: customCloudUrl, then the
            // vault's CloudApiUrl, then _defaultCloudUrl.
            string targetCloudUrl = customCloudUrl ?? _endpointVault?.CarregarConfiguracao().CloudApiUrl ?? _defaultCloudUrl;
            string hardwareId = HardwareFingerprint.ObterHardwareId();

            var payload = new
            {
                email = email.Trim(),
                senha = senha,
                hardware_id = hardwareId,
                machine_name = Environment.MachineName,
                device_type = "PDV_WINDOWS",
                app_version = "1.0.4"
            };

            try
            {
                // Uses a client from the factory when one was injected, otherwise a new one;
                // either way it is disposed when the method ends.
                using var http = _httpFactory != null ? _httpFactory.CreateClient() : new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(15);
                
                // TrimEnd avoids a double slash when the configured URL ends with "/".
                var resp = await http.PostAsJsonAsync(targetCloudUrl.TrimEnd('/') + "/api/v1/license/activate", payload);
                string jsonString = await resp.Content.ReadAsStringAsync();
                
                // Error text priority: a fixed default, replaced by the response's "mensagem",
                // then replaced again by a non-empty "mensagem_bloqueio". A body that is not JSON
                // keeps whatever text was set before parsing failed.
                if (!resp.IsSuccessStatusCode)
                {
                    string mensagemErro = "Não foi possível ativar o terminal. Verifique seu e-mail e senha.";
                    try
                    {
                        using var errDoc = JsonDocument.Parse(jsonString);
                        if (errDoc.RootElement.TryGetProperty("mensagem", out var msgProp))
                        {
                            mensagemErro = msgProp.GetString() ?? mensagemErro;
                        }
                        if (errDoc.RootElement.TryGetProperty("mensagem_bloqueio", out var blockProp) && !string.IsNullOrEmpty(blockProp.GetString()))
                        {
                            mensagemErro = blockProp.GetString()!;
                        }
                    } catch { }
                    
                    return (false, mensagemErro, null);
                }

                using var doc = JsonDocument.Parse(jsonString);
                var root = doc.RootElement;

                // GetProperty throws when a key is absent, so a success response missing any of
                // these fields ends in the outer catch and is reported as a connection failure.
                // The ?? defaults only cover keys present with a JSON null.
                bool valida = root.GetProperty("valida").GetBoolean();
                string status = root.GetProperty("status").GetString() ?? "ATIVA";
                string tipoPlano = root.GetProperty("tipo_plano").GetString() ?? "TRIAL_7_DIAS";
                bool emissaoPermitida = root.GetProperty("emissao_fiscal_permitida").GetBoolean();
                string leaseExpira = root.GetProperty("lease_expira_em").GetString() ?? DateTime.UtcNow.AddHours(72).ToString("o");
                string tenantId = root.GetProperty("tenant_id").GetString() ?? "";
                string razaoSocial = root.GetProperty("razao_social").GetString() ?? "Cliente Vellaza";
                string cnpj = root.GetProperty("cnpj").GetString() ?? "00000000000000";
                string tokenAssinado = root.GetProperty("token_assinado").GetString() ?? "";

                // Optional field. When present and parseable, DiasRestantes becomes the truncated
                // days until it (6.9 days gives 6); otherwise it stays 7.
                string? dataTrialStr = root.TryGetProperty("data_expiracao_trial", out var trialProp) ? trialProp.GetString() : null;
                int diasTrial = 7;
                if (dataTrialStr != null && DateTime.TryParse(dataTrialStr, out DateTime parsedTrial))
                {
                    diasTrial = Math.Max(0, (int)(parsedTrial - DateTime.UtcNow).TotalDays);
                }

                // Stores the current hardware ID so the mismatch check in ObterStatusLicenca
                // passes on this machine, and DataExpiracao falls back to 30 days from now.
                // EmissaoFiscalPermitida is stored false while the server's value goes to
                // EmissaoFiscalPermitidaRemote; ObterStatusLicenca sets the effective flag from
                // the plan on each read.
                var licenseInfo = new LicenseInfo(
                    Cnpj: cnpj,
                    RazaoSocial: razaoSocial,
                    HardwareId: hardwareId,
                    DataEmissao: DateTime.UtcNow.ToString("yyyy-MM-dd"),
                    DataExpiracao: dataTrialStr ?? DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd"),
                    Modulos: new List<string> { "PDV_CAIXA", "MESAS_COMANDAS", "QUILO_BALANCA", "DELIVERY", "RELATORIOS_GERENCIAIS" },
                    AssinaturaRsaB64: tokenAssinado,
                    Valida: valida,
                    DiasRestantes: diasTrial,
                    ModoDesenvolvedor: _devMode,
                    EmissaoFiscalPermitida: false,
                    Mensagem: tipoPlano == "TRIAL_7_DIAS" ? "Período de Teste Gratuito de 7 Dias ativado com sucesso!" : "Terminal ativado e licenciado com sucesso!",
                    TipoPlano: tipoPlano,
                    Status: status,
                    EmissaoFiscalPermitidaRemote: emissaoPermitida,
                    LeaseExpiraEm: leaseExpira,
                    UltimoHeartbeat: DateTime.UtcNow.ToString("o"),
                    RequerAtivacaoPrimeiroAcesso: false,
                    MensagemBloqueio: null,
                    TenantId: tenantId
                );

                // Saved before returning so the next ObterStatusLicenca call sees the new license;
                // a save error lands in the catch below and the call reports failure.
                SalvarLicencaLocal(licenseInfo);

                return (true, licenseInfo.Mensagem, licenseInfo);
            }
            catch (Exception ex)
            {
                return (false, "Falha de conexão com a Vellaza Cloud: " + ex.Message, null);
            }
        }

        public async Task<(bool Success, string Message)> RenovarHeartbeatCloudAsync(string? customCloudUrl = null)
        {
            // Without a key file there is nothing to renew, and no request is made.
            if (!File.Exists(_licensePath))
            {
                return (false, "Terminal não ativado.");
            }

            string targetCloudUrl = customCloudUrl ?? _endpointVault?.CarregarConfiguracao().CloudApiUrl ?? _defaultCloudUrl;
            string hardwareId = HardwareFingerprint.ObterHardwareId();

            try
            {
                string json = File.ReadAllText(_licensePath, Encoding.UTF8);
                var local = JsonSerializer.Deserialize<LicenseInfo>(json);
                // TenantId is filled by activation, so a record without it cannot be renewed.
                if (local == null || string.IsNullOrEmpty(local.TenantId))
                {
                    return (false, "Licença inválida para heartbeat.");
                }

                var payload = new
                {
                    hardware_id = hardwareId,
                    tenant_id = local.TenantId,
                    token_assinado = local.AssinaturaRsaB64,
                    app_version = "1.0.4"
                };

                using var http = _httpFactory != null ? _httpFactory.CreateClient() : new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(10);

                var resp = await http.PostAsJsonAsync(targetCloudUrl.TrimEnd('/') + "/api/v1/license/heartbeat", payload);
                string respJson = await resp.Content.ReadAsStringAsync();

                // 403 is treated as suspension and saved, so ObterStatusLicenca keeps blocking,
                // even offline, until a later successful heartbeat overwrites Status.
                if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    var suspended = local with {
                        Valida = false,
                        Status = "SUSPENSA",
                        MensagemBloqueio = "Assinatura Suspensa: Regularize sua mensalidade para continuar utilizando o sistema.",
                        Mensagem = "Assinatura Suspensa: Regularize sua mensalidade para continuar utilizando o sistema."
                    };
                    SalvarLicencaLocal(suspended);
                    return (false, "Assinatura Suspensa na nuvem.");
                }

                // Success replaces lease, status and fiscal flag from the response and clears any
                // block message. A null lease falls back to 72 hours from now, and a null status
                // keeps the local one.
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(respJson);
                    string leaseExpira = doc.RootElement.GetProperty("lease_expira_em").GetString() ?? DateTime.UtcNow.AddHours(72).ToString("o");
                    
                    string status = doc.RootElement.GetProperty("status").GetString() ?? local.Status;
                    bool emissaoPermitida = doc.RootElement.GetProperty("emissao_fiscal_permitida").GetBoolean();

                    var renovado = local with {
                        Valida = true,
                        Status = status,
                        EmissaoFiscalPermitida = emissaoPermitida,
                        LeaseExpiraEm = leaseExpira,
                        UltimoHeartbeat = DateTime.UtcNow.ToString("o"),
                        MensagemBloqueio = null
                    };

                    SalvarLicencaLocal(renovado);
                    return (true, "Heartbeat renovado com sucesso. Lease estendido por 72h.");
                }

                // Other status codes leave the file untouched, so the existing lease keeps
                // counting down toward the SEM_INTERNET check.
                return (false, $"Heartbeat retornou código {resp.StatusCode}");
            }
            catch (Exception ex)
            {
                // Network and parse errors are returned instead of thrown, so
                // LicenseHeartbeatWorker only logs them and keeps its loop running.
                return (false, "Erro silencioso de conexão no heartbeat: " + ex.Message);
            }
        }

        /// <summary>
        /// Serializes indented JSON and writes it through AtomicFileWriter, so an interrupted save
        /// does not leave a half-written key file, and the prior version becomes the .bak.
        /// </summary>
        private void SalvarLicencaLocal(LicenseInfo info)
        {
            var dir = Path.GetDirectoryName(_licensePath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir!);
            }
            string json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
            AtomicFileWriter.WriteAllTextAtomic(_licensePath, json);
        }

        /// <summary>
        /// Builds a blocked record in which only Cnpj and RazaoSocial come from infoOrigem when
        /// given. Status is INVALIDA, there are no modules, and the reason goes into both Mensagem
        /// and MensagemBloqueio.
        /// </summary>
        private LicenseInfo CriarLicencaInvalida(string motivo, LicenseInfo? infoOrigem = null, bool requerAtivacao = false)
        {
            return new LicenseInfo(
                Cnpj: infoOrigem?.Cnpj ?? "00000000000000",
                RazaoSocial: infoOrigem?.RazaoSocial ?? "Não Ativado",
                HardwareId: HardwareFingerprint.ObterHardwareId(),
                DataEmissao: "",
                DataExpiracao: "",
                Modulos: new List<string>(),
                AssinaturaRsaB64: "",
                Valida: false,
                DiasRestantes: 0,
                ModoDesenvolvedor: _devMode,
                EmissaoFiscalPermitida: false,
                Mensagem: motivo,
                TipoPlano: "NENHUM",
                Status: "INVALIDA",
                RequerAtivacaoPrimeiroAcesso: requerAtivacao,
                MensagemBloqueio: motivo
            );
        }
    }
}
