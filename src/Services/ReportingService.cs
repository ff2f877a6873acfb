/*
 * Builds four period reports, covering sales and revenue, courier payouts, service tax, and
 * product ranking, from data read through the injected sale, delivery and catalog services. Each
 * public report first turns its two date strings into a concrete time window with
 * ProcessarIntervalo, either fiscal (midnight to midnight) or operational (06:00 to 05:59:59 the
 * next day). It then filters records whose timestamp string falls in that window with
 * PertenceAoPeriodo. The records are folded into dictionaries keyed by normalized names and
 * projected into DTOs with values rounded to two decimals and percentages to one. No state is kept
 * between calls, so each report re-reads the full data set from the services.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellaza.PDVServer.Models;

namespace Vellaza.PDVServer.Services
{
    public class ReportingService
    {
        private readonly OrderSaleService _saleService;
        private readonly DeliveryService _deliveryService;
        private readonly CatalogService _catalogService;
        private readonly TableComandaService _tableService;
        private readonly Security.StoreConfigVault _vault;

        /// <summary>
        /// Keeps the given service instances for later report calls.
        /// </summary>
        public ReportingService(OrderSaleService saleService, DeliveryService deliveryService, CatalogService catalogService, TableComandaService tableService, Security.StoreConfigVault vault)
        {
            _saleService = saleService;
            _deliveryService = deliveryService;
            _catalogService = catalogService;
            _tableService = tableService;
            _vault = vault;
        }

        /// <summary>
        /// Returns the window as DateTimes plus display strings. Each bound is parsed first as
        /// exact "yyyy-MM-dd", then with the current culture's general parser, and falls back to
        /// today's date if both fail, so null or garbage input silently means today. Any value
        /// other than "fiscal", compared case-insensitively and including null, selects operational
        /// mode.
        /// </summary>
        public (DateTime inicio, DateTime fim, string inicioStr, string fimStr) ProcessarIntervalo(string inicioStr, string fimStr, string modo = "operacional")
        {
            var agora = DateTime.Now;
            if (!DateTime.TryParseExact(inicioStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var inicioDate))
            {
                if (!DateTime.TryParse(inicioStr, out inicioDate)) inicioDate = agora.Date;
            }
            if (!DateTime.TryParseExact(fimStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fimDate))
            {
                if (!DateTime.TryParse(fimStr, out fimDate)) fimDate = agora.Date;
            }
            // A reversed range is collapsed to a single day at the start date rather than swapped.
            if (fimDate < inicioDate) fimDate = inicioDate;

            DateTime inicio, fim;
            if (string.Equals(modo, "fiscal", StringComparison.OrdinalIgnoreCase))
            {
                // Modo fiscal: 00:00:00 do primeiro dia até 23:59:59.9999999 do último dia
                inicio = inicioDate.Date;
                // For an end day D, the bound is D+1 at midnight minus one tick, so every instant
                // of day D is included by the inclusive comparison in PertenceAoPeriodo.
                var diaSeguinte = fimDate.Date.AddDays(1);
                fim = diaSeguinte.AddTicks(-1);
                // The time parts of these strings are literal text in the format, so they always
                // read 00:00:00 and 23:59:59 regardless of the DateTime values.
                return (inicio, fim, inicio.ToString("yyyy-MM-dd 00:00:00"), fim.ToString("yyyy-MM-dd 23:59:59"));
            }
            else
            {
                // Modo operacional: corte de virada de turno dinâmico às 06:00 da manhã
                inicio = inicioDate.Date.AddHours(6);
                // For start day S and end day D, the window runs from S 06:00:00 to D+1 05:59:59,
                // so a sale at 02:00 after day D's shift counts toward day D. The end has
                // whole-second precision, so a timestamp at 05:59:59.5 falls outside.
                DateTime diaSeguinteFim = fimDate.Date.AddDays(1);
                DateTime corteFim = diaSeguinteFim.AddHours(5).AddMinutes(59).AddSeconds(59);
                return (inicio, corteFim, inicio.ToString("yyyy-MM-dd HH:mm:ss"), corteFim.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }

        /// <summary>
        /// Both ends are inclusive. Blank or unparseable timestamps are excluded from every report
        /// instead of raising an error. Parsing uses the current culture.
        /// </summary>
        private bool PertenceAoPeriodo(string dataHoraStr, DateTime inicio, DateTime fim)
        {
            if (string.IsNullOrWhiteSpace(dataHoraStr)) return false;
            if (DateTime.TryParse(dataHoraStr, out var dt))
            {
                return dt >= inicio && dt <= fim;
            }
            return false;
        }

        // 📊 1. RELATÓRIO GERENCIAL DE VENDAS & FATURAMENTO
        public ReportSummaryDto GerarResumoVendas(string inicioStr, string fimStr, string modo = "operacional")
        {
            // Only the DateTime bounds are used. The echoed strings in the DTO are reformatted
            // from them below.
            var (inicio, fim, _, _) = ProcessarIntervalo(inicioStr, fimStr, modo);
            var todasVendas = _saleService.ObterTodasVendas();
            var vendas = todasVendas.Where(v => PertenceAoPeriodo(v.DataHora, inicio, fim)).ToList();

            decimal faturamentoBruto = 0;
            decimal faturamentoLiquido = 0;
            decimal descontosDados = 0;
            decimal taxasServicoTotal = 0;
            decimal taxasEntregaTotal = 0;
            decimal estornosTotal = 0;
            decimal faturamentoCortesia = 0;

            var pgtos = new Dictionary<string, (int qtd, decimal total)>(StringComparer.OrdinalIgnoreCase);
            var canais = new Dictionary<string, (int pedidos, decimal total)>(StringComparer.OrdinalIgnoreCase);
            // A sorted dictionary with "yyyy-MM-dd" keys, so the daily series comes out in
            // chronological order without an explicit sort.
            var vendasPorDia = new SortedDictionary<string, (int qtd, decimal valor)>();

            foreach (var v in vendas)
            {
                // Net value is reduced by refunds and floored at zero. For example, TotalLiquido
                // 50 with 60 refunded gives 0, not -10.
                var valorEstornado = v.ValorEstornadoTotal;
                var liquidaEfetivo = Math.Max(0m, v.TotalLiquido - valorEstornado);

                faturamentoBruto += v.Subtotal;
                descontosDados += v.Desconto;
                taxasServicoTotal += v.TaxaServico;
                taxasEntregaTotal += v.TaxaEntrega;
                estornosTotal += valorEstornado;

                // Cortesia vs Faturamento Líquido real
                if (v.Cortesia || string.Equals(v.FormaPagamento, "CORTESIA", StringComparison.OrdinalIgnoreCase))
                {
                    // Courtesy sales add their gross subtotal here and contribute nothing to net
                    // revenue. They are still counted in totalVenda and in the payment, channel
                    // and daily groupings below.
                    faturamentoCortesia += v.Subtotal;
                }
                else
                {
                    faturamentoLiquido += liquidaEfetivo;
                }

                // Agrupar pagamentos
                if (v.Pagamentos != null && v.Pagamentos.Count > 0)
                {
                    foreach (var pag in v.Pagamentos)
                    {
                        // A sale with a payment list adds one count per payment entry, so a split
                        // bill counts once per method. Totals use each payment's own Valor, not
                        // the refund-adjusted net. Blank forms are grouped as "OUTROS".
                        var key = string.IsNullOrWhiteSpace(pag.Forma) ? "OUTROS" : pag.Forma.Trim().ToUpperInvariant();
                        if (!pgtos.ContainsKey(key)) pgtos[key] = (0, 0m);
                        pgtos[key] = (pgtos[key].qtd + 1, pgtos[key].total + pag.Valor);
                    }
                }
                else
                {
                    // A sale without a payment list falls back to its single FormaPagamento and
                    // adds its refund-adjusted net value.
                    var fKey = string.IsNullOrWhiteSpace(v.FormaPagamento) ? "OUTROS" : v.FormaPagamento.Trim().ToUpperInvariant();
                    if (!pgtos.ContainsKey(fKey)) pgtos[fKey] = (0, 0m);
                    pgtos[fKey] = (pgtos[fKey].qtd + 1, pgtos[fKey].total + liquidaEfetivo);
                }

                // Agrupar canais
                string canalKey = (v.Tipo?.ToLowerInvariant()) switch
                {
                    "balcao" => "balcao",
                    "mesa" => "mesa",
                    "comanda" or "comanda_avulsa" => "comanda",
                    "delivery" => "delivery",
                    _ => "balcao"
                };
                // The switch above maps a null or unrecognized Tipo to "balcao", and both
                // "comanda" and "comanda_avulsa" to "comanda". Every sale in the period therefore
                // lands in exactly one channel.
                if (!canais.ContainsKey(canalKey)) canais[canalKey] = (0, 0m);
                canais[canalKey] = (canais[canalKey].pedidos + 1, canais[canalKey].total + liquidaEfetivo);

                // Vendas por dia
                if (DateTime.TryParse(v.DataHora, out var dt))
                {
                    // The day key uses the parsed calendar date, so in operational mode a sale at
                    // 02:00 is listed under the next calendar day even though it belongs to the
                    // previous shift.
                    var diaStr = dt.ToString("yyyy-MM-dd");
                    if (!vendasPorDia.ContainsKey(diaStr)) vendasPorDia[diaStr] = (0, 0m);
                    vendasPorDia[diaStr] = (vendasPorDia[diaStr].qtd + 1, vendasPorDia[diaStr].valor + liquidaEfetivo);
                }
            }

            int totalVenda = vendas.Count;
            // The divisor is every sale in the period, courtesy sales included. For example, 600
            // net over 8 sales gives 75.00.
            decimal ticketMedio = totalVenda > 0 ? Math.Round(faturamentoLiquido / totalVenda, 2) : 0m;

            // Each method's share is its total over net revenue. For example, 150 of 600 gives
            // 25.0. When net revenue is zero, all shares are 0. Rows are sorted by total, largest
            // first.
            var listaPgtos = pgtos.Select(kv => new PaymentMethodSummaryDto(
                kv.Key, kv.Value.qtd, Math.Round(kv.Value.total, 2),
                faturamentoLiquido > 0 ? Math.Round((kv.Value.total / faturamentoLiquido) * 100m, 1) : 0m
            )).OrderByDescending(p => p.Total).ToList();

            // Display names for the four channel keys. A key missing here would be shown as the
            // raw key.
            var nomesCanais = new Dictionary<string, string>
            {
                { "balcao", "Balcão / Venda Rápida" },
                { "mesa", "Mesas & Salão" },
                { "comanda", "Comandas Avulsas" },
                { "delivery", "Delivery & Tele-Entrega" }
            };

            var listaCanais = canais.Select(kv => new SaleChannelSummaryDto(
                kv.Key,
                nomesCanais.TryGetValue(kv.Key, out var nomeAmigavel) ? nomeAmigavel : kv.Key,
                kv.Value.pedidos, Math.Round(kv.Value.total, 2),
                faturamentoLiquido > 0 ? Math.Round((kv.Value.total / faturamentoLiquido) * 100m, 1) : 0m
            )).OrderByDescending(c => c.Total).ToList();

            // The key is reparsed only to produce the short "dd/MM" label for charts.
            var listaVendasDia = vendasPorDia.Select(kv =>
            {
                DateTime.TryParse(kv.Key, out var dt);
                return new DailySalesPointDto(kv.Key, dt.ToString("dd/MM"), kv.Value.qtd, Math.Round(kv.Value.valor, 2));
            }).ToList();

            return new ReportSummaryDto(
                inicio.ToString("yyyy-MM-dd HH:mm:ss"),
                fim.ToString("yyyy-MM-dd HH:mm:ss"),
                modo,
                Math.Round(faturamentoBruto, 2),
                Math.Round(faturamentoLiquido, 2),
                Math.Round(descontosDados, 2),
                Math.Round(taxasServicoTotal, 2),
                Math.Round(taxasEntregaTotal, 2),
                Math.Round(estornosTotal, 2),
                Math.Round(faturamentoCortesia, 2),
                totalVenda,
                ticketMedio,
                listaPgtos,
                listaCanais,
                listaVendasDia
            );
        }

        // 🛵 2. RELATÓRIO DE MOTOBOYS & ENTREGADORES (REGRA DE NEGÓCIO: Diária + Gorjeta)
        public CourierReportSummaryDto GerarRelatorioMotoboys(string inicioStr, string fimStr, string modo = "operacional")
        {
            // Couriers and orders come from the delivery service. Passing null to ListarPedidos is
            // the same call used here to obtain the full order list.
            var (inicio, fim, _, _) = ProcessarIntervalo(inicioStr, fimStr, modo);
            var entregadores = _deliveryService.ListarEntregadores();
            var todosPedidos = _deliveryService.ListarPedidos(null);

            // An order counts when its delivered time, or its creation time if it has no delivered
            // time, falls in the window and its status is "ENTREGUE" or "ENTREGA", compared
            // case-insensitively.
            var pedidosConcluidos = todosPedidos.Where(p =>
                PertenceAoPeriodo(p.EntregueEm ?? p.CriadoEm, inicio, fim) &&
                (string.Equals(p.Status, "ENTREGUE", StringComparison.OrdinalIgnoreCase) || 
                 string.Equals(p.Status, "ENTREGA", StringComparison.OrdinalIgnoreCase))
            ).ToList();

            var listaPerformanceEntregadores = new List<CourierPerformanceDto>();
            int totalEntregasGlobais = 0;
            decimal totalDiariasGlobais = 0;
            decimal totalRepasseGlobais = 0;

            foreach (var ent in entregadores)
            {
                // An order is credited to a courier by matching either the id or the name, each
                // case-insensitively.
                var entregasFeitas = pedidosConcluidos.Where(p =>
                    (p.EntregadorId != null && p.EntregadorId.Equals(ent.Id, StringComparison.OrdinalIgnoreCase)) ||
                    (p.EntregadorNome != null && p.EntregadorNome.Equals(ent.Nome, StringComparison.OrdinalIgnoreCase))
                ).ToList();

                int qtdEntregas = entregasFeitas.Count;
                decimal totalTaxasEntrega = entregasFeitas.Sum(p => p.TaxaEntrega);
                
                // Regra de negócio: Se ele fez 1 ou mais entregas no intervalo, recebe a diária fixa. Caso contrário (sem entregas), recebe zero total de repasse e diária neste período.
                decimal diariaCalculada = qtdEntregas > 0 ? ent.ValorDiaria : 0m;
                // The payout is the daily rate, paid only if the courier made at least one
                // delivery, plus either a fixed amount per delivery or the sum of the orders'
                // delivery fees. For example, a daily rate of 40 with three orders charging fees
                // of 5, 6 and 7 gives 40 + 18 = 58. With RecebePorEntrega true and TaxaPorEntrega
                // set to 4, it gives 40 + 12 = 52.
                decimal repasseGorjeta = ent.RecebePorEntrega ? (qtdEntregas * ent.TaxaPorEntrega) : totalTaxasEntrega;

                decimal totalFinalRepassar = diariaCalculada + repasseGorjeta;

                // The per-order breakdown shows "Centro" when an order has no address or
                // neighborhood. It is sorted newest first by comparing the timestamp strings.
                var detalhamento = entregasFeitas.Select(p => new CourierDeliveryItemDto(
                    p.Id, p.Codigo, p.ClienteNome, p.Endereco?.Bairro ?? "Centro", p.EntregueEm ?? p.CriadoEm, p.TaxaEntrega, p.Status
                )).OrderByDescending(x => x.DataHora).ToList();

                listaPerformanceEntregadores.Add(new CourierPerformanceDto(
                    ent.Id, ent.Nome, ent.Telefone, ent.Veiculo, ent.Placa, ent.ChavePix,
                    qtdEntregas, Math.Round(totalTaxasEntrega, 2), Math.Round(diariaCalculada, 2), Math.Round(totalFinalRepassar, 2),
                    detalhamento
                ));

                totalEntregasGlobais += qtdEntregas;
                totalDiariasGlobais += diariaCalculada;
                totalRepasseGlobais += totalFinalRepassar;
            }

            // Couriers with no deliveries stay in the list with zero values. Couriers are sorted
            // by delivery count, highest first.
            return new CourierReportSummaryDto(
                inicio.ToString("yyyy-MM-dd HH:mm:ss"),
                fim.ToString("yyyy-MM-dd HH:mm:ss"),
                totalEntregasGlobais,
                Math.Round(totalDiariasGlobais, 2),
                Math.Round(totalRepasseGlobais, 2),
                listaPerformanceEntregadores.OrderByDescending(e => e.TotalEntregas).ToList()
            );
        }

        // 💯 3. RELATÓRIO DE TAXA DE SERVIÇO COBRADA
        public ServiceTaxReportSummaryDto GerarRelatorioTaxaServico(string inicioStr, string fimStr, string modo = "operacional")
        {
            var (inicio, fim, _, _) = ProcessarIntervalo(inicioStr, fimStr, modo);
            var todasVendas = _saleService.ObterTodasVendas();
            // Only dine-in and tab sales are eligible. The Tipo comparison here is exact and
            // case-sensitive, unlike the channel mapping in GerarResumoVendas.
            var vendasSalaoComanda = todasVendas.Where(v =>
                PertenceAoPeriodo(v.DataHora, inicio, fim) &&
                (v.Tipo == "mesa" || v.Tipo == "comanda" || v.Tipo == "comanda_avulsa")
            ).ToList();

            decimal totalArrecadado = 0;
            int pedidosCobraram = 0;
            int pedidosIsentaram = 0;
            var garcons = new Dictionary<string, (int qtd, decimal tot)>(StringComparer.OrdinalIgnoreCase);
            var detalhes = new List<ServiceTaxOrderItemDto>();

            foreach (var v in vendasSalaoComanda)
            {
                // Any service fee below one cent is treated as waived.
                bool isenta = v.TaxaServico <= 0.009m;
                if (isenta) pedidosIsentaram++;
                else
                {
                    pedidosCobraram++;
                    totalArrecadado += v.TaxaServico;
                }

                // Sales without an operator name are grouped under "Atendente Geral". Waived
                // orders still raise the attendant's order count while adding zero value.
                string atendente = string.IsNullOrWhiteSpace(v.OperadorNome) ? "Atendente Geral" : v.OperadorNome.Trim();
                if (!garcons.ContainsKey(atendente)) garcons[atendente] = (0, 0m);
                garcons[atendente] = (garcons[atendente].qtd + 1, garcons[atendente].tot + v.TaxaServico);

                detalhes.Add(new ServiceTaxOrderItemDto(
                    v.Identificador ?? v.CodigoVenda, v.ClienteNome, atendente, v.DataHora, v.Subtotal, v.TaxaServico, isenta, v.TotalLiquido
                ));
            }

            int totalElegivel = pedidosCobraram + pedidosIsentaram;
            // Adoption is the percentage of eligible orders that charged the fee. For example, 3
            // charged and 1 waived gives 75.0. The average fee divides only by orders that
            // charged.
            decimal adesao = totalElegivel > 0 ? Math.Round((decimal)pedidosCobraram / totalElegivel * 100m, 1) : 0m;
            decimal mediaServico = pedidosCobraram > 0 ? Math.Round(totalArrecadado / pedidosCobraram, 2) : 0m;

            // Each attendant's share is taken from the total collected, and the list is sorted by
            // value generated.
            var listaGarcons = garcons.Select(kv => new WaiterServiceTaxDto(
                kv.Key, kv.Value.qtd, Math.Round(kv.Value.tot, 2), totalArrecadado > 0 ? Math.Round((kv.Value.tot / totalArrecadado) * 100m, 1) : 0m
            )).OrderByDescending(a => a.ValorServicoGerado).ToList();

            return new ServiceTaxReportSummaryDto(
                inicio.ToString("yyyy-MM-dd HH:mm:ss"),
                fim.ToString("yyyy-MM-dd HH:mm:ss"),
                Math.Round(totalArrecadado, 2),
                pedidosCobraram,
                pedidosIsentaram,
                totalElegivel,
                adesao,
                mediaServico,
                listaGarcons,
                detalhes.OrderByDescending(p => p.DataHora).ToList()
            );
        }

        // 📦 4. RELATÓRIO DE PRODUTOS MAIS VENDIDOS/PEDIDOS
        public ProductSalesReportDto GerarRelatorioProdutos(string inicioStr, string fimStr, string modo = "operacional")
        {
            var (inicio, fim, _, _) = ProcessarIntervalo(inicioStr, fimStr, modo);
            var todasVendas = _saleService.ObterTodasVendas();
            var vendas = todasVendas.Where(v => PertenceAoPeriodo(v.DataHora, inicio, fim)).ToList();
            // The whole catalog is loaded once, to label sold items and to list catalog products
            // that had no sales.
            var produtosCat = _catalogService.ListarProdutos(null);

            // Items are aggregated by ProdutoId when present, otherwise by display name, so the
            // same product sold with and without an id forms two entries. The category starts as
            // "Geral" and the unit defaults to "UN".
            var agregado = new Dictionary<string, (string nome, string cat, decimal qtd, decimal fat, string unidade)>(StringComparer.OrdinalIgnoreCase);
            decimal faturamentoGlobal = 0;
            decimal unidadesGlobal = 0;

            foreach (var v in vendas)
            {
                if (v.Itens == null) continue;
                foreach (var item in v.Itens)
                {
                    if (item == null) continue;
                    var nomeProd = !string.IsNullOrWhiteSpace(item.Nome) ? item.Nome : "Item Avulso";
                    var refKey = !string.IsNullOrWhiteSpace(item.ProdutoId) ? item.ProdutoId : nomeProd;
                    decimal qtdItem = item.Quantidade > 0 ? item.Quantidade : 1m;
                    // Non-positive quantities count as 1. If the line total is not positive,
                    // revenue is rebuilt from unit price times quantity. For example, 2 at 12.50
                    // gives 25.00.
                    decimal fatItem = item.PrecoTotal > 0 ? item.PrecoTotal : Math.Round(item.PrecoUnitario * qtdItem, 2);

                    unidadesGlobal += qtdItem;
                    faturamentoGlobal += fatItem;

                    if (!agregado.ContainsKey(refKey))
                    {
                        // The name and unit are fixed from the first item seen for the key. Later
                        // items only add quantity and revenue.
                        agregado[refKey] = (nomeProd, "Geral", 0, 0, item.Unidade ?? "UN");
                    }
                    var curr = agregado[refKey];
                    agregado[refKey] = (curr.nome, curr.cat, curr.qtd + qtdItem, curr.fat + fatItem, curr.unidade);
                }
            }

            var listaRanqueada = new List<ProductSalesItemDto>();
            int rank = 1;
            // Ranked by revenue, then by quantity, both descending. The running cumulative share
            // below depends on this order.
            var itensOrdenados = agregado.Values.OrderByDescending(x => x.fat).ThenByDescending(x => x.qtd).ToList();
            decimal pctAcumulado = 0;

            foreach (var it in itensOrdenados)
            {
                // Try matching product from catalog to enrich category and flags
                var prodMatch = produtosCat.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Nome) && p.Nome.Equals(it.nome, StringComparison.OrdinalIgnoreCase));
                // The catalog lookup matches by name, not by aggregation key. Unmatched items get
                // id "AVULSO" and keep "Geral", with all availability flags set to true.
                var cat = prodMatch?.Categoria ?? it.cat;
                var disponivelLoja = prodMatch?.DisponivelLoja ?? true;
                var disponivelDelivery = prodMatch?.DisponivelDelivery ?? true;
                var aplicaTaxa = prodMatch?.AplicaTaxaServico ?? true;
                var prodId = prodMatch?.Id ?? "AVULSO";

                decimal precoMedio = it.qtd > 0 ? Math.Round(it.fat / it.qtd, 2) : 0;
                decimal participacao = faturamentoGlobal > 0 ? Math.Round((it.fat / faturamentoGlobal) * 100m, 1) : 0;
                pctAcumulado += participacao;

                // ABC class comes from the cumulative share after adding this item. For example,
                // shares of 50, 30, 15 and 5 give cumulative values of 50 (A), 80 (A), 95 (B) and
                // 100 (C). Because each share is rounded first, the cumulative values are sums of
                // rounded numbers.
                string classif = pctAcumulado <= 80m ? "A" : pctAcumulado <= 95m ? "B" : "C";

                listaRanqueada.Add(new ProductSalesItemDto(
                    rank++, prodId, it.nome, cat, Math.Round(it.qtd, 3), it.unidade ?? "UN",
                    Math.Round(it.fat, 2), precoMedio, participacao, classif,
                    disponivelLoja, disponivelDelivery, aplicaTaxa
                ));
            }

            // Enrich with zero-sale products from catalog
            var semMov = new List<ProductSalesItemDto>();
            // A catalog product counts as sold if its id is an aggregation key or its name matches
            // any aggregated name. Unsold products are appended as class C with zero quantity and
            // revenue, their base price as the average, and ranks continuing after the sold items.
            foreach (var p in produtosCat)
            {
                if (p == null) continue;
                bool foiVendido = (!string.IsNullOrWhiteSpace(p.Id) && agregado.ContainsKey(p.Id)) ||
                                  (!string.IsNullOrWhiteSpace(p.Nome) && agregado.Values.Any(v => !string.IsNullOrWhiteSpace(v.nome) && v.nome.Equals(p.Nome, StringComparison.OrdinalIgnoreCase)));
                if (!foiVendido)
                {
                    semMov.Add(new ProductSalesItemDto(
                        rank++, p.Id, p.Nome, p.Categoria, 0m, p.Unidade, 0m, p.PrecoBase, 0m, "C",
                        p.DisponivelLoja, p.DisponivelDelivery, p.AplicaTaxaServico
                    ));
                }
            }

            int totalCadastrado = produtosCat.Count;
            int ativosLoja = produtosCat.Count(p => p.DisponivelLoja);
            int ativosDelivery = produtosCat.Count(p => p.DisponivelDelivery);
            // Products unavailable both in store and for delivery are counted as paused.
            int pausados = produtosCat.Count(p => !p.DisponivelLoja && !p.DisponivelDelivery);

            // The full list has sold items in rank order, followed by catalog products without
            // sales.
            var todosListados = listaRanqueada.Concat(semMov).ToList();

            // The last two lists are the top 30 by revenue and a bottom 30. The bottom list takes
            // zero-sale products first, then sold items from lowest revenue upward.
            return new ProductSalesReportDto(
                inicio.ToString("yyyy-MM-dd HH:mm:ss"),
                fim.ToString("yyyy-MM-dd HH:mm:ss"),
                Math.Round(unidadesGlobal, 2),
                Math.Round(faturamentoGlobal, 2),
                totalCadastrado,
                ativosLoja,
                ativosDelivery,
                pausados,
                todosListados,
                listaRanqueada.Take(30).ToList(),
                semMov.Concat(listaRanqueada.OrderBy(x => x.FaturamentoTotal)).Take(30).ToList()
            );
        }
    }
}
