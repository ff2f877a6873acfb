/*
 * Records finished sales and refunds. A counter sale, or the closing of a comanda or table, is
 * turned into a VendaFinalizadaDto with totals, change and an optional PIX copy-and-paste code.
 * That sale goes through the fiscal service, then stock registration, and is then inserted at the
 * front of an in-memory history that is saved to JSON. Refunds find a sale, check the amount
 * against its remaining balance, require ADMIN or GERENTE authorization, then update the sale and
 * the audit list, save both files and notify the table service. One lock object guards both lists,
 * the set of comandas being closed and the sale counter. The constructor loads both files before
 * any other call.
 */
using Vellaza.PDVServer.Security;
using Vellaza.PDVServer.Models;
using System.Text.Json;

namespace Vellaza.PDVServer.Services;

/// <summary>
/// Newest entries sit at index 0 of both lists, because every insert here uses Insert(0, ...) and
/// the loaded files keep the order they were saved in. That is why Take(limite) in the listing
/// methods returns the most recent records.
/// </summary>
public class OrderSaleService
{
    private readonly List<VendaFinalizadaDto> _salesHistory = new();
    private readonly List<EstornoRegistroDto> _refundAuditHistory = new();
    private readonly object _lock = new();
    /// <summary>
    /// Holds the ids of comandas whose closing is in progress. An id is added under the lock before
    /// the fiscal await and removed in a finally block, so a second close of the same comanda fails
    /// while the first one is still pending.
    /// </summary>
    private readonly HashSet<string> _comandasEmFechamento = new();
    /// <summary>
    /// Starts at 0 and is not read from disk, so the first counter-sale number comes from the
    /// history size. With 37 loaded sales it is Max(0, 137) + 1 = 138, and the next is Max(138, 38
    /// + 100) + 1 = 139.
    /// </summary>
    private int _ultimoCodigoVenda;
    private readonly StoreConfigVault _vault;
    private readonly FiscalEmissionService _fiscalService;
    private readonly StockIntegrationService _stockService;
    private readonly TableComandaService _tableService;
    private readonly UserService _userService;
    private readonly string _salesFilePath;
    private readonly string _refundAuditFilePath;

    public OrderSaleService(StoreConfigVault vault, FiscalEmissionService fiscalService, StockIntegrationService stockService, TableComandaService tableService, UserService userService, string? dataDirectory = null)
    {
        _vault = vault;
        _fiscalService = fiscalService;
        _stockService = stockService;
        _tableService = tableService;
        _userService = userService;

        // With no directory given, the data folder beside the executable is used. It is created if
        // missing so that the first atomic write has a target.
        var dir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        _salesFilePath = Path.Combine(dir, "vellaza_sales.json");
        _refundAuditFilePath = Path.Combine(dir, "vellaza_refund_audit.json");

        // Both loaders rethrow their exceptions, so an unreadable or malformed file makes
        // construction fail rather than starting with an empty history.
        CarregarVendas();
        CarregarEstornos();
    }

