/*
 * Reconciles a cash-register shift. It totals the sales and refunds recorded since the last saved
 * closing, splits them by payment form and compares them with the amounts the operator reports
 * from card machines, PIX and the cash drawer. It then builds a list of findings that try to
 * explain any gap. SalvarFechamentoCaixa runs that diagnosis, gives it an id and operator data,
 * puts it at the head of an in-memory list and writes the whole list to a JSON file. That list is
 * kept newest first and guarded by one lock, and its first entry sets where the next shift starts
 * by default. GerarReciboTermicoFechamentoHtml turns a saved closing into a narrow HTML receipt
 * for a thermal printer.
 */
using System.Net;
using System.Text.Json;
using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Services;

public class CashClosingService
{
    private readonly OrderSaleService _saleService;
    private readonly TableComandaService _tableService;
    private readonly StoreConfigVault _vault;
    private readonly string _closingsFilePath;
    /// <summary>
    /// Saved closings, newest at index 0. ObterDataInicioTurno reads index 0 as the last closing,
    /// so every new closing must be inserted at the front. The list is loaded from the JSON file at
    /// construction and rewritten in full on every save.
    /// </summary>
    private readonly List<FechamentoCaixaDto> _closings = new();
    /// <summary>
    /// Guards _closings. Monitor locks are reentrant, so SalvarFechamentoCaixa can hold this lock
    /// while ObterResumoTurnoAtual, reached through the diagnosis it runs, takes it again.
    /// </summary>
    private readonly object _lock = new();

    public CashClosingService(OrderSaleService saleService, TableComandaService tableService, StoreConfigVault vault, string? dataDirectory = null)
    {
        _saleService = saleService;
        _tableService = tableService;
        _vault = vault;

        // With no directory given, a "data" folder beside the application binaries is used, and it
        // is created if it does not exist.
        var dir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        
        _closingsFilePath = Path.Combine(dir, "vellaza_cash_closings.json");
        // Loading runs inside the constructor, so a read or JSON error rethrown there makes
        // construction fail.
        CarregarFechamentos();
    }

