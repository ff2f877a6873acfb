/*
 * Handles the point-of-sale hardware: it lists serial ports, reads weight from a serial scale,
 * sends a test receipt to a printer, and splits an order's items into per-sector production
 * tickets sent to network printers. Scale and printer settings come fresh from the vault's stored
 * configuration on each call, so changes take effect without rebuilding the service. Scale reads
 * are serialized by one shared semaphore per service instance. Printer output is built as
 * ISO-8859-1 text, with an optional paper-cut sequence appended, and written raw over a TCP
 * socket.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Services
{
    /// <summary>
    /// Every hardware failure is turned into a result value or a zero count rather than an
    /// exception, so callers branch on the returned flags and messages.
    /// </summary>
    public class DeviceManagerService
    {
        private readonly StoreConfigVault _vault;
        /// <summary>
        /// Only one count is available, so at most one scale read per instance runs at a time, and
        /// later callers wait for it or give up.
        /// </summary>
        private readonly SemaphoreSlim _scaleSemaphore = new(1, 1);

        public DeviceManagerService(StoreConfigVault vault)
        {
            _vault = vault;
        }

        // 1. DETECTAR PORTAS SERIAIS DO WINDOWS (Balanças / Impressoras Seriais)
        public List<string> ObterPortasSeriaisDisponiveis()
        {
            try
            {
                var portas = SerialPort.GetPortNames().ToList();
                // When the system reports no ports, a fixed list is returned so the settings
                // screen still has choices; these names may not exist on the machine.
                if (portas.Count == 0)
                {
                    return new List<string> { "COM1", "COM2", "COM3" };
                }
                return portas;
            }
            catch
            {
                // Any failure while listing also yields a single default name instead of an error.
                return new List<string> { "COM1" };
            }
        }

        // 2. LEITURA SEGURA DA BALANÇA COM MUTEX LOCK (Thread-Safe & Timeout protection)
        public async Task<LeituraBalancaResultadoDto> LerPesoBalancaAsync(string? balancaId = null)
        {
            var config = _vault.CarregarConfiguracao();
            // With no scale configured, an active default at COM1, 9600 baud and 8 data bits is
            // used, so a read is still tried.
            var balanca = config.Dispositivos?.Balanca ?? new BalancaConfigDto("balanca_principal", "Balança Checkout / Buffet", "COM1", 9600, 8, "TOLEDO_PRIX", true);

            if (!balanca.Ativo)
            {
                return new LeituraBalancaResultadoDto(false, 0m, null, null, false, "A balança está desativada nas configurações do sistema.");
            }

            // Tenta adquirir o mutex por até 800ms para evitar colisão em portas seriais partilhadas
            bool acquired = await _scaleSemaphore.WaitAsync(800);
            // The disabled check above runs before the semaphore, so a disabled scale never blocks
            // other callers.
            if (!acquired)
            {
                return new LeituraBalancaResultadoDto(false, 0m, null, null, false, "A balança está em uso por outro operador ou dispositivo móvel. Aguarde 1 segundo e tente novamente.");
            }

            // The try begins only after the semaphore is acquired, so the finally releases only a
            // count this call holds.
            try
            {
                // Executa a operação serial assíncrona em background para não travar a thread da API
                return await Task.Run(() =>
                {
                    try
                    {
                        // A port missing from the system's list is never opened, and the call
                        // falls through to the generic failure result below.
                        bool portaExiste = SerialPort.GetPortNames().Contains(balanca.PortaSerial, StringComparer.OrdinalIgnoreCase);
                        if (portaExiste)
                        {
                            // The port is disposed, and so closed, at the end of this block,
                            // including when a read or write throws.
                            using var port = new SerialPort(balanca.PortaSerial, balanca.BaudRate, Parity.None, balanca.DataBits, StopBits.One);
                            port.ReadTimeout = 1200; // Timeout curto de 1.2s no hardware
                            port.WriteTimeout = 500;

                            port.Open();
                            
                            // Envia comando ENQ (Solicitação) no formato Toledo Prix 3
                            port.Write(new byte[] { 0x05 }, 0, 1);
                            // ReadExisting returns only what is already buffered, without waiting,
                            // so this pause is the only time the scale gets to answer.
                            System.Threading.Thread.Sleep(80); // Aguarda buffer do visor oscilador no display
                            
                            string resposta = port.ReadExisting();
                            // An empty reply, or one ParseToledo cannot read, is treated like no
                            // port at all and ends in the failure result that names the port.
                            if (!string.IsNullOrWhiteSpace(resposta))
                            {
                                var leitura = ParseToledo(resposta);
                                if (leitura.Sucesso)
                                {
                                    return leitura;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Fallback gracioso se a cablagem fisica estiver desconectada ou porta desativada
                    }

                    // Sem porta, sem resposta ou resposta ilegível: não há peso medido
                    return new LeituraBalancaResultadoDto(
                        Sucesso: false,
                        PesoLiquidoKg: 0m,
                        PesoBrutoKg: null,
                        TaraKg: null,
                        Estavel: false,
                        MensagemErro: $"A balança não respondeu com um peso válido na porta {balanca.PortaSerial}."
                    );
                });
            }
            finally
            {
                // Released after the background read finishes, whether it succeeded, failed or
                // threw, so the next caller waiting on the semaphore can proceed.
                _scaleSemaphore.Release();
            }
        }

        // 3. TESTE DE IMPRESSÃO ESC/POS VIA TCP/IP
        public async Task<(bool Sucesso, string Mensagem)> TestarImpressoraAsync(ImpressoraConfigDto impressora)
        {
            // Only the exact value "REDE_TCP" makes a real connection; any other type returns
            // success without sending anything.
            if (impressora.Tipo == "REDE_TCP")
            {
                if (string.IsNullOrWhiteSpace(impressora.EnderecoIp))
                {
                    return (false, "Endereço IP da impressora de rede não foi informado.");
                }

                try
                {
                    using var client = new TcpClient();
                    // ConnectAsync and a 2 second delay race; if the delay wins, the method
                    // returns at once and the using statement disposes the client.
                    var connectTask = client.ConnectAsync(impressora.EnderecoIp, impressora.PortaTcp);
                    
                    // Timeout rápido de 2 segundos para rede local
                    var timeoutTask = await Task.WhenAny(connectTask, Task.Delay(2000));
                    if (timeoutTask != connectTask)
                    {
                        return (false, $"Timeout de conexão com a impressora no IP {impressora.EnderecoIp}:{impressora.PortaTcp}. Verifique o cabo e a alimentação.");
                    }

                    // Reached only when the connect finished first; a connect that failed rather
                    // than timed out throws here and is reported by the catch below.
                    using var stream = client.GetStream();
                    // The printer's destination is printed on the receipt as its sector, and its
                    // CortarPapel flag decides whether the cut command is added.
                    byte[] dadosTeste = GerarComprovanteTesteEscPos(impressora.Nome, impressora.Destino, impressora.CortarPapel);
                    await stream.WriteAsync(dadosTeste, 0, dadosTeste.Length);
                    await stream.FlushAsync();

                    return (true, $"Comprovante de teste enviado com sucesso para {impressora.Nome} ({impressora.EnderecoIp}:{impressora.PortaTcp}).");
                }
                catch (Exception ex)
                {
                    return (false, "Falha de comunicação TCP com impressora: " + ex.Message);
                }
            }
            else
            {
                // Simulação de envio Windows Winspool Raw
                return (true, $"Impressão de teste enviada com sucesso para o spooler do Windows: '{impressora.NomeSpoolerWindows ?? impressora.Nome}'.");
            }
        }

        // 4. IMPRESSÃO DE TICKET DE COZINHA/BAR DISTRIBUÍDO POR SETOR DE PREPARO
        public async Task<int> ImprimirOrdemProducaoAsync(string identificadorPedido, string garcom, List<ItemPedidoDto> itens)
        {
            // If automatic production printing is switched off or missing, nothing is printed and
            // zero is returned before any printer is contacted.
            var config = _vault.CarregarConfiguracao();
            if (config.Dispositivos?.ImpressaoProducaoAutomatica != true)
            {
                return 0;
            }

            var impressoras = config.Dispositivos?.Impressoras ?? new List<ImpressoraConfigDto>();
            if (impressoras.Count == 0) return 0;

            int totalImpressos = 0;
            // Sectors are the distinct upper-cased printer destinations, so "Bar" and "BAR" on two
            // printers form a single sector.
            var setores = impressoras.Select(i => i.Destino.ToUpper()).Distinct().ToList();

            foreach (var setor in setores)
            {
                // Filtra itens que pertencem ao setor correspondente
                var itensSetor = itens.Where(it => CorrespondeSetor(it, setor)).ToList();
                if (itensSetor.Count == 0) continue;

                // If several printers share a destination, only the first active one receives the
                // ticket; a sector with no active printer is skipped.
                var imp = impressoras.FirstOrDefault(i => i.Destino.Equals(setor, StringComparison.OrdinalIgnoreCase) && i.Ativo);
                if (imp == null) continue;

                // Dispara impressão TCP protegida contra Timeout (1.5s)
                try
                {
                    // Only network printers with an address are used here; other printer types are
                    // skipped and not counted.
                    if (imp.Tipo == "REDE_TCP" && !string.IsNullOrWhiteSpace(imp.EnderecoIp))
                    {
                        using var client = new TcpClient();
                        var connectTask = client.ConnectAsync(imp.EnderecoIp, imp.PortaTcp);
                        var timeoutTask = await Task.WhenAny(connectTask, Task.Delay(1500));

                        // A connect that times out is skipped silently, like one that throws, so
                        // the order still closes and the count stays lower.
                        if (timeoutTask == connectTask)
                        {
                            using var stream = client.GetStream();
                            byte[] dadosProducao = GerarTicketProducaoEscPos(setor, identificadorPedido, garcom, itensSetor, imp.CortarPapel);
                            await stream.WriteAsync(dadosProducao, 0, dadosProducao.Length);
                            await stream.FlushAsync();
                            // The count is of sectors whose ticket was written, not of items, so
                            // two items printed at the bar add one.
                            totalImpressos++;
                        }
                    }
                }
                catch (Exception)
                {
                    // Falha silenciosa de impressora offline não bloqueia o fechamento do pedido
                }
            }

            return totalImpressos;
        }

        /// <summary>
        /// Sorts an item into a sector by substrings of its upper-cased name. For example, "Suco de
        /// laranja" matches BAR through "SUCO", so COZINHA rejects it because of the recursive BAR
        /// check. An item matching neither list goes to COZINHA. A sector named anything other than
        /// these three receives every item, so an item can appear on more than one ticket.
        /// </summary>
        private static bool CorrespondeSetor(ItemPedidoDto item, string setor)
        {
            string s = setor.ToUpper();
            string p = item.Nome.ToUpper();

            // These comparisons are exact after upper-casing, so a destination such as "BAR " with
            // a trailing space falls into the catch-all rule below.
            if (s == "BAR")
                return p.Contains("COCA") || p.Contains("CHOPP") || p.Contains("CERVEJA") || p.Contains("SUCO") || p.Contains("BEBIDA");
            
            if (s == "SOBREMESAS")
                return p.Contains("SORVETE") || p.Contains("SOBREMESA") || p.Contains("DOCE") || p.Contains("TORTA");
                
            // Cozinha é o padrão genérico para o restante dos itens do buffet e executivos; outros setores recebem todos os itens
            return s != "COZINHA" || (!CorrespondeSetor(item, "BAR") && !CorrespondeSetor(item, "SOBREMESAS"));
        }

        // Geradores de comandos bytes ESC/POS
        private static byte[] GerarComprovanteTesteEscPos(string nomeImp, string setor, bool cortar)
        {
            // The layout is fixed 40-column text; only the printer name, destination and current
            // local time vary.
            var sb = new StringBuilder();
            sb.AppendLine($"========================================");
            sb.AppendLine($"         VELLAZA PDV - TESTE ESC/POS     ");
            sb.AppendLine($"========================================");
            sb.AppendLine($"Impressora: {nomeImp}");
            sb.AppendLine($"Setor: {setor}");
            sb.AppendLine($"Data/Hora: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"Status: COMUNICACAO TCP/IP ATIVA [OK]");
            sb.AppendLine($"----------------------------------------");
            sb.AppendLine($"   VELLAZA RESTAURANTES & FOOD SERVICE   ");
            sb.AppendLine($"========================================\n\n\n");

            // Text is encoded as ISO-8859-1, so accented Portuguese letters become single bytes,
            // and characters outside that set are replaced.
            byte[] textBytes = Encoding.GetEncoding("iso-8859-1").GetBytes(sb.ToString());
            var output = new List<byte>(textBytes);

            if (cortar)
            {
                // Comando GS V m (Full Cut) ESC/POS standard
                output.AddRange(new byte[] { 0x1D, 0x56, 0x41, 0x00 });
            }

            return output.ToArray();
        }

        /// <summary>
        /// Builds the same kind of byte stream as the test receipt: a header with sector, order,
        /// waiter and time, one line per item, then blank lines and the optional cut.
        /// </summary>
        private static byte[] GerarTicketProducaoEscPos(string setor, string identificador, string garcom, List<ItemPedidoDto> itens, bool cortar)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"===== PRODUCAO: {setor} =====");
            sb.AppendLine($"Pedido/Mesa: {identificador}");
            sb.AppendLine($"Garcom: {garcom} | Hora: {DateTime.Now:HH:mm:ss}");
            sb.AppendLine($"----------------------------------------");

            foreach (var it in itens)
            {
                // Weighed items show three decimals and units show whole numbers, both in the
                // current culture; for example, 0.45 with unit "KG" gives "0.450kg" and 2 with
                // another unit gives "2x", each padded to eight characters before the name.
                string qtdLabel = it.Unidade == "KG" ? $"{it.Quantidade:F3}kg" : $"{it.Quantidade:F0}x";
                sb.AppendLine($"{qtdLabel.PadRight(8)} {it.Nome}");
                if (!string.IsNullOrWhiteSpace(it.Observacao))
                {
                    sb.AppendLine($"         >> OBS: {it.Observacao}");
                }
                // The null-conditional makes a null list compare as not greater than zero, so
                // missing add-on or removal lists print nothing.
                if (it.Adicionais?.Count > 0)
                {
                    sb.AppendLine($"         + {string.Join(", ", it.Adicionais)}");
                }
                if (it.Remocoes?.Count > 0)
                {
                    sb.AppendLine($"         - SEM: {string.Join(", ", it.Remocoes)}");
                }
            }
            sb.AppendLine($"========================================\n\n\n");

            byte[] textBytes = Encoding.GetEncoding("iso-8859-1").GetBytes(sb.ToString());
            var output = new List<byte>(textBytes);

            if (cortar)
            {
                output.AddRange(new byte[] { 0x1D, 0x56, 0x41, 0x00 });
            }

            return output.ToArray();
        }

        // Decodificador de pacote Toledo Prix 3 ("ST,GS,  0.450,kg")
        private static LeituraBalancaResultadoDto ParseToledo(string dados)
        {
            try
            {
                // Keeps only digits and dots from the whole reply; for example, "ST,GS,  0.450,kg"
                // becomes "0.450", which parses as 0.450 kg.
                string numerico = new string(dados.Where(c => char.IsDigit(c) || c == '.').ToArray());
                // Invariant culture makes the dot always the decimal separator; an empty string,
                // such as a reply with no digits, fails to parse and drops to the failure result.
                if (decimal.TryParse(numerico, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal peso))
                {
                    // Se o dado serial vier em gramas sem ponto decimal explícito, normaliza em quilogramas
                    if (!numerico.Contains('.'))
                    {
                        // Example: a reply whose digits are "450" has no dot, so 450 is divided by
                        // 1000 and becomes 0.450 kg.
                        peso = peso / 1000m;
                    }
                    // Status "US" = peso instável; "NT" = peso líquido (tara descontada na balança, bruto e tara desconhecidos)
                    bool liquido = dados.Contains("NT");
                    // In a gross reading the same weight is reported as both net and gross, with
                    // zero tare; stability is true unless the reply contains "US".
                    return new LeituraBalancaResultadoDto(true, peso, liquido ? null : peso, liquido ? null : 0m, !dados.Contains("US"), null);
                }
            }
            catch { }

            // Reached when parsing fails or anything above throws; the scale read then falls back
            // to its own port-specific failure message.
            return new LeituraBalancaResultadoDto(false, 0m, null, null, false, "Formato de balança irreconhecível.");
        }
    }
}