    public async Task<VendaFinalizadaDto> CriarVendaBalcaoAsync(CriarVendaBalcaoRequest req)
    {
        var config = _vault.CarregarConfiguracao();
        var dataHora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Random.Shared.Next(100, 999) excludes its upper bound, so the suffix runs from 100 to
        // 998. Uniqueness rests on the second-resolution timestamp plus this suffix.
        var id = $"VND-{DateTime.Now:yyyyMMddHHmmss}-{Random.Shared.Next(100, 999)}";
        int numeroVenda;
        lock (_lock) numeroVenda = _ultimoCodigoVenda = Math.Max(_ultimoCodigoVenda, _salesHistory.Count + 100) + 1; // reservado: vendas simultâneas não repetem o código
        // The number is at least 101, so D3 never adds leading zeros here; 138 becomes "B138".
        var codigoVenda = $"B{numeroVenda:D3}";

        // A payments list overrides the request form. More than one entry gives "MÚLTIPLO", and
        // exactly one gives that entry's Forma. Otherwise the request's FormaPagamento is used, or
        // CORTESIA or DINHEIRO according to the courtesy flag.
        var forma = req.FormaPagamento ?? (req.Cortesia ? "CORTESIA" : "DINHEIRO");
        if (req.Pagamentos != null && req.Pagamentos.Count > 1) forma = "MÚLTIPLO";
        else if (req.Pagamentos != null && req.Pagamentos.Count == 1) forma = req.Pagamentos[0].Forma;

        // Each item contributes PrecoTotal when it is positive. Otherwise it contributes unit
        // price times quantity, with a non-positive quantity counted as 1; PrecoTotal 0, unit
        // 12.50 and quantity 0 gives 12.50.
        var totalBruto = req.Itens.Sum(x => x.PrecoTotal > 0 ? x.PrecoTotal : x.PrecoUnitario * (x.Quantidade > 0 ? x.Quantidade : 1));
        // Net is gross minus discount plus delivery fee, floored at zero. For example, 100 - 120 +
        // 5 gives 0, not -15.
        var totalLiquido = Math.Max(0, totalBruto - req.Desconto + req.TaxaEntrega);
        
        // A courtesy is detected either by the flag or by the payment form text, compared
        // case-insensitively. It zeroes the net total, while Subtotal still carries the gross
        // amount.
        bool ehCortesia = req.Cortesia || string.Equals(forma, "CORTESIA", StringComparison.OrdinalIgnoreCase);
        if (ehCortesia) totalLiquido = 0;

        // Explicit cash received wins. Otherwise each payment adds Recebido when it is positive,
        // or its Valor if not. With no payments the received amount equals the net total, which
        // yields zero change.
        var valorRecebido = req.ValorRecebidoDinheiro ?? (req.Pagamentos != null && req.Pagamentos.Count > 0 
            ? req.Pagamentos.Sum(p => p.Recebido.HasValue && p.Recebido.Value > 0 ? p.Recebido.Value : p.Valor) 
            : totalLiquido);
            
        // Change is the excess of received over net; net 47 and received 50 gives 3. When there is
        // no excess, the per-payment Troco values are summed instead, or 0 when there are no
        // payments.
        var troco = valorRecebido > totalLiquido ? (valorRecebido - totalLiquido) : (req.Pagamentos != null ? req.Pagamentos.Sum(p => p.Troco ?? 0) : 0);

        string? pixCopiaECola = null;
        string? txid = null;

        var temPix = string.Equals(forma, "PIX", StringComparison.OrdinalIgnoreCase) || (req.Pagamentos != null && req.Pagamentos.Any(p => string.Equals(p.Forma, "PIX", StringComparison.OrdinalIgnoreCase)));
        // Courtesy sales have a net of 0, so they never get a PIX code, even when PIX is named.
        if (temPix && totalLiquido > 0)
        {
            // If PIX is only the header form with no PIX entry in the payments, the whole net is
            // charged. Otherwise only the PIX entries' Valor is summed; PIX 30 plus DINHEIRO 20
            // gives 30.
            var valorPix = req.Pagamentos == null || !req.Pagamentos.Any(p => string.Equals(p.Forma, "PIX", StringComparison.OrdinalIgnoreCase)) ? totalLiquido : req.Pagamentos.Where(p => string.Equals(p.Forma, "PIX", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Valor);
            // The last six characters of id are the last two timestamp digits, the hyphen and the
            // random suffix. A second random number is appended after them.
            txid = $"PDV{id.Substring(id.Length - 6)}{Random.Shared.Next(100, 999)}";
            pixCopiaECola = PixService.GerarPixCopiaECola(config.ChavePixPadrao, config.NomeRecebedorPix, config.Cidade, valorPix, txid);
        }

        // On a courtesy, every item is copied with Cortesia = true. Otherwise the request items
        // are kept unchanged.
        var itensFiscais = req.Itens.Select(it => ehCortesia ? it with { Cortesia = true } : it).ToList();

        // The fiscal fields start in the not-requested state and are replaced only from the
        // emission result below.
        var venda = new VendaFinalizadaDto(
            Id: id,
            CodigoVenda: codigoVenda,
            DataHora: dataHora,
            Tipo: "balcao",
            Identificador: req.Identificador,
            ClienteNome: req.NomeCliente ?? "Cliente Balcão",
            ClienteDocumento: req.CpfCnpjCliente,
            Itens: itensFiscais,
            Subtotal: totalBruto,
            Desconto: req.Desconto,
            TaxaServico: 0m,
            TaxaEntrega: req.TaxaEntrega,
            TotalLiquido: totalLiquido,
            FormaPagamento: forma.ToUpper(),
            ValorRecebido: valorRecebido,
            Troco: troco,
            PixCopiaECola: pixCopiaECola,
            PixTxid: txid,
            Cortesia: ehCortesia,
            MotivoCortesia: req.MotivoCortesia,
            FiscalEmitido: false,
            FiscalChaveAcesso: null,
            FiscalProtocolo: null,
            FiscalStatus: "NAO_SOLICITADA",
            FiscalQrCode: null,
            EstoqueDeduzidoExterno: false, EstoqueDeduzidoEm: null,
            Estornos: null,
            ValorEstornadoTotal: 0.0m,
            StatusVenda: "CONCLUIDA",
            Pagamentos: req.Pagamentos,
            OperadorId: req.OperadorId,
            OperadorNome: req.OperadorNome,
            OperadorPerfil: req.OperadorPerfil
        );

        var emitirFiscal = req.EmitirNfce ?? false;
        // The fiscal service is called even when emission was not requested, with the flag passed
        // through. Its result, not the initial "NAO_SOLICITADA", sets FiscalStatus.
        var resultadoFiscal = await _fiscalService.EmitirNfceAsync(venda, emitirFiscal);

        // FiscalEmitido needs both success and a non-empty access key. An empty key is stored as
        // null.
        var vendaFinal = venda with
        {
            FiscalEmitido = resultadoFiscal.Sucesso && !string.IsNullOrEmpty(resultadoFiscal.ChaveAcesso),
            FiscalChaveAcesso = string.IsNullOrEmpty(resultadoFiscal.ChaveAcesso) ? null : resultadoFiscal.ChaveAcesso,
            FiscalProtocolo = resultadoFiscal.Protocolo,
            FiscalStatus = resultadoFiscal.Status,
            FiscalQrCode = resultadoFiscal.QrCodeUrl
        };

        // Stock is registered before the sale is stored here. If that call throws, the sale never
        // reaches the history or the file.
        _stockService.RegistrarVendaFinalizada(vendaFinal);

        // Inserting and saving under the same lock keeps concurrent writers from interleaving, and
        // the file always matches the list that was serialized.
        lock (_lock)
        {
            _salesHistory.Insert(0, vendaFinal);
            PersistirVendas();
        }

        return vendaFinal;
    }

    public async Task<(bool Sucesso, VendaFinalizadaDto? Venda, string? Erro)> FecharMesaAsync(string mesaId, FechamentoMesaRequest req)
    {
        // Resolves the table to its active comanda and delegates the whole closing to
        // FecharComandaAsync.
        var mesa = _tableService.ObterMesaPorId(mesaId);
        if (mesa == null) return (false, null, "Mesa não encontrada.");
        if (mesa.ComandaAtiva == null) return (false, null, "A mesa não possui comanda ativa.");

        return await FecharComandaAsync(mesa.ComandaAtiva.ComandaId, req);
    }

    public async Task<(bool Sucesso, VendaFinalizadaDto? Venda, string? Erro)> FecharComandaAsync(string comandaId, FechamentoMesaRequest req)
    {
        // This status check runs without the lock. It is repeated under the lock before any fiscal
        // or table work starts.
        var cmd = _tableService.ObterComandaPorId(comandaId);
        if (cmd == null) return (false, null, "Comanda não encontrada.");
        if (cmd.Status == "LIQUIDADA" || cmd.Status == "CANCELADA") return (false, null, $"A comanda #{comandaId} já possui status '{cmd.Status}'.");

        var config = _vault.CarregarConfiguracao();
        var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        
        // Takes the text after the last hyphen, or the whole id if there is none. "CMD-0042" gives
        // "0042", so the code is "C-0042" and the id is "VND-CMD-0042-" followed by the timestamp.
        var sufixoComanda = cmd.ComandaId.Split('-').Last();
        var id = $"VND-CMD-{sufixoComanda}-{DateTime.Now:yyyyMMddHHmmss}";
        var codigoVenda = "C-" + sufixoComanda;

        // Uses the same form precedence as the counter sale: the payments list first, then the
        // request form, then the courtesy default.
        var forma = req.FormaPagamento ?? (req.Cortesia ? "CORTESIA" : "DINHEIRO");
        if (req.Pagamentos != null && req.Pagamentos.Count > 1) forma = "MÚLTIPLO";
        else if (req.Pagamentos != null && req.Pagamentos.Count == 1) forma = req.Pagamentos[0].Forma;

        // Unlike the counter sale, the gross amount is only the sum of item PrecoTotal, with no
        // fallback to unit price times quantity.
        var totalBruto = cmd.Itens.Sum(it => it.PrecoTotal);
        // The comanda's optional service fee is dropped when the request exempts it or when the
        // closing is a courtesy.
        var taxaServicoEfetiva = req.IsentarTaxaServico || req.Cortesia || string.Equals(forma, "CORTESIA", StringComparison.OrdinalIgnoreCase)
            ? 0m
            : cmd.Valores.TaxaServicoOpcional;

        // Gross 100 plus fee 10 minus discount 5 gives 105. A discount larger than the sum floors
        // the total at 0.
        var totalLiquido = Math.Max(0, totalBruto + taxaServicoEfetiva - req.Desconto);

        bool ehCortesia = req.Cortesia || string.Equals(forma, "CORTESIA", StringComparison.OrdinalIgnoreCase);
        if (ehCortesia)
        {
            totalLiquido = 0;
            taxaServicoEfetiva = 0m;
        }

        // Received is req.Valor, otherwise the sum of the payment Valor amounts (Recebido is not
        // used here), otherwise the net total.
        var valorRecebido = req.Valor ?? (req.Pagamentos != null && req.Pagamentos.Count > 0 
            ? req.Pagamentos.Sum(p => p.Valor) 
            : totalLiquido);
            
        // Change only applies when the form is DINHEIRO and the customer overpaid; net 105 with
        // 120 in cash gives 15. MÚLTIPLO and other forms get 0.
        var troco = string.Equals(forma, "DINHEIRO", StringComparison.OrdinalIgnoreCase) && valorRecebido > totalLiquido 
            ? (valorRecebido - totalLiquido) 
            : 0m;

        string? pixCopiaECola = null;
        string? txid = null;

        var temPix = string.Equals(forma, "PIX", StringComparison.OrdinalIgnoreCase) || (req.Pagamentos != null && req.Pagamentos.Any(p => string.Equals(p.Forma, "PIX", StringComparison.OrdinalIgnoreCase)));
        if (temPix && totalLiquido > 0)
        {
            var valorPix = req.Pagamentos == null || !req.Pagamentos.Any(p => string.Equals(p.Forma, "PIX", StringComparison.OrdinalIgnoreCase)) ? totalLiquido : req.Pagamentos.Where(p => string.Equals(p.Forma, "PIX", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Valor);
            // For comandas the txid is "PDV", the comanda suffix and the current HHmmss time.
            txid = $"PDV{sufixoComanda}{DateTime.Now:HHmmss}";
            pixCopiaECola = PixService.GerarPixCopiaECola(config.ChavePixPadrao, config.NomeRecebedorPix, config.Cidade, valorPix, txid);
        }

        var itensFiscais = cmd.Itens.Select(it => ehCortesia ? it with { Cortesia = true } : it).ToList();

        // The display name falls back from MesaNome to "Mesa " plus MesaId, and then to "Área
        // Comum" for comandas with no table.
        var nomePainel = !string.IsNullOrWhiteSpace(cmd.MesaNome) ? cmd.MesaNome : (cmd.MesaId != null ? "Mesa " + cmd.MesaId : "Área Comum");

        // Tipo is "mesa" when the comanda has a MesaId and "comanda_avulsa" otherwise.
        // Identificador ends in "#" plus the comanda id, which the lookups below match with
        // EndsWith.
        var venda = new VendaFinalizadaDto(
            Id: id,
            CodigoVenda: codigoVenda,
            DataHora: agora,
            Tipo: cmd.MesaId != null ? "mesa" : "comanda_avulsa",
            Identificador: nomePainel + " - #" + cmd.ComandaId,
            ClienteNome: req.NomeCliente ?? cmd.ClienteNome,
            ClienteDocumento: req.CpfCnpjCliente,
            Itens: itensFiscais,
            Subtotal: totalBruto,
            Desconto: req.Desconto,
            TaxaServico: taxaServicoEfetiva,
            TaxaEntrega: 0m,
            TotalLiquido: totalLiquido,
            FormaPagamento: forma.ToUpper(),
            ValorRecebido: valorRecebido,
            Troco: troco,
            PixCopiaECola: pixCopiaECola,
            PixTxid: txid,
            Cortesia: ehCortesia,
            MotivoCortesia: req.MotivoCortesia,
            FiscalEmitido: false,
            FiscalChaveAcesso: null,
            FiscalProtocolo: null,
            FiscalStatus: "NAO_SOLICITADA",
            FiscalQrCode: null,
            EstoqueDeduzidoExterno: false, EstoqueDeduzidoEm: null,
            Estornos: null,
            ValorEstornadoTotal: 0.0m,
            StatusVenda: "CONCLUIDA",
            Pagamentos: req.Pagamentos,
            OperadorId: req.OperadorId,
            OperadorNome: req.OperadorNome ?? cmd.Garcom,
            OperadorPerfil: req.OperadorPerfil
        );

        // Um fechamento por comanda: um segundo pedido simultâneo para aqui (comanda em fechamento ou já fechada)
        lock (_lock)
        {
            if (_tableService.ObterComandaPorId(comandaId)?.Status is "LIQUIDADA" or "CANCELADA" || !_comandasEmFechamento.Add(cmd.ComandaId))
                return (false, null, $"A comanda #{comandaId} já está sendo fechada ou já foi fechada.");
        }

        // The finally block releases the claim on the comanda whatever happens, including
        // exceptions from the fiscal, table or stock calls, so a failed closing can be attempted
        // again.
        try
        {
            var emitirFiscal = req.EmitirNfce ?? false;
            var resultadoFiscal = await _fiscalService.EmitirNfceAsync(venda, emitirFiscal);

            var vendaFinal = venda with
            {
                FiscalEmitido = resultadoFiscal.Sucesso && !string.IsNullOrEmpty(resultadoFiscal.ChaveAcesso),
                FiscalChaveAcesso = string.IsNullOrEmpty(resultadoFiscal.ChaveAcesso) ? null : resultadoFiscal.ChaveAcesso,
                FiscalProtocolo = resultadoFiscal.Protocolo,
                FiscalStatus = resultadoFiscal.Status,
                FiscalQrCode = resultadoFiscal.QrCodeUrl
            };

            // The table service receives the request's payments when there are any. Otherwise it
            // receives one record built from the form, the received amount, the current time, the
            // payer (PagoPor or the client name) and the courtesy reason.
            var pagRegs = req.Pagamentos != null && req.Pagamentos.Count > 0 
                ? req.Pagamentos 
                : new List<PagamentoRegistroDto> 
                { 
                    new PagamentoRegistroDto(
                        forma.ToUpper(),
                        valorRecebido,
                        agora,
                        req.PagoPor ?? cmd.ClienteNome,
                        req.MotivoCortesia
                    ) 
                };

            // The table is finalized before stock registration and history insertion. The
            // contingency flag is true only when the fiscal status is exactly "CONTINGENCIA".
            _tableService.FinalizarComanda(cmd.ComandaId, pagRegs, vendaFinal.FiscalChaveAcesso, vendaFinal.FiscalProtocolo, resultadoFiscal.Status == "CONTINGENCIA", vendaFinal.Id);
            _stockService.RegistrarVendaFinalizada(vendaFinal);

            lock (_lock)
            {
                _salesHistory.Insert(0, vendaFinal);
                PersistirVendas();
            }

            return (true, vendaFinal, null);
        }
        finally
        {
            lock (_lock) _comandasEmFechamento.Remove(cmd.ComandaId);
        }
    }

    /// <summary>
    /// Returns at most limite of the newest sales as a new list; a limit of zero or below yields an
    /// empty list.
    /// </summary>
    public List<VendaFinalizadaDto> ListarVendas(int limite = 50)
    {
        lock (_lock)
        {
            return _salesHistory.Take(limite).ToList();
        }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it outside the lock while sales keep being added.
    /// </summary>
    public List<VendaFinalizadaDto> ObterTodasVendas()
    {
        lock (_lock)
        {
            return new List<VendaFinalizadaDto>(_salesHistory);
        }
    }

    /// <summary>
    /// Matches the sale Id or its code, case-insensitively. Because the list is newest-first, the
    /// most recent match wins.
    /// </summary>
    public VendaFinalizadaDto? ObterVendaPorId(string id)
    {
        lock (_lock)
        {
            return _salesHistory.FirstOrDefault(v => v.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || v.CodigoVenda.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Besides the Id and the code, this matches the sale whose Id equals the comanda's VendaId,
    /// and any sale whose Identificador ends with "#" plus the id. "Mesa 4 - #CMD-0042" matches
    /// "CMD-0042".
    /// </summary>
    public VendaFinalizadaDto? ObterVendaPorComandaOuId(string id)
    {
        lock (_lock)
        {
            var cmd = _tableService.ObterComandaPorId(id);
            return _salesHistory.FirstOrDefault(v => v.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || 
                                                      v.CodigoVenda.Equals(id, StringComparison.OrdinalIgnoreCase) || 
                                                      (cmd != null && !string.IsNullOrEmpty(cmd.VendaId) && v.Id.Equals(cmd.VendaId, StringComparison.OrdinalIgnoreCase)) ||
                                                      (!string.IsNullOrEmpty(v.Identificador) && v.Identificador.EndsWith("#" + id, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// If the comanda already has an access key, that key is returned with status "AUTORIZADA" and
    /// the fiscal service is not called.
    /// </summary>
    public async Task<(bool Sucesso, string? ChaveAcesso, string? Protocolo, string? Status, string? Erro)> EmitirNfceComandaAsync(string comandaId)
    {
        var cmd = _tableService.ObterComandaPorId(comandaId);
        if (cmd == null) return (false, null, null, null, "Comanda não encontrada.");

        if (!string.IsNullOrEmpty(cmd.FiscalChaveAcesso))
        {
            return (true, cmd.FiscalChaveAcesso, cmd.FiscalProtocolo, "AUTORIZADA", null);
        }

        // When no recorded sale matches, one is rebuilt from the comanda's stored values. It is
        // saved before emission so that the result can be written back to it.
        var venda = ObterVendaPorComandaOuId(comandaId);
        if (venda == null)
        {
            var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var sufixoComanda = cmd.ComandaId.Split('-').Last();
            var id = $"VND-CMD-{sufixoComanda}-{DateTime.Now:yyyyMMddHHmmss}";
            var codigoVenda = "C-" + sufixoComanda;

            var totalBruto = cmd.Itens.Sum(it => it.PrecoTotal);
            // Uses the comanda's TotalAPagar when it is positive; otherwise falls back to the item
            // gross.
            var totalLiquido = cmd.Valores.TotalAPagar > 0 ? cmd.Valores.TotalAPagar : totalBruto;
            // Takes the form of the first registered payment, DINHEIRO when there is none, and
            // CORTESIA whenever the comanda has a courtesy.
            var forma = cmd.PagamentosRegistrados.FirstOrDefault()?.Forma ?? "DINHEIRO";
            if (cmd.PossuiCortesia) forma = "CORTESIA";

            var nomePainel = !string.IsNullOrWhiteSpace(cmd.MesaNome) ? cmd.MesaNome : (cmd.MesaId != null ? "Mesa " + cmd.MesaId : "Comanda");

            venda = new VendaFinalizadaDto(
                Id: id,
                CodigoVenda: codigoVenda,
                DataHora: agora,
                Tipo: "comanda",
                Identificador: nomePainel + " - #" + cmd.ComandaId,
                ClienteNome: cmd.ClienteNome,
                ClienteDocumento: null,
                Itens: cmd.Itens,
                Subtotal: totalBruto,
                Desconto: cmd.Valores.Desconto,
                TaxaServico: cmd.Valores.TaxaServicoOpcional,
                TaxaEntrega: 0m,
                TotalLiquido: totalLiquido,
                FormaPagamento: forma,
                ValorRecebido: totalLiquido,
                Troco: 0m,
                PixCopiaECola: null,
                PixTxid: null,
                Cortesia: cmd.PossuiCortesia,
                MotivoCortesia: cmd.MotivoCortesia,
                FiscalEmitido: false,
                FiscalChaveAcesso: null,
                FiscalProtocolo: null,
                FiscalStatus: "NAO_SOLICITADA",
                FiscalQrCode: null,
                EstoqueDeduzidoExterno: false, EstoqueDeduzidoEm: null,
                Estornos: null,
                ValorEstornadoTotal: 0.0m,
                StatusVenda: "CONCLUIDA",
                Pagamentos: cmd.PagamentosRegistrados,
                OperadorId: null,
                OperadorNome: cmd.Garcom,
                OperadorPerfil: "OPERADOR"
            );

            lock (_lock)
            {
                _salesHistory.Insert(0, venda);
                PersistirVendas();
            }
        }

        // Emission is forced here, whether or not the sale was first created with emission turned
        // off.
        var resultado = await _fiscalService.EmitirNfceAsync(venda, true);
        if (resultado.Sucesso && !string.IsNullOrEmpty(resultado.ChaveAcesso))
        {
            lock (_lock)
            {
                // IndexOf relies on record value equality with the instance read earlier. If the
                // entry was replaced in the meantime, for example by a refund, the index is -1 and
                // the history is left as it was.
                var index = _salesHistory.IndexOf(venda);
                if (index >= 0)
                {
                    _salesHistory[index] = venda with
                    {
                        FiscalEmitido = true,
                        FiscalChaveAcesso = resultado.ChaveAcesso,
                        FiscalProtocolo = resultado.Protocolo,
                        FiscalStatus = resultado.Status
                    };
                    PersistirVendas();
                }
            }

            // The comanda's fiscal data is updated once authorization succeeds, whether or not the
            // history entry was found.
            _tableService.AtualizarFiscalComanda(cmd.ComandaId, resultado.ChaveAcesso, resultado.Protocolo, resultado.Status == "CONTINGENCIA", venda.Id);
            return (true, resultado.ChaveAcesso, resultado.Protocolo, resultado.Status, null);
        }

        // A failure returns the fiscal service's XMotivo when present, or a generic authorization
        // message.
        return (false, null, null, null, resultado.XMotivo ?? "Falha na autorização da NFC-e pela SEFAZ.");
    }

    /// <summary>
    /// A missing or blank file, or JSON that deserializes to null, leaves the history empty. Any
    /// exception goes up to the constructor.
    /// </summary>
    private void CarregarVendas()
    {
        try
        {
            var json = AtomicFileWriter.ReadAllTextSafe(_salesFilePath);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var list = JsonSerializer.Deserialize<List<VendaFinalizadaDto>>(json);
                if (list != null)
                {
                    lock (_lock)
                    {
                        _salesHistory.Clear();
                        _salesHistory.AddRange(list);
                    }
                }
            }
        }
        catch { throw; }
    }

    /// <summary>
    /// Every caller holds _lock, so the list cannot change while it is serialized. The whole
    /// history is rewritten on each save through the atomic writer.
    /// </summary>
    private void PersistirVendas()
    {
        try
        {
            var json = JsonSerializer.Serialize(_salesHistory, new JsonSerializerOptions { WriteIndented = true });
            AtomicFileWriter.WriteAllTextAtomic(_salesFilePath, json);
        }
        catch { throw; }
    }

    /// <summary>
    /// Mirrors CarregarVendas for the refund audit file, with the same empty-file behavior and the
    /// same rethrow.
    /// </summary>
    private void CarregarEstornos()
    {
        try
        {
            var json = AtomicFileWriter.ReadAllTextSafe(_refundAuditFilePath);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var list = JsonSerializer.Deserialize<List<EstornoRegistroDto>>(json);
                if (list != null)
                {
                    lock (_lock)
                    {
                        _refundAuditHistory.Clear();
                        _refundAuditHistory.AddRange(list);
                    }
                }
            }
        }
        catch { throw; }
    }

    /// <summary>
    /// Called only from RealizarEstornoAsync, which holds _lock, right after the sales file is
    /// saved.
    /// </summary>
    private void PersistirEstornos()
    {
        try
        {
            var json = JsonSerializer.Serialize(_refundAuditHistory, new JsonSerializerOptions { WriteIndented = true });
            AtomicFileWriter.WriteAllTextAtomic(_refundAuditFilePath, json);
        }
        catch { throw; }
    }

    /// <summary>
    /// Returns up to limite refunds, newest first, since each one is inserted at index 0.
    /// </summary>
    public List<EstornoRegistroDto> ListarEstornos(int limite = 100)
    {
        lock (_lock)
        {
            return _refundAuditHistory.Take(limite).ToList();
        }
    }

    public EstornoRegistroDto? ObterEstornoPorId(string id)
    {
        lock (_lock)
        {
            return _refundAuditHistory.FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The method has no await, so the whole refund runs synchronously inside the lock. Validation,
    /// the balance check and the updates cannot interleave with another refund, and the user and
    /// table service calls happen under the lock.
    /// </summary>
    public async Task<(bool Sucesso, EstornoRegistroDto? Estorno, VendaFinalizadaDto? VendaAtualizada, string? Erro)> RealizarEstornoAsync(string vendaId, RealizarEstornoRequest req, UsuarioDto? usuarioAutenticado)
    {
        lock (_lock)
        {
            var cmd = _tableService.ObterComandaPorId(vendaId);
            // Uses the same matching rules as ObterVendaPorComandaOuId, so a comanda id also finds
            // its sale.
            var venda = _salesHistory.FirstOrDefault(v => v.Id.Equals(vendaId, StringComparison.OrdinalIgnoreCase) || 
                                                          v.CodigoVenda.Equals(vendaId, StringComparison.OrdinalIgnoreCase) || 
                                                          (cmd != null && !string.IsNullOrEmpty(cmd.VendaId) && v.Id.Equals(cmd.VendaId, StringComparison.OrdinalIgnoreCase)) ||
                                                          (!string.IsNullOrEmpty(v.Identificador) && v.Identificador.EndsWith("#" + vendaId, StringComparison.OrdinalIgnoreCase)));
            if (venda == null)
                return (false, null, null, "Venda ou Comanda #" + vendaId + " não encontrada no histórico.");

            if (req.Valor <= 0m)
                return (false, null, null, "O valor do estorno deve ser maior que zero (R$ 0,00).");

            // Net 80 with 30 already refunded leaves 50. A request for 60 is rejected, while 50 is
            // accepted and sets the status to ESTORNADA_TOTAL.
            var saldoRemanescente = Math.Max(0m, venda.TotalLiquido - venda.ValorEstornadoTotal);
            if (req.Valor > saldoRemanescente)
                return (false, null, null, $"Valor do estorno (R$ {req.Valor:F2}) excede o saldo remanescente disponível da venda (R$ {saldoRemanescente:F2}).");

            // The reason must be at least four characters after trimming; "erro" passes and "err"
            // does not.
            if (string.IsNullOrWhiteSpace(req.Motivo) || req.Motivo.Trim().Length < 4)
                return (false, null, null, "É obrigatório informar o motivo detalhado do estorno/lançamento errado.");

            string sId, sNome, sPerfil;
            // A signed-in ADMIN or GERENTE authorizes directly. Anyone else must supply a
            // supervisor PIN, which is preferred, or a password, and it counts only if the
            // validated supervisor is ADMIN or GERENTE.
            if (usuarioAutenticado != null && (usuarioAutenticado.Perfil == "ADMIN" || usuarioAutenticado.Perfil == "GERENTE"))
            {
                sId = usuarioAutenticado.Id;
                sNome = usuarioAutenticado.Nome;
                sPerfil = usuarioAutenticado.Perfil;
            }
            else
            {
                var pinOuSenha = !string.IsNullOrWhiteSpace(req.SupervisorPin) ? req.SupervisorPin : req.SupervisorSenha;
                if (string.IsNullOrWhiteSpace(pinOuSenha))
                    return (false, null, null, "Operação restrita a Gerente ou Administrador. Informe o PIN ou senha de supervisor.");

                var validacao = _userService.ValidarSupervisor(pinOuSenha, null);
                if (!validacao.Autorizado || (validacao.SupervisorPerfil != "ADMIN" && validacao.SupervisorPerfil != "GERENTE"))
                    return (false, null, null, "Autorização recusada: PIN/Senha incorreto ou o usuário não possui perfil de Administrador ou Gerente.");

                // Null fields from the validation result are replaced with fixed defaults, so the
                // audit record always has an authorizer id, name and profile.
                sId = validacao.SupervisorId ?? "usr-sup";
                sNome = validacao.SupervisorNome ?? "Supervisor Autorizado";
                sPerfil = validacao.SupervisorPerfil ?? "GERENTE";
            }

            var dataHora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var estornoId = $"EST-{DateTime.Now:yyyyMMddHHmmss}-{Random.Shared.Next(100, 999)}";
            // The original form comes from the request, upper-cased, when it is given; otherwise
            // it is the sale's stored form.
            var formaOrig = !string.IsNullOrWhiteSpace(req.FormaOriginal) ? req.FormaOriginal.ToUpper() : venda.FormaPagamento;

            var formaEstornoFinal = req.FormaEstorno.ToUpper();
            var novoSaldo = Math.Max(0m, saldoRemanescente - req.Valor);
            var novoValorEstornadoAcumulado = venda.ValorEstornadoTotal + req.Valor;
            // A remaining balance of zero marks the sale ESTORNADA_TOTAL; any positive balance
            // marks it PARCIALMENTE_ESTORNADA.
            var novoStatusVenda = novoSaldo == 0m ? "ESTORNADA_TOTAL" : "PARCIALMENTE_ESTORNADA";

            var estorno = new EstornoRegistroDto(
                Id: estornoId,
                VendaId: venda.Id,
                CodigoVenda: venda.CodigoVenda,
                DataHora: dataHora,
                Tipo: req.Tipo.ToUpper(),
                ValorEstornado: req.Valor,
                FormaOriginal: formaOrig,
                FormaEstorno: formaEstornoFinal,
                ChavePixComprovante: req.ChavePixComprovante?.Trim(),
                Motivo: req.Motivo.Trim(),
                AutorizadoPorId: sId,
                AutorizadoPorNome: sNome,
                AutorizadoPorPerfil: sPerfil,
                OperadorCaixaId: req.OperadorId ?? venda.OperadorId,
                OperadorCaixaNome: req.OperadorNome ?? venda.OperadorNome,
                SaldoRemanescenteVenda: novoSaldo
            );

            // The existing refund list is copied, so the list held by the old record is not
            // mutated.
            var listaEstornosAtualizada = venda.Estornos != null ? new List<EstornoRegistroDto>(venda.Estornos) : new List<EstornoRegistroDto>();
            listaEstornosAtualizada.Add(estorno);

            var vendaAtualizada = venda with
            {
                Estornos = listaEstornosAtualizada,
                ValorEstornadoTotal = novoValorEstornadoAcumulado,
                StatusVenda = novoStatusVenda
            };

            // The updated record replaces the old one in place, which keeps the newest-first order
            // of the history.
            var index = _salesHistory.IndexOf(venda);
            if (index >= 0)
            {
                _salesHistory[index] = vendaAtualizada;
            }

            _refundAuditHistory.Insert(0, estorno);

            // Both files are written before the table service is notified. The comanda is located
            // through the sale's Identificador.
            PersistirVendas();
            PersistirEstornos();

            _tableService.RegistrarEstornoComanda(venda.Identificador, estorno);

            return (true, estorno, vendaAtualizada, null);
        }
    }
}