    // Consolida as vendas recebidas desde o último fechamento registrado
    public ResumoTurnoAtualDto ObterResumoTurnoAtual(DateTime? desde = null)
    {
        lock (_lock)
        {
            // An explicit start wins. Otherwise the shift starts at the last saved closing's time,
            // or at midnight today when there is none.
            var inicioTurno = desde ?? ObterDataInicioTurno();
            var inicioTurnoStr = inicioTurno.ToString("yyyy-MM-dd HH:mm:ss");

            // Only the sales this call returns with a limit of 1000 are considered.
            var todasAsVendas = _saleService.ListarVendas(1000);
            // Sales whose DataHora text does not parse are dropped. Ordering uses the raw string,
            // not the parsed time.
            var vendasDoTurno = todasAsVendas
                .Where(v => DateTime.TryParse(v.DataHora, out var dt) && dt >= inicioTurno)
                .OrderBy(v => v.DataHora)
                .ToList();

            // Refunds go through the same time filter, but only among the entries returned with a
            // limit of 500.
            var todosEstornos = _saleService.ListarEstornos(500);
            var estornosDoTurno = todosEstornos
                .Where(e => DateTime.TryParse(e.DataHora, out var dt) && dt >= inicioTurno)
                .OrderBy(e => e.DataHora)
                .ToList();

            // Running totals per payment bucket. They stay unrounded until the result is built.
            decimal sistemaCartoes = 0;
            decimal sistemaPix = 0;
            decimal sistemaDinheiro = 0;
            decimal sistemaOutros = 0;
            decimal totalLiquido = 0;

            var detalheVendas = new List<VendaResumoTurnoDto>();

            foreach (var v in vendasDoTurno)
            {
                // The gross total adds every sale's net value. Refunds are counted separately
                // below, not here.
                totalLiquido += v.TotalLiquido;

                // Processa composição por pagamentos múltiplos
                if (v.Pagamentos != null && v.Pagamentos.Count > 0)
                {
                    foreach (var p in v.Pagamentos)
                    {
                        ClassificarValor(p.Forma, p.Valor, ref sistemaCartoes, ref sistemaPix, ref sistemaDinheiro, ref sistemaOutros);
                    }
                }
                else
                {
                    ClassificarValor(v.FormaPagamento, v.TotalLiquido, ref sistemaCartoes, ref sistemaPix, ref sistemaDinheiro, ref sistemaOutros);
                }

                // The last flag is true only when some amount of this sale has been refunded.
                detalheVendas.Add(new VendaResumoTurnoDto(
                    v.Id,
                    v.CodigoVenda,
                    v.DataHora,
                    v.Tipo,
                    v.TotalLiquido,
                    v.FormaPagamento,
                    v.ValorEstornadoTotal,
                    v.ValorEstornadoTotal > 0
                ));
            }

            // Each refund is taken from the bucket of the form it was paid back in, tested in the
            // order PIX, cash, card, then other. A bucket is floored at zero, so a refund larger
            // than the bucket leaves 0 instead of a negative value. Example: a PIX bucket of 30.00
            // with a 50.00 PIX refund becomes 0.
            decimal totalEstornado = 0;
            foreach (var e in estornosDoTurno)
            {
                totalEstornado += e.ValorEstornado;
                var formaEstorno = e.FormaEstorno.ToUpper();

                // Subtrai o valor devolvido pela maquininha de cartão, pela chave PIX ou da gaveta de dinheiro
                if (formaEstorno.Contains("PIX")) sistemaPix = Math.Max(0, sistemaPix - e.ValorEstornado);
                else if (formaEstorno.Contains("DINHEIRO")) sistemaDinheiro = Math.Max(0, sistemaDinheiro - e.ValorEstornado);
                else if (formaEstorno.Contains("CREDITO") || formaEstorno.Contains("DEBITO") || formaEstorno.Contains("CARTAO")) sistemaCartoes = Math.Max(0, sistemaCartoes - e.ValorEstornado);
                else sistemaOutros = Math.Max(0, sistemaOutros - e.ValorEstornado);
            }

            // Net after refunds, floored at zero. Example: 1000.00 sold and 120.00 refunded gives
            // 880.00.
            var totalLiquidoCorrigido = Math.Max(0, totalLiquido - totalEstornado);

            // Money values are rounded to two decimals only here, after all sums are done.
            return new ResumoTurnoAtualDto(
                inicioTurnoStr,
                vendasDoTurno.Count,
                Math.Round(sistemaCartoes, 2),
                Math.Round(sistemaPix, 2),
                Math.Round(sistemaDinheiro, 2),
                Math.Round(sistemaOutros, 2),
                Math.Round(totalLiquido, 2),
                Math.Round(totalEstornado, 2),
                Math.Round(totalLiquidoCorrigido, 2),
                estornosDoTurno,
                detalheVendas
            );
        }
    }

    /// <summary>
    /// Maps a payment form label to a bucket by case-insensitive substring match. Card words are
    /// tested first, then PIX, then cash words; anything unmatched counts as other. A label that
    /// contains both a card word and PIX therefore counts as card.
    /// </summary>
    private static void ClassificarValor(string forma, decimal valor, ref decimal cartoes, ref decimal pix, ref decimal dinheiro, ref decimal outros)
    {
        var f = forma.ToUpper();
        if (f.Contains("CREDITO") || f.Contains("DEBITO") || f.Contains("CARTAO") || f.Contains("CARTÃO")) cartoes += valor;
        else if (f.Contains("PIX")) pix += valor;
        else if (f.Contains("DINHEIRO") || f.Contains("ESPECIE")) dinheiro += valor;
        else outros += valor;
    }

