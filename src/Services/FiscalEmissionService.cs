/*
 * Emits NFC-e documents (model 65) for finished sales and keeps a history of the results in a JSON
 * file. EmitirNfceAsync checks the licence and configuration gates, reserves the next number, then
 * builds, signs and transmits the XML. If transmission fails and the option is on, it falls back
 * to a locally signed contingency document. It then builds the QR code and saves the result. The
 * batch methods call the single-note methods one after another with a pause between calls. All
 * access to the in-memory history and the number counter goes through _lock, and each saved or
 * cancelled entry rewrites the whole file while that lock is still held.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Vellaza.PDVServer.Fiscal;
using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Services;

    public class FiscalEmissionService
    {
        private readonly StoreConfigVault _vault;
        private readonly LicenseManager? _licenseManager;
        private readonly string _invoicesFilePath;
        /// <summary>
        /// Newest-first list of emission results keyed by ChaveAcesso. Entries with an empty key
        /// are never added here, and the list is replaced wholesale only by CarregarHistorico.
        /// </summary>
        private readonly List<NfeEmissaoResultado> _invoicesHistory = new();
        private readonly object _lock = new();
        /// <summary>
        /// Highest NFC-e number handed out in this process. It keeps a number reserved even when
        /// its emission ended early and was never saved to the history.
        /// </summary>
        private long _ultimoNumeroNfce;

        public FiscalEmissionService(StoreConfigVault vault, string? dataDirectory = null, LicenseManager? licenseManager = null)
        {
            _vault = vault;
            _licenseManager = licenseManager;
            // With no directory given, the file lives in a "data" folder next to the application
            // binaries, created on first use.
            string dir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            _invoicesFilePath = Path.Combine(dir, "vellaza_fiscal_invoices.json");
            
            // Loading runs before any emission, so ObterProximoNumeroNfce sees the numbers already
            // stored on disk.
            CarregarHistorico();
        }

        public async Task<NfeEmissaoResultado> EmitirNfceAsync(VendaFinalizadaDto venda, bool forcarEmissaoExplicita = false)
        {
            var config = _vault.CarregarConfiguracao();

            // --- Validação de Alçada do Plano Comercial (LicenseManager) ---
            if (_licenseManager != null)
            {
                var licencaInfo = _licenseManager.ObterStatusLicenca(config.Cnpj, config.RazaoSocial);
                // The plan check blocks only when Ambiente is 1; any other environment value
                // passes even without a commercial plan.
                if (!licencaInfo.EmissaoFiscalPermitida && config.Ambiente == 1)
                {
                    return new NfeEmissaoResultado(
                        false, "BLOQUEIO_TRIAL", "999", "A emissão de NFC-e fiscal em produção requer um plano comercial ativo. Durante a avaliação de 7 dias, utilize o modo homologação ou emita pedidos no modo gerencial.",
                        string.Empty, null, null, null, null, 0
                    );
                }
            }

            // Courtesy sales are skipped unless the store enables fiscal courtesy or the caller
            // forces emission. Other sales are skipped when automatic emission is off and not
            // forced. Both skips report success with code "000" and are not saved to the history.
            if (venda.Cortesia)
            {
                if (!config.EmitirFiscalCortesia && !forcarEmissaoExplicita)
                {
                    return new NfeEmissaoResultado(
                        true, "NAO_EMITIDA_CORTESIA", "000", "Emissão fiscal dispensada para cortesia (configurado para evitar tributação sobre perda/desperdício).",
                        string.Empty, null, null, null, null, 0
                    );
                }
            }
            else if (!config.EmissaoFiscalAutomatica && !forcarEmissaoExplicita)
            {
                return new NfeEmissaoResultado(
                    true, "NAO_SOLICITADA", "000", "Emissão fiscal automática desativada no caixa.",
                    string.Empty, null, null, null, null, 0
                );
            }

            var sw = Stopwatch.StartNew();

            NfeDestinatarioInfo? dest = null;
            if (!string.IsNullOrWhiteSpace(venda.ClienteDocumento))
            {
                dest = new NfeDestinatarioInfo(venda.ClienteDocumento, venda.ClienteNome);
            }

            bool isContingencia = false;
            // The number is reserved under the lock before any XML exists, so a failed or rejected
            // attempt still consumes it for the rest of the process.
            long proximoNumero = ObterProximoNumeroNfce(config.SerieNfce);

            // 1. Construção do XML Bruto de NFC-e (Layout 4.00)
            var (successXml, nfeXmlBruto, chaveAcesso, idNfe, erros) =
                NfeXmlBuilder.GerarXmlNfe(
                    config, dest, venda.Itens, venda.FormaPagamento, 65,
                    config.Ambiente, config.SerieNfce, proximoNumero, isContingencia, null, venda.Pagamentos
                );

            // Build errors return without saving, and their messages are joined with "; " into the
            // reason text.
            if (!successXml)
            {
                sw.Stop();
                return new NfeEmissaoResultado(
                    false, "REJEITADA", "999", string.Join("; ", erros),
                    chaveAcesso, null, null, null, null, sw.Elapsed.TotalMilliseconds
                );
            }

            // 2. Assinatura Digital A1 Hardware/Memória
            string xmlAssinado;
            try
            {
                // Signing is wrapped because a bad certificate or password surfaces as an
                // exception. It becomes an ERRO_ASSINATURA result instead of escaping the caller.
                xmlAssinado = SignerWorker.AssinarXml(nfeXmlBruto, idNfe, config.CertificadoA1Base64, config.SenhaCertificado);
            }
            catch (Exception ex)
            {
                sw.Stop();
                return new NfeEmissaoResultado(
                    false, "ERRO_ASSINATURA", "999", $"Falha na assinatura digital A1: {ex.Message}",
                    chaveAcesso, null, null, null, null, sw.Elapsed.TotalMilliseconds
                );
            }

            // 3. Comunicação Assíncrona SOAP com a SEFAZ
            var sefazResponse = await SefazTransmitter.TransmitirAsync(xmlAssinado, null, config.Ambiente, 65);

            // protocolo starts as the SEFAZ value. Only the contingency branch overwrites it with
            // a local timestamp label.
            string status, protocolo = sefazResponse.Protocolo;
            string? xmlProc = null;

            if (sefazResponse.Sucesso)
            {
                status = "AUTORIZADA";
                // On authorization the stored XML is the signed note joined with the SEFAZ reply.
                // A null reply is passed as an empty string.
                var procResult = NfeProcAssembler.MontarNfeProc(xmlAssinado, sefazResponse.XmlResposta ?? "");
                xmlProc = procResult.XmlProcCompleto;
            }
            else
            {
                // --- Política de Contingência Automática (SEFAZ indisponível/backup SVC) ---
                if (config.EmissaoContingenciaAutomatica)
                {
                    status = "CONTINGENCIA";
                    protocolo = $"CONTINGENCIA-LOCAL-{DateTime.Now:yyyyMMddHHmmss}";

                    // The contingency note reuses the same reserved number but is built with the
                    // contingency flag and a reason, which yields a new access key and Id that
                    // must be signed again.
                    var (offlineSuccess, offlineXmlBruto, offlineChave, offlineIdNfe, _) =
                        NfeXmlBuilder.GerarXmlNfe(
                            config, dest, venda.Itens, venda.FormaPagamento, 65,
                            config.Ambiente, config.SerieNfce, proximoNumero, true, "SEFAZ temporariamente indisponivel para autorizacao online", venda.Pagamentos
                        );

                    if (offlineSuccess)
                    {
                        chaveAcesso = offlineChave;
                        xmlAssinado = SignerWorker.AssinarXml(offlineXmlBruto, offlineIdNfe, config.CertificadoA1Base64, config.SenhaCertificado);

                        xmlProc = NfeProcAssembler.GerarNfeProcContingencia(
                            xmlAssinado, chaveAcesso, protocolo, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss-03:00")
                        );
                    }
                    else
                    {
                        // If the contingency XML cannot be built, the result falls back to the
                        // SEFAZ protocol, and the key stays the one from the online attempt.
                        status = "REJEITADA";
                        protocolo = sefazResponse.Protocolo;
                    }
                }
                else
                {
                    status = "REJEITADA";
                }
            }

            sw.Stop();

            // 4. Compilação do QR Code de Consulta Pública oficial da NFC-e (em contingência leva dia, valor e digest da nota assinada)
            string Tag(string nome) => Regex.Match(xmlAssinado, $"<{nome}>(.*?)</{nome}>").Groups[1].Value;
            // Missing UF code, CSC id or CSC fall back to fixed defaults. If vNF does not parse
            // with invariant culture, the value passed is 0.
            string qrCode = QrCodeGenerator.GerarUrlQrCodeNfce(
                chaveAcesso, config.CodigoUfIbge ?? "33", config.Ambiente, config.IdCsc ?? "1", config.Csc ?? "CODIGO-CSC-HOMOLOGACAO",
                status == "CONTINGENCIA", decimal.TryParse(Tag("vNF"), NumberStyles.Number, CultureInfo.InvariantCulture, out var vNF) ? vNF : 0m, Tag("DigestValue"), Tag("dhEmi")
            );
            if (status == "CONTINGENCIA" && xmlProc != null)
            {
                // O qrCode do infNFeSupl (fora da assinatura) foi montado antes do digest existir
                xmlAssinado = Regex.Replace(xmlAssinado, "<qrCode>.*?</qrCode>", $"<qrCode>{qrCode}</qrCode>");
                xmlProc = Regex.Replace(xmlProc, "<qrCode>.*?</qrCode>", $"<qrCode>{qrCode}</qrCode>");
            }

            // Success is true only for AUTORIZADA and CONTINGENCIA. The CStat is always the one
            // from the SEFAZ response, even in contingency.
            var res = new NfeEmissaoResultado(
                (status == "AUTORIZADA" || status == "CONTINGENCIA"),
                status,
                sefazResponse.CStat,
                status == "CONTINGENCIA" ? "Emitida em Contingência Offline (Pendente de Sincronização)" : sefazResponse.XMotivo,
                chaveAcesso, protocolo, qrCode, xmlAssinado, xmlProc, sw.Elapsed.TotalMilliseconds
            );
            // Saving replaces any earlier entry with the same key, so a repeated emission of one
            // key keeps only the latest result.
            SalvarNoHistorico(res);
            return res;
        }

        public async Task<LoteEmissaoResultado> EmitirEmLoteAsync(List<VendaFinalizadaDto> vendas, CancellationToken cancellationToken = default)
        {
            var config = _vault.CarregarConfiguracao();
            // The pause has a floor of 500 ms; for example, a configured 200 becomes 500.
            int intervaloMs = Math.Max(500, config.IntervaloEntreEmissoesLoteMs);

            var detalhes = new List<NfeEmissaoResultado>();
            int autorizados = 0, contingencias = 0, falhas = 0;

            for (int i = 0; i < vendas.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                var venda = vendas[i];
                // Emission is forced so the cortesia and automatic-emission switches never skip a
                // batch item. The licence block still applies and is counted as a failure.
                var res = await EmitirNfceAsync(venda, forcarEmissaoExplicita: true);
                detalhes.Add(res);

                if (res.Status == "AUTORIZADA")
                    autorizados++;
                else if (res.Status == "CONTINGENCIA")
                    contingencias++;
                else
                    falhas++;

                // Pausa assíncrona entre as emissões para garantir rastreabilidade fiscal e estabilidade SEFAZ
                if (i < vendas.Count - 1)
                    await Task.Delay(intervaloMs, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }

            // The first count is the requested total, so after a cancellation it can be larger
            // than detalhes.Count.
            return new LoteEmissaoResultado(vendas.Count, autorizados, contingencias, falhas, detalhes);
        }

        public async Task<CancelarNotaResultado> CancelarNotaAsync(string chaveAcesso, string protocolo, string justificativa)
        {
            var config = _vault.CarregarConfiguracao();

            // 1. Construção do XML do Evento de Cancelamento
            var (success, xmlEventoBruto, idEvento, erro) =
                SefazEventsWorker.GerarXmlCancelamento(chaveAcesso, protocolo, justificativa, config.Cnpj, config.Ambiente);

            if (!success)
            {
                // When the event XML cannot be built, nothing is signed and the history is left
                // unchanged.
                return new CancelarNotaResultado(false, chaveAcesso, null, erro ?? "Erro ao gerar evento de cancelamento.", null);
            }

            // 2. Assinatura do XML de Evento
            string xmlEventoAssinado = SignerWorker.AssinarXml(xmlEventoBruto, idEvento, config.CertificadoA1Base64, config.SenhaCertificado);

            // 3. Simulação de retorno de cancelamento homologado
            string protocoloEvento = $"CAN-{DateTime.Now:yyyyMMddHHmmss}";

            lock (_lock)
            {
                // Atualiza status no histórico para CANCELADA
                for (int i = 0; i < _invoicesHistory.Count; i++)
                {
                    // Only the first history entry with this key is updated. An unknown key leaves
                    // the history as it was, but the file is still rewritten and success is still
                    // returned.
                    if (_invoicesHistory[i].ChaveAcesso == chaveAcesso)
                    {
                        // Records are replaced through "with", so the result objects already
                        // handed to callers keep their old status.
                        _invoicesHistory[i] = _invoicesHistory[i] with {
                            Status = "CANCELADA",
                            XMotivo = "Cancelamento homologado: " + justificativa.Trim()
                        };
                        break;
                    }
                }
                PersistirHistorico();
            }

            return new CancelarNotaResultado(true, chaveAcesso, protocoloEvento, "Cancelamento homologado com sucesso.", xmlEventoAssinado);
        }

        public async Task<LoteCancelamentoResultado> CancelarEmLoteAsync(List<(string ChaveAcesso, string Protocolo)> notas, string justificativa, CancellationToken cancellationToken = default)
        {
            var config = _vault.CarregarConfiguracao();
            // Uses the same emission interval setting and the same 500 ms floor as the emission
            // batch.
            int intervaloMs = Math.Max(500, config.IntervaloEntreEmissoesLoteMs);

            var detalhes = new List<CancelarNotaResultado>();
            int cancelados = 0, falhas = 0;

            for (int i = 0; i < notas.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                var (chave, prot) = notas[i];
                var res = await CancelarNotaAsync(chave, prot, justificativa);
                detalhes.Add(res);

                if (res.Sucesso)
                    cancelados++;
                else
                    falhas++;

                // No pause after the last item. With throwing suppressed, a cancelled delay ends
                // quietly and the next loop check breaks out.
                if (i < notas.Count - 1)
                    await Task.Delay(intervaloMs, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }

            return new LoteCancelamentoResultado(notas.Count, cancelados, falhas, detalhes);
        }

        public List<NfeEmissaoResultado> ListarHistorico(string? status = null)
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(status) || status.Equals("todos", StringComparison.OrdinalIgnoreCase))
                    return _invoicesHistory.OrderByDescending(x => x.ChaveAcesso).ToList();

                return _invoicesHistory.Where(x => x.Status.Equals(status, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.ChaveAcesso).ToList();
            }
        }

        public string? ObterXmlProc(string chaveAcesso)
        {
            lock (_lock)
            {
                var res = _invoicesHistory.FirstOrDefault(x => x.ChaveAcesso == chaveAcesso);
                // Prefers the XML with the joined SEFAZ reply and falls back to the bare signed
                // XML. It returns null when the key is not in the history.
                return res?.XmlProc ?? res?.XmlAssinado;
            }
        }

        private long ObterProximoNumeroNfce(int serie)
        {
            lock (_lock)
            {
                // Sequência auto-incremental a partir do maior número do histórico (nNF na chave), reservada aqui
                // para que emissões simultâneas não recebam o mesmo número antes de a primeira ser salva
                _ultimoNumeroNfce = Math.Max(_ultimoNumeroNfce, _invoicesHistory.Select(n => long.Parse(n.ChaveAcesso.Substring(25, 9))).DefaultIfEmpty(1000).Max()) + 1;
                return _ultimoNumeroNfce;
            }
        }

        private void SalvarNoHistorico(NfeEmissaoResultado resultado)
        {
            // Results without a key, such as skipped or blocked emissions, are not stored.
            if (string.IsNullOrEmpty(resultado.ChaveAcesso))
                return;

            lock (_lock)
            {
                _invoicesHistory.RemoveAll(x => x.ChaveAcesso == resultado.ChaveAcesso);
                // Inserting at index 0 keeps the list newest first, matching the order stored in
                // the file.
                _invoicesHistory.Insert(0, resultado);
                PersistirHistorico();
            }
        }

        private void CarregarHistorico()
        {
            try
            {
                var fileContent = AtomicFileWriter.ReadAllTextSafe(_invoicesFilePath);
                // A missing or blank file leaves the history empty. A null result from
                // deserialization leaves it unchanged.
                if (!string.IsNullOrWhiteSpace(fileContent))
                {
                    var loaded = JsonSerializer.Deserialize<List<NfeEmissaoResultado>>(fileContent);
                    if (loaded != null)
                    {
                        lock (_lock)
                        {
                            _invoicesHistory.Clear();
                            _invoicesHistory.AddRange(loaded);
                        }
                    }
                }
            }
            catch { throw; }
        }

        private void PersistirHistorico()
        {
            try
            {
                // The whole list is serialized on each call, so the file always mirrors the
                // in-memory history. Callers hold _lock while this runs.
                string json = JsonSerializer.Serialize(_invoicesHistory, new JsonSerializerOptions { WriteIndented = true });
                AtomicFileWriter.WriteAllTextAtomic(_invoicesFilePath, json);
            }
            catch { throw; }
        }
    }