    // Motor de análise algorítmica para identificar e rastrear quebras de caixa
    public DiagnosticoCaixaResponseDto GerarDiagnosticoDivergencias(List<MaquinaCartaoFechamentoDto> maquinas, decimal pixManual, decimal dinheiroContado, decimal fundoTroco, decimal sangrias, DateTime? desde = null)
    {
        // The system side is recomputed from stored sales on every call, and nothing is cached
        // between calls.
        var resumo = ObterResumoTurnoAtual(desde);

        // Reported card totals and machine PIX come only from the machine list. Manual PIX is
        // added on top of the machine PIX.
        decimal informadoCartoes = maquinas.Sum(m => m.TotalCartoes);
        decimal pixMaquinasTotal = maquinas.Sum(m => m.TotalPixMaquininha);
        decimal informadoPix = Math.Round(pixManual + pixMaquinasTotal, 2);
        // Cash from sales is what was counted, minus the starting float, plus withdrawals already
        // taken out of the drawer. Example: counted 500, float 100 and withdrawals 200 give 600. A
        // negative result becomes zero.
        decimal informadoDinheiroLiq = Math.Round(Math.Max(0, dinheiroContado - fundoTroco + sangrias), 2);
        decimal informadoTotalGeral = Math.Round(informadoCartoes + informadoPix + informadoDinheiroLiq, 2);

        // A positive difference means more was reported than the system recorded; a negative one
        // means less.
        decimal diffCartoes = Math.Round(informadoCartoes - resumo.SistemaCartoesTotal, 2);
        decimal diffPix = Math.Round(informadoPix - resumo.SistemaPixTotal, 2);
        decimal diffDinheiro = Math.Round(informadoDinheiroLiq - resumo.SistemaDinheiroTotal, 2);
        decimal diffTotal = Math.Round(informadoTotalGeral - resumo.SistemaTotalLiquido, 2);

        // A total within 0.05 either way is BATEU; beyond that it is SOBRA for a surplus or QUEBRA
        // for a shortfall. Example: diffTotal of -12.40 gives QUEBRA, and +0.04 gives BATEU.
        string status = Math.Abs(diffTotal) <= 0.05m ? "BATEU" : (diffTotal > 0 ? "SOBRA" : "QUEBRA");

        var diagnosticos = new List<DiagnosticoDivergenciaDto>();

        // 1. Conciliação Perfeita
        if (status == "BATEU" && Math.Abs(diffCartoes) <= 0.05m && Math.Abs(diffPix) <= 0.05m && Math.Abs(diffDinheiro) <= 0.05m)
        {
            diagnosticos.Add(new DiagnosticoDivergenciaDto(
                "CONCILIADO",
                "GERAL",
                "Caixa 100% Equilibrado",
                "Todas as maquininhas de cartão, PIX e gaveta de dinheiro conferem exatamente com as comandas do sistema.",
                0,
                null,
                null
            ));
        }

        // 2. Detecta Troca de Forma Pagamento (Cartão vs PIX)
        if (Math.Abs(diffCartoes) > 0.10m && Math.Abs(diffPix) > 0.10m && Math.Sign(diffCartoes) != Math.Sign(diffPix))
        {
            decimal valorPossivelTroca = Math.Min(Math.Abs(diffCartoes), Math.Abs(diffPix));
            string direcao = diffCartoes > 0 ? "Cartão sobrou e PIX faltou" : "PIX sobrou e Cartão faltou";
            diagnosticos.Add(new DiagnosticoDivergenciaDto(
                "DIVERGENCIA",
                "CARTAO",
                $"Possível Troca de Meio de Pagamento ({direcao})",
                $"Divergência espelhada de aproximadamente R$ {valorPossivelTroca:F2}. Pode haver comanda registrada no sistema em uma forma que foi recebida na maquininha ou vice-versa.",
                valorPossivelTroca,
                null,
                null
            ));
        }

        // 3. Verifica Estornos Cruzados do dia (Ex: Cliente pagou Crédito, pediu Estorno em Pix/Dinheiro)
        foreach (var est in resumo.EstornosTurno)
        {
            if (est.FormaOriginal != est.FormaEstorno)
            {
                diagnosticos.Add(new DiagnosticoDivergenciaDto(
                    "SUGESTAO_ESTORNO",
                    est.FormaEstorno,
                    $"Estorno Cruzado Registrado na Venda {est.CodigoVenda}",
                    $"Recebido em {est.FormaOriginal} e devolvido via {est.FormaEstorno} (R$ {est.ValorEstornado:F2}). Autorizado por {est.AutorizadoPorNome}. Motivo: '{est.Motivo}'. O valor já foi abatido no saldo do sistema.",
                    est.ValorEstornado,
                    est.VendaId,
                    est.CodigoVenda
                ));
            }
        }

        // 4. Varredura de Transações Suspeitas de Lançamento Incorreto (Comandas comuns de mesma quantia da divergência)
        if (Math.Abs(diffCartoes) > 0.50m)
        {
            LocalizarVendasSuspeitas(resumo.VendasResumo, Math.Abs(diffCartoes), "CARTAO", diffCartoes, diagnosticos);
        }
        if (Math.Abs(diffPix) > 0.50m)
        {
            LocalizarVendasSuspeitas(resumo.VendasResumo, Math.Abs(diffPix), "PIX", diffPix, diagnosticos);
        }
        if (Math.Abs(diffDinheiro) > 0.50m)
        {
            LocalizarVendasSuspeitas(resumo.VendasResumo, Math.Abs(diffDinheiro), "DINHEIRO", diffDinheiro, diagnosticos);
        }

        return new DiagnosticoCaixaResponseDto(
            resumo,
            informadoCartoes,
            informadoPix,
            informadoDinheiroLiq,
            informadoTotalGeral,
            diffCartoes,
            diffPix,
            diffDinheiro,
            diffTotal,
            status,
            diagnosticos
        );
    }

    /// <summary>
    /// Takes at most the first three sales, in time order, whose net total is within 0.50 of the
    /// gap. The sale's own payment form is not considered. Example: a PIX gap of -35.20 matches a
    /// 35.00 sale and reports it as missing from the physical count.
    /// </summary>
    private static void LocalizarVendasSuspeitas(List<VendaResumoTurnoDto> vendas, decimal valorAlvo, string forma, decimal diff, List<DiagnosticoDivergenciaDto> diagList)
    {
        // Busca comandas cujo valor total é igual ao da divergência (tolerância R$ 0,50)
        var possiveis = vendas.Where(v => Math.Abs(v.TotalLiquido - valorAlvo) <= 0.50m).Take(3).ToList();
        foreach (var p in possiveis)
        {
            // The direction text depends only on the sign of the bucket's gap, so it is the same
            // for every match.
            string direcaoDif = diff > 0 ? "Sobrando no físico" : "Faltando no físico";
            diagList.Add(new DiagnosticoDivergenciaDto(
                "ALERTA",
                forma,
                $"Lançamento Suspeito Coincidente: Venda {p.Codigo}",
                $"A Venda #{p.Codigo} no valor de R$ {p.TotalLiquido:F2} ({p.FormaPagamento}) coincide com a diferença de R$ {valorAlvo:F2} ({direcaoDif}). Verifique se houve erro no registro do pagamento desta conta.",
                p.TotalLiquido,
                p.Id,
                p.Codigo
            ));
        }
    }

    public FechamentoCaixaDto SalvarFechamentoCaixa(SalvarFechamentoCaixaRequest req, UsuarioDto usuario)
    {
        // Holding the lock across the diagnosis and the insert keeps the shift window consistent
        // with the saved list.
        lock (_lock)
        {
            // An opening time that is missing or does not parse falls back to the default shift
            // start.
            var diag = GerarDiagnosticoDivergencias(req.Maquinas, req.PixManual, req.DinheiroContado, req.FundoTrocoInicial, req.Sangrias, 
                DateTime.TryParse(req.DataHoraAbertura, out var d) ? d : null);

            var dataFechamento = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The id is built from the current date and time to the second. If that id already
            // exists, -2, -3 and so on are appended until it is unique.
            var idBase = $"CX-{DateTime.Now:yyyyMMdd}-{DateTime.Now:HHmmss}";
            var idFechamento = idBase;
            for (var n = 2; _closings.Any(c => c.Id == idFechamento); n++) idFechamento = $"{idBase}-{n}";

            // Operator fields from the request win over the signed-in user. The stored opening
            // time is the request's text when given; otherwise it is the start the diagnosis used.
            var fechamento = new FechamentoCaixaDto(
                idFechamento,
                dataFechamento,
                req.DataHoraAbertura ?? diag.ResumoSistema.AbertoEm,
                req.OperadorId ?? usuario.Id,
                req.OperadorNome ?? usuario.Nome,
                req.OperadorPerfil ?? usuario.Perfil,
                req.SupervisorNome,
                
                req.Maquinas,
                req.FundoTrocoInicial,
                req.DinheiroContado,
                req.Sangrias,
                diag.InformadoDinheiroLiquido,
                req.PixManual,

                req.Maquinas.Sum(m => m.TotalPixMaquininha),
                diag.InformadoPixTotal,
                diag.InformadoCartoesTotal,
                diag.InformadoTotalGeral,

                diag.ResumoSistema.SistemaCartoesTotal,
                diag.ResumoSistema.SistemaPixTotal,
                diag.ResumoSistema.SistemaDinheiroTotal,
                diag.ResumoSistema.SistemaTotalLiquido,

                diag.DiferencaCartoes,
                diag.DiferencaPix,
                diag.DiferencaDinheiro,
                diag.DiferencaTotal,
                diag.Status,
                diag.Diagnosticos,
                diag.ResumoSistema.EstornosTurno,

                req.Observacoes
            );

            // The new closing goes to the front so that it becomes the start of the next shift.
            // Then the whole list is written; the insert happens before the write.
            _closings.Insert(0, fechamento);
            PersistirFechamentos();
            return fechamento;
        }
    }

    /// <summary>
    /// Returns a new list holding up to limite of the newest closings. A zero or negative limit
    /// gives an empty list.
    /// </summary>
    public List<FechamentoCaixaDto> ListarFechamentos(int limite = 50)
    {
        lock (_lock)
        {
            return _closings.Take(limite).ToList();
        }
    }

    public FechamentoCaixaDto? ObterFechamentoPorId(string id)
    {
        lock (_lock)
        {
            // The id match ignores case.
            return _closings.FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Reads _closings directly, and its only caller already holds _lock. The midnight fallback
    /// applies when the list is empty or when the newest closing's time does not parse.
    /// </summary>
    private DateTime ObterDataInicioTurno()
    {
        if (_closings.Count > 0 && DateTime.TryParse(_closings[0].DataHoraFechamento, out var ultimo))
        {
            return ultimo;
        }
        // Primeiro turno do computador: desde as zero horas da manhã de hoje
        return DateTime.Today;
    }

    private void CarregarFechamentos()
    {
        try
        {
            // Empty or whitespace content, or a null result from deserializing, leaves the list
            // unchanged. When data is found, it replaces the list.
            string json = AtomicFileWriter.ReadAllTextSafe(_closingsFilePath);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<List<FechamentoCaixaDto>>(json);
                if (loaded != null)
                {
                    lock (_lock)
                    {
                        _closings.Clear();
                        _closings.AddRange(loaded);
                    }
                }
            }
        }
        catch { throw; }
    }

    private void PersistirFechamentos()
    {
        try
        {
            // The full list is serialized with indentation and written through the atomic writer
            // on every save.
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(_closings, options);
            AtomicFileWriter.WriteAllTextAtomic(_closingsFilePath, json);
        }
        catch { throw; }
    }

    /// <summary>
    /// Null becomes an empty string before HTML encoding.
    /// </summary>
    private static string Html(string? texto) => WebUtility.HtmlEncode(texto ?? string.Empty);

    // Gera o laudo térmico 280px de fechamento de caixa
    public static string GerarReciboTermicoFechamentoHtml(FechamentoCaixaDto c, StoreConfigDto cfg)
    {
        // One block per machine. The PIX line appears only when that machine reported PIX above
        // zero.
        var maquinasHtml = string.Join("", c.Maquinas.Select(m => $@"
            <div style=""display: flex; justify-content: space-between; font-size: 11px; margin-bottom: 2px;"">
                <span>{Html(m.Nome)} (Cartões):</span>
                <span>R$ {m.TotalCartoes:F2}</span>
            </div>
            {(m.TotalPixMaquininha > 0 ? $@"
            <div style=""display: flex; justify-content: space-between; font-size: 11px; margin-bottom: 2px; color: #555;"">
                <span>↳ {Html(m.Nome)} (Pix):</span>
                <span>R$ {m.TotalPixMaquininha:F2}</span>
            </div>" : "")}
        "));

        // Green for BATEU, blue for SOBRA, and red for any other status.
        var statusColor = c.StatusFechamento == "BATEU" ? "#10b981" : (c.StatusFechamento == "SOBRA" ? "#3b82f6" : "#ef4444");

        // Operator names and free-text labels pass through Html. A non-negative difference gets an
        // explicit plus sign, while a negative one shows the minus that F2 formatting produces.
        // The refunds section is left out when there are none, and the supervisor signature falls
        // back to a generic manager label.
        return $@"
        <div style=""font-family: 'Courier New', Courier, monospace; width: 280px; margin: 0 auto; color: #000; font-size: 12px; line-height: 1.3;"">
            <div style=""text-align: center; border-bottom: 1px dashed #000; padding-bottom: 8px; margin-bottom: 8px;"">
                <div style=""font-size: 14px; font-weight: 900;"">{cfg.NomeFantasia}</div>
                <div style=""font-size: 10px;"">CNPJ: {cfg.Cnpj}</div>
                <div style=""font-size: 12px; font-weight: bold; margin-top: 4px;"">FECHAMENTO DE CAIXA / TURNO</div>
                <div style=""font-size: 11px;"">#{c.Id}</div>
            </div>

            <div style=""font-size: 11px; margin-bottom: 8px;"">
                <div><strong>Fechado em:</strong> {c.DataHoraFechamento}</div>
                <div><strong>Início Turno:</strong> {Html(c.DataHoraAbertura)}</div>
                <div><strong>Operador:</strong> {Html(c.OperadorNome)} ({Html(c.OperadorPerfil)})</div>
                {(c.SupervisorNome != null ? $"<div><strong>Supervisor:</strong> {Html(c.SupervisorNome)}</div>" : "")}
            </div>

            <div style=""border-top: 1px dashed #000; border-bottom: 1px dashed #000; padding: 6px 0; margin-bottom: 8px;"">
                <div style=""font-weight: bold; margin-bottom: 4px;"">1. MÁQUINAS DE CARTÃO:</div>
                {maquinasHtml}
                <div style=""display: flex; justify-content: space-between; font-weight: bold; margin-top: 4px;"">
                    <span>Subtotal Cartões:</span>
                    <span>R$ {c.CartoesTotalInformado:F2}</span>
                </div>
            </div>

            <div style=""border-bottom: 1px dashed #000; padding-bottom: 6px; margin-bottom: 8px;"">
                <div style=""font-weight: bold; margin-bottom: 4px;"">2. PIX CONCILIADO:</div>
                <div style=""display: flex; justify-content: space-between; font-size: 11px;"">
                    <span>PIX Maquininhas:</span>
                    <span>R$ {c.PixMaquininhasTotal:F2}</span>
                </div>
                <div style=""display: flex; justify-content: space-between; font-size: 11px;"">
                    <span>PIX Manual (Conta):</span>
                    <span>R$ {c.PixManual:F2}</span>
                </div>
                <div style=""display: flex; justify-content: space-between; font-weight: bold; margin-top: 4px;"">
                    <span>Subtotal PIX:</span>
                    <span>R$ {c.PixTotalInformado:F2}</span>
                </div>
            </div>

            <div style=""border-bottom: 1px dashed #000; padding-bottom: 6px; margin-bottom: 8px;"">
                <div style=""font-weight: bold; margin-bottom: 4px;"">3. GAVETA DE DINHEIRO:</div>
                <div style=""display: flex; justify-content: space-between; font-size: 11px;"">
                    <span>Contagem Física:</span>
                    <span>R$ {c.DinheiroContado:F2}</span>
                </div>
                <div style=""display: flex; justify-content: space-between; font-size: 11px;"">
                    <span>(-) Fundo Troco:</span>
                    <span>-R$ {c.FundoTrocoInicial:F2}</span>
                </div>
                <div style=""display: flex; justify-content: space-between; font-size: 11px;"">
                    <span>(+) Sangrias:</span>
                    <span>+R$ {c.Sangrias:F2}</span>
                </div>
                <div style=""display: flex; justify-content: space-between; font-weight: bold; margin-top: 4px;"">
                    <span>Subtotal Dinheiro Líq.:</span>
                    <span>R$ {c.DinheiroLiquido:F2}</span>
                </div>
            </div>

            <div style=""border-bottom: 1px dashed #000; padding-bottom: 6px; margin-bottom: 8px;"">
                <div style=""font-weight: bold; margin-bottom: 4px;"">4. COMPARATIVO COM O SISTEMA:</div>
                <div style=""display: flex; justify-content: space-between; font-size: 11px;"">
                    <span>Total Informado:</span>
                    <strong>R$ {c.TotalGeralInformado:F2}</strong>
                </div>
                <div style=""display: flex; justify-content: space-between; font-size: 11px;"">
                    <span>Total no Sistema:</span>
                    <strong>R$ {c.SistemaTotalLiquido:F2}</strong>
                </div>
                <div style=""display: flex; justify-content: space-between; font-size: 13px; font-weight: 900; margin-top: 4px; color: {statusColor};"">
                    <span>DIFERENÇA:</span>
                    <span>{(c.DiferencaTotal >= 0 ? "+" : "")}R$ {c.DiferencaTotal:F2} ({c.StatusFechamento})</span>
                </div>
            </div>

            {(c.EstornosIncluidos != null && c.EstornosIncluidos.Count > 0 ? $@"
            <div style=""border-bottom: 1px dashed #000; padding-bottom: 6px; margin-bottom: 8px; font-size: 10px;"">
                <div style=""font-weight: bold; margin-bottom: 2px;"">ESTORNOS DO TURNO ({c.EstornosIncluidos.Count}):</div>
                {string.Join("", c.EstornosIncluidos.Select(e => $"<div>• Venda {e.CodigoVenda}: -R$ {e.ValorEstornado:F2} ({Html(e.FormaOriginal)}➔{Html(e.FormaEstorno)})</div>"))}
            </div>" : "")}

            <div style=""margin-top: 25px; text-align: center;"">
                <div style=""border-top: 1px solid #000; width: 85%; margin: 0 auto; padding-top: 4px; font-size: 10px;"">
                    {Html(c.OperadorNome)}<br />Assinatura do Operador de Caixa
                </div>
            </div>

            <div style=""margin-top: 20px; text-align: center; margin-bottom: 15px;"">
                <div style=""border-top: 1px solid #000; width: 85%; margin: 0 auto; padding-top: 4px; font-size: 10px;"">
                    {Html(c.SupervisorNome ?? "Gerente / Administrador")}<br />Visto da Gerência
                </div>
            </div>

            <div style=""text-align: center; font-size: 9px; color: #666;"">
                Vellaza PDV &bull; Auditoria de Caixa
            </div>
        </div>";
    }
}
