/*
 * Keeps delivery orders and couriers in two in-memory lists and loads them from JSON files in a
 * data directory when the service is built. If either list comes back empty it is filled with demo
 * records, and the matching file is rewritten after every change. All reads and writes of the
 * lists happen under one lock object. Entries are immutable records, so each change replaces an
 * entry in place by index with a `with` copy. Order creation works out item totals, fees and
 * change using per-neighbourhood rates from the store configuration. Status updates stamp
 * timestamps and move the assigned courier between DISPONIVEL and EM_ROTA, couriers are
 * soft-deleted, and a printable 72mm HTML receipt is built from a stored order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Services
{
    public class DeliveryService
    {
        /// <summary>
        /// Source of the store configuration, which is loaded again on every fee, time-estimate and
        /// receipt call rather than kept here.
        /// </summary>
        private readonly StoreConfigVault _vault;
        private readonly CatalogService _catalogService;
        /// <summary>
        /// Full path of the orders JSON file, fixed in the constructor from the chosen data
        /// directory.
        /// </summary>
        private readonly string _ordersFilePath;
        private readonly string _couriersFilePath;
        /// <summary>
        /// Guards both lists and both files. Every public method that touches the lists takes it,
        /// and the private save methods are only called while it is already held.
        /// </summary>
        private readonly object _lockObj = new();

        // Mantido em memória com disco persistente
        private List<PedidoDeliveryDto> _pedidos = new();
        /// <summary>
        /// Courier list. Entries are never removed, only marked Ativo = false, so lookups by id in
        /// status updates still find retired couriers.
        /// </summary>
        private List<EntregadorDto> _entregadores = new();

        /// <summary>
        /// A null dataDirectory falls back to a "data" folder under the application base directory,
        /// which is created if absent. Loading runs here, so the lists are filled before any public
        /// call.
        /// </summary>
        public DeliveryService(StoreConfigVault vault, CatalogService catalogService, string? dataDirectory = null)
        {
            _vault = vault;
            _catalogService = catalogService;
            var dataDir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            _ordersFilePath = Path.Combine(dataDir, "vellaza_delivery_orders.json");
            _couriersFilePath = Path.Combine(dataDir, "vellaza_couriers.json");

            CarregarDados();
        }

        /// <summary>
        /// Loads couriers first, then orders, each from its own file. A list that is still empty
        /// afterwards gets demo entries, which are written back to disk at once.
        /// </summary>
        private void CarregarDados()
        {
            lock (_lockObj)
            {
                // Carrega Entregadores e seeds iniciais caso o arquivo não exista
                try
                {
                    // Empty or whitespace-only text leaves the list empty, which leads to the
                    // seeding below. A file that fails to deserialize throws out of the
                    // constructor.
                    var jsonCourier = AtomicFileWriter.ReadAllTextSafe(_couriersFilePath);
                    if (!string.IsNullOrWhiteSpace(jsonCourier))
                    {
                        _entregadores = JsonSerializer.Deserialize<List<EntregadorDto>>(jsonCourier) ?? new List<EntregadorDto>();
                    }
                }
                catch { throw; }

                // Seeding depends only on the count, so a file holding an empty JSON array is also
                // replaced by the two demo couriers.
                if (_entregadores.Count == 0)
                {
                    _entregadores = new List<EntregadorDto>
                    {
                        new EntregadorDto("courier-1", "Entregador Demo 1", "(00) 90000-0001", "MOTO", "KTM-1980", "entregador1@pix.example", 50.0M, true, 5.0M, "DISPONIVEL", 3, true),
                        new EntregadorDto("courier-2", "Entregador Demo 2", "(00) 90000-0002", "MOTO", "HON-4521", "00900000002", 50.0M, true, 5.0M, "DISPONIVEL", 2, true)
                    };
                    // Writing the seed means the next start reads these couriers from disk instead
                    // of seeding again.
                    SalvarEntregadoresArquivo();
                }

                // Carrega Pedidos
                try
                {
                    // Same rule as for couriers: blank text keeps the empty list, and a
                    // deserialization failure propagates.
                    var jsonOrders = AtomicFileWriter.ReadAllTextSafe(_ordersFilePath);
                    if (!string.IsNullOrWhiteSpace(jsonOrders))
                    {
                        _pedidos = JsonSerializer.Deserialize<List<PedidoDeliveryDto>>(jsonOrders) ?? new List<PedidoDeliveryDto>();
                    }
                }
                catch { throw; }

                // Seeds de pedidos de exemplo caso esteja vazio
                if (_pedidos.Count == 0)
                {
                    // Demo item totals follow the unit price times quantity rule used in
                    // CriarPedido: 38.0 × 2 = 76.0.
                    var itens1 = new List<ItemPedidoDto>
                    {
                        new ItemPedidoDto("item-1", "normal", "p-burguer", "Hambúrguer Artesanal Vellaza", 2, "UN", 38.0M, 76.0M, null, null, null, null, null, null, null, "Ponto da carne: Ao ponto. Sem cebola.", 0.0M, null, null, null, false, true, null)
                    };
                    var itens2 = new List<ItemPedidoDto>
                    {
                        new ItemPedidoDto("item-2", "normal", "p-pizza", "Pizza Grande Quatro Queijos", 1, "UN", 65.0M, 65.0M, null, null, null, null, null, null, null, "Borda recheada de Catupiry", 0.0M, null, null, null, false, true, null),
                        new ItemPedidoDto("item-3", "normal", "p-refri", "Refrigerante 2L Guaraná", 1, "UN", 14.0M, 14.0M, null, null, null, null, null, null, null, null, 0.0M, null, null, null, false, true, null)
                    };

                    // Demo timestamps are set relative to the current time so the orders look
                    // recent. Totals agree with CriarPedido's math: 76 + 6 = 82 with change 100 −
                    // 82 = 18, and 65 + 14 = 79, plus 8 = 87.
                    _pedidos = new List<PedidoDeliveryDto>
                    {
                        new PedidoDeliveryDto(
                            Id: "DEL-20260912-101",
                            Codigo: "D101",
                            ClienteNome: "Cliente Exemplo A",
                            ClienteTelefone: "(00) 90000-0003",
                            Endereco: new EnderecoEntregaDto("Av. Beira Mar", "450", "Apto 202", "Centro", "Paraty", "RJ", "23970-000", "Em frente à praça"),
                            Itens: itens1,
                            Subtotal: 76.0M,
                            TaxaEntrega: 6.0M,
                            Desconto: 0.0M,
                            TotalLiquido: 82.0M,
                            FormaPagamento: "DINHEIRO",
                            TrocoPara: 100.0M,
                            TrocoLevar: 18.0M,
                            Status: "PREPARO",
                            EntregadorId: null,
                            EntregadorNome: null,
                            CriadoEm: DateTime.Now.AddMinutes(-18).ToString("yyyy-MM-dd HH:mm:ss"),
                            EnviadoPreparoEm: DateTime.Now.AddMinutes(-12).ToString("yyyy-MM-dd HH:mm:ss"),
                            DespachadoEm: null,
                            EntregueEm: null,
                            CanceladoEm: null,
                            MotivoCancelamento: null,
                            TempoEstimadoMin: 40,
                            Observacoes: "Tocar interfone 202",
                            Origem: "WHATSAPP",
                            OperadorId: null,
                            OperadorNome: null
                        ),
                        new PedidoDeliveryDto(
                            Id: "DEL-20260912-102",
                            Codigo: "D102",
                            ClienteNome: "Cliente Exemplo B",
                            ClienteTelefone: "(00) 90000-0004",
                            Endereco: new EnderecoEntregaDto("Rua das Acácias", "112", null, "Caborê", "Paraty", "RJ", "23970-000", "Casa de portão branco"),
                            Itens: itens2,
                            Subtotal: 79.0M,
                            TaxaEntrega: 8.0M,
                            Desconto: 0.0M,
                            TotalLiquido: 87.0M,
                            FormaPagamento: "PIX",
                            TrocoPara: null,
                            TrocoLevar: null,
                            Status: "ROTA",
                            EntregadorId: "courier-1",
                            EntregadorNome: "Entregador Demo 1",
                            CriadoEm: DateTime.Now.AddMinutes(-35).ToString("yyyy-MM-dd HH:mm:ss"),
                            EnviadoPreparoEm: DateTime.Now.AddMinutes(-30).ToString("yyyy-MM-dd HH:mm:ss"),
                            DespachadoEm: DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss"),
                            EntregueEm: null,
                            CanceladoEm: null,
                            MotivoCancelamento: null,
                            TempoEstimadoMin: 45,
                            Observacoes: "Portão lateral",
                            Origem: "TELEFONE",
                            OperadorId: null,
                            OperadorNome: null
                        )
                    };
                    // Persists the demo orders so later loads find them in the file.
                    SalvarPedidosArquivo();
                }
            }
        }

        /// <summary>
        /// Serializes the whole order list and replaces the file through AtomicFileWriter. Callers
        /// change the list before calling this, so if writing fails the exception is logged and
        /// rethrown after the in-memory change has already been made.
        /// </summary>
        private void SalvarPedidosArquivo()
        {
            try
            {
                // Indented output keeps the file readable by hand. The whole list is written every
                // time, not just the changed order.
                var json = JsonSerializer.Serialize(_pedidos, new JsonSerializerOptions { WriteIndented = true });
                AtomicFileWriter.WriteAllTextAtomic(_ordersFilePath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeliveryService] Erro ao salvar pedidos: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Same pattern as the orders save, for the courier file. It can run more than once in a
        /// single status update.
        /// </summary>
        private void SalvarEntregadoresArquivo()
        {
            try
            {
                var json = JsonSerializer.Serialize(_entregadores, new JsonSerializerOptions { WriteIndented = true });
                AtomicFileWriter.WriteAllTextAtomic(_couriersFilePath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeliveryService] Erro ao salvar entregadores: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns a new list, so callers can't change the stored one. Sorting by the CriadoEm
        /// string is newest first because the "yyyy-MM-dd HH:mm:ss" format orders the same way as
        /// the dates. The status filter is trimmed and compared case-insensitively, so " rota "
        /// matches "ROTA".
        /// </summary>
        public List<PedidoDeliveryDto> ListarPedidos(string? status = null)
        {
            lock (_lockObj)
            {
                if (string.IsNullOrWhiteSpace(status))
                    return _pedidos.OrderByDescending(p => p.CriadoEm).ToList();
                
                return _pedidos
                    .Where(p => string.Equals(p.Status, status.Trim(), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(p => p.CriadoEm)
                    .ToList();
            }
        }

        public PedidoDeliveryDto? ObterPedido(string id)
        {
            lock (_lockObj)
            {
                // The id can be either the full Id, matched exactly, or the short Codigo such as
                // "d101", matched ignoring case. The first match in list order wins.
                return _pedidos.FirstOrDefault(p => p.Id == id || p.Codigo.Equals(id, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Reads the configuration without taking the lock because it touches no list. A blank
        /// neighbourhood, a null rate table or no active entry matching the trimmed name (ignoring
        /// case) all give TaxaEntregaPadrao. For example, " centro " picks an active "Centro"
        /// entry's Taxa.
        /// </summary>
        public decimal CalcularTaxaBairro(string bairro)
        {
            var config = _vault.CarregarConfiguracao();
            if (string.IsNullOrWhiteSpace(bairro)) return config.TaxaEntregaPadrao;
            
            var match = config.TaxasPorBairro?.FirstOrDefault(b => b.Ativo && b.Bairro.Equals(bairro.Trim(), StringComparison.OrdinalIgnoreCase));
            return match?.Taxa ?? config.TaxaEntregaPadrao;
        }

        /// <summary>
        /// Uses the same matching rule as CalcularTaxaBairro, but returns TempoMinutos and falls
        /// back to a fixed 45 minutes instead of a configured default.
        /// </summary>
        public int ObterTempoEstimadoBairro(string bairro)
        {
            var config = _vault.CarregarConfiguracao();
            if (string.IsNullOrWhiteSpace(bairro)) return 45;
            
            var match = config.TaxasPorBairro?.FirstOrDefault(b => b.Ativo && b.Bairro.Equals(bairro.Trim(), StringComparison.OrdinalIgnoreCase));
            return match?.TempoMinutos ?? 45;
        }

        /// <summary>
        /// Builds a new order in status RECEBIDO, appends it and saves the file, all under the lock
        /// so the code counter and the list stay consistent.
        /// </summary>
        public PedidoDeliveryDto CriarPedido(CriarPedidoDeliveryRequest req)
        {
            lock (_lockObj)
            {
                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Long id from the current second plus a random number from 100 to 998. Two orders
                // created in the same second share the prefix and differ only in that number.
                var id = $"DEL-{DateTime.Now:yyyyMMddHHmmss}-{Random.Shared.Next(100, 999)}";
                // The short code comes from the current list size. With 2 stored orders it is 2 +
                // 101 = 103, giving "D103". D3 pads to at least three digits, so 1000 orders gives
                // "D1101".
                var numeroPedido = _pedidos.Count + 101;
                var codigoCurto = $"D{numeroPedido:D3}";

                // Processar itens e assinaturas de ID
                var itensRefinados = req.Itens.Select(x =>
                {
                    // A positive PrecoTotal from the request is kept as is. Otherwise it is unit
                    // price × quantity rounded to 2 places, with a zero or negative quantity
                    // counted as 1: 38.0 × 2 gives 76.0.
                    var total = x.PrecoTotal > 0 ? x.PrecoTotal : Math.Round(x.PrecoUnitario * (x.Quantidade > 0 ? x.Quantidade : 1.0M), 2);
                    // Missing item ids get the first 8 hex characters of a new GUID, and a missing
                    // type becomes "normal".
                    var idItem = string.IsNullOrWhiteSpace(x.IdItem) ? Guid.NewGuid().ToString("N").Substring(0, 8) : x.IdItem;
                    var tipo = string.IsNullOrWhiteSpace(x.Tipo) ? "normal" : x.Tipo;
                    return x with { IdItem = idItem, Tipo = tipo, PrecoTotal = total };
                }).ToList();

                var subtotal = itensRefinados.Sum(x => x.PrecoTotal);
                // A fee sent in the request wins even when it is 0, because ?? only falls back on
                // null. Only a missing fee is looked up by neighbourhood.
                var taxa = req.TaxaEntrega ?? CalcularTaxaBairro(req.Endereco.Bairro);
                var desconto = req.Desconto;
                // The net total never goes below zero. Subtotal 50 + fee 5 − discount 70 gives 0,
                // not −15.
                var totalLiquido = Math.Max(0.0M, subtotal + taxa - desconto);

                decimal? trocoLevar = null;
                // Change is worked out only for cash (any letter case) with a TrocoPara above the
                // total. Total 82 and TrocoPara 100 gives TrocoLevar 18, while TrocoPara 82 or
                // less leaves it null.
                if (string.Equals(req.FormaPagamento, "DINHEIRO", StringComparison.OrdinalIgnoreCase) && req.TrocoPara != null && req.TrocoPara > totalLiquido)
                {
                    trocoLevar = req.TrocoPara.Value - totalLiquido;
                }

                int tempoEst = ObterTempoEstimadoBairro(req.Endereco.Bairro);

                // Verifica se um entregador foi atribuído na criação
                string? assignedName = null;
                // The courier name is filled only when the id is found. An unknown id is still
                // stored in EntregadorId, with a null name. The courier's own status is not
                // changed at creation.
                if (!string.IsNullOrEmpty(req.EntregadorId))
                {
                    var entr = _entregadores.FirstOrDefault(e => e.Id == req.EntregadorId);
                    if (entr != null) assignedName = entr.Nome;
                }

                var novo = new PedidoDeliveryDto(
                    Id: id,
                    Codigo: codigoCurto,
                    ClienteNome: req.ClienteNome,
                    ClienteTelefone: req.ClienteTelefone,
                    Endereco: req.Endereco,
                    Itens: itensRefinados,
                    Subtotal: subtotal,
                    TaxaEntrega: taxa,
                    Desconto: desconto,
                    TotalLiquido: totalLiquido,
                    FormaPagamento: req.FormaPagamento.ToUpper(),
                    TrocoPara: req.TrocoPara,
                    TrocoLevar: trocoLevar,
                    Status: "RECEBIDO",
                    EntregadorId: req.EntregadorId,
                    EntregadorNome: assignedName,
                    CriadoEm: agora,
                    EnviadoPreparoEm: null,
                    DespachadoEm: null,
                    EntregueEm: null,
                    CanceladoEm: null,
                    MotivoCancelamento: null,
                    TempoEstimadoMin: tempoEst,
                    Observacoes: req.Observacoes,
                    Origem: req.Origem,
                    OperadorId: req.OperadorId,
                    OperadorNome: req.OperadorNome
                );

                // The order is added to memory before the file is written. On a write failure the
                // list already holds it.
                _pedidos.Add(novo);
                SalvarPedidosArquivo();
                return novo;
            }
        }

        /// <summary>
        /// Applies a status change to the order found by Id or Codigo, and returns null when none
        /// matches. Only PREPARO, ROTA, ENTREGUE and CANCELADO have side effects. Any other value
        /// is stored upper-cased with no timestamp or courier change.
        /// </summary>
        public PedidoDeliveryDto? AtualizarStatus(string id, AtualizarStatusDeliveryRequest req)
        {
            lock (_lockObj)
            {
                var ped = _pedidos.FirstOrDefault(x => x.Id == id || x.Codigo.Equals(id, StringComparison.OrdinalIgnoreCase));
                if (ped == null) return null;

                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Upper-casing makes "rota" and "ROTA" take the same branch below.
                string statusNovo = req.Status.ToUpper();
                
                // Start from the stored timestamps so each branch only fills what it owns and the
                // others are kept.
                string? enviadoPreparo = ped.EnviadoPreparoEm;
                string? despachado = ped.DespachadoEm;
                string? entregue = ped.EntregueEm;
                string? cancelado = ped.CanceladoEm;
                string? motivo = ped.MotivoCancelamento;
                // A courier id or name in the request replaces the stored one. Null keeps the
                // current assignment, so a status-only request does not unassign anyone.
                string? entregadorId = req.EntregadorId ?? ped.EntregadorId;
                string? entregadorName = req.EntregadorNome ?? ped.EntregadorNome;

                // Troca de entregador com o pedido em rota: o anterior fica livre
                var anterior = ped.Status == "ROTA" && entregadorId != ped.EntregadorId ? _entregadores.FirstOrDefault(e => e.Id == ped.EntregadorId && e.Status == "EM_ROTA") : null;
                if (anterior != null)
                {
                    _entregadores[_entregadores.IndexOf(anterior)] = anterior with { Status = "DISPONIVEL" };
                    SalvarEntregadoresArquivo();
                }

                // PREPARO records its time only the first time. Sending PREPARO again keeps the
                // original timestamp.
                if (statusNovo == "PREPARO" && string.IsNullOrEmpty(enviadoPreparo))
                {
                    enviadoPreparo = agora;
                }
                else if (statusNovo == "ROTA")
                {
                    // The dispatch time is also kept from the first ROTA.
                    if (string.IsNullOrEmpty(despachado)) despachado = agora;
                    // When the courier exists, the registry name replaces any name from the
                    // request, and the courier is marked EM_ROTA. An unknown id is still stored on
                    // the order.
                    if (!string.IsNullOrEmpty(entregadorId))
                    {
                        var entr = _entregadores.FirstOrDefault(e => e.Id == entregadorId);
                        if (entr != null)
                        {
                            entregadorName = entr.Nome;
                            // Atualizar status do entregador para EM_ROTA
                            var idx = _entregadores.IndexOf(entr);
                            _entregadores[idx] = entr with { Status = "EM_ROTA" };
                            SalvarEntregadoresArquivo();
                        }
                    }
                }
                else if (statusNovo == "ENTREGUE")
                {
                    // The delivery time is set once. The courier is freed and its EntregasHoje
                    // counted only on the move into ENTREGUE, so repeating ENTREGUE neither frees
                    // nor counts again.
                    if (string.IsNullOrEmpty(entregue)) entregue = agora;
                    // Libera o entregador (uma vez só: o pedido já entregue não conta de novo)
                    if (ped.Status != "ENTREGUE" && !string.IsNullOrEmpty(entregadorId))
                    {
                        var entr = _entregadores.FirstOrDefault(e => e.Id == entregadorId);
                        if (entr != null)
                        {
                            var idx = _entregadores.IndexOf(entr);
                            // For example, a courier with EntregasHoje 3 becomes DISPONIVEL with
                            // 4.
                            _entregadores[idx] = entr with { Status = "DISPONIVEL", EntregasHoje = entr.EntregasHoje + 1 };
                            SalvarEntregadoresArquivo();
                        }
                    }
                }
                else if (statusNovo == "CANCELADO")
                {
                    // Unlike the other timestamps, the cancel time and reason are overwritten on
                    // every CANCELADO request.
                    cancelado = agora;
                    motivo = req.MotivoCancelamento ?? "Cancelado pelo operador";
                    // Se tinha entregador, libera
                    if (!string.IsNullOrEmpty(entregadorId))
                    {
                        var entr = _entregadores.FirstOrDefault(e => e.Id == entregadorId);
                        // Only a courier currently EM_ROTA is freed. A courier assigned to an
                        // order still in preparation keeps its status.
                        if (entr != null && entr.Status == "EM_ROTA")
                        {
                            var idx = _entregadores.IndexOf(entr);
                            _entregadores[idx] = entr with { Status = "DISPONIVEL" };
                            SalvarEntregadoresArquivo();
                        }
                    }
                }

                // One copy carries all the changes. Fields not listed, such as items and totals,
                // keep their stored values.
                var atualizado = ped with
                {
                    Status = statusNovo,
                    EnviadoPreparoEm = enviadoPreparo,
                    DespachadoEm = despachado,
                    EntregueEm = entregue,
                    CanceladoEm = cancelado,
                    MotivoCancelamento = motivo,
                    EntregadorId = entregadorId,
                    EntregadorNome = entregadorName
                };

                // The order is replaced in its position in the list. Courier changes were already
                // saved above, so the courier file is written before the orders file.
                var idxPed = _pedidos.IndexOf(ped);
                _pedidos[idxPed] = atualizado;
                SalvarPedidosArquivo();
                return atualizado;
            }
        }

        /// <summary>
        /// Goes through the CANCELADO path of AtualizarStatus, so it gets the same timestamp,
        /// reason and courier-release rules. It returns false only when no order matches the id or
        /// code.
        /// </summary>
        public bool CancelarPedido(string id, string motivo)
        {
            var res = AtualizarStatus(id, new AtualizarStatusDeliveryRequest("CANCELADO", null, null, motivo));
            return res != null;
        }

        // ==========================================
        // Entregadores (CRUD)
        // ==========================================
        public List<EntregadorDto> ListarEntregadores()
        {
            lock (_lockObj)
            {
                // Soft-deleted couriers are left out here but stay in the stored list and file.
                return _entregadores.Where(e => e.Ativo).ToList();
            }
        }

        /// <summary>
        /// With an id that matches a stored courier, its details are edited. A null, empty or
        /// unknown id creates a new courier with a fresh id; the id passed in is not reused.
        /// </summary>
        public EntregadorDto CriarOuAtualizarEntregador(NovoEntregadorRequest req, string? id = null)
        {
            lock (_lockObj)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    var exist = _entregadores.FirstOrDefault(e => e.Id == id);
                    if (exist != null)
                    {
                        var idx = _entregadores.IndexOf(exist);
                        // Id, Status, EntregasHoje and Ativo are kept from the stored record.
                        // Editing a soft-deleted courier does not reactivate it.
                        var editado = exist with
                        {
                            Nome = req.Nome,
                            Telefone = req.Telefone,
                            Veiculo = req.Veiculo,
                            Placa = req.Placa,
                            ChavePix = req.ChavePix,
                            ValorDiaria = req.ValorDiaria,
                            RecebePorEntrega = req.RecebePorEntrega,
                            TaxaPorEntrega = req.RecebePorEntrega ? req.TaxaPorEntrega : 0.0M
                        };
                        _entregadores[idx] = editado;
                        SalvarEntregadoresArquivo();
                        return editado;
                    }
                }

                // New ids are "courier-" plus the first 6 hex characters of a new GUID.
                var novoId = "courier-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                var novoEntregador = new EntregadorDto(
                    Id: novoId,
                    Nome: req.Nome,
                    Telefone: req.Telefone,
                    Veiculo: req.Veiculo,
                    Placa: req.Placa,
                    ChavePix: req.ChavePix,
                    ValorDiaria: req.ValorDiaria,
                    RecebePorEntrega: req.RecebePorEntrega,
                    TaxaPorEntrega: req.RecebePorEntrega ? req.TaxaPorEntrega : 0.0M,
                    Status: "DISPONIVEL",
                    EntregasHoje: 0,
                    Ativo: true
                );
                _entregadores.Add(novoEntregador);
                SalvarEntregadoresArquivo();
                return novoEntregador;
            }
        }

        /// <summary>
        /// Soft delete: the courier is marked inactive rather than removed, so orders that point at
        /// its id still resolve. It returns true for any existing id, including one already
        /// inactive.
        /// </summary>
        public bool RemoverEntregador(string id)
        {
            lock (_lockObj)
            {
                var ent = _entregadores.FirstOrDefault(e => e.Id == id);
                if (ent == null) return false;
                var idx = _entregadores.IndexOf(ent);
                _entregadores[idx] = ent with { Ativo = false };
                SalvarEntregadoresArquivo();
                return true;
            }
        }

        // ==========================================
        // Impressão Térmica Delivery (HTML 72mm)
        // ==========================================
        private static string Html(string? texto) => WebUtility.HtmlEncode(texto ?? string.Empty);

        /// <summary>
        /// Builds a full HTML page for a 72mm thermal printer. Every text field goes through Html,
        /// which HTML-encodes it and turns null into an empty string, while decimal amounts are
        /// printed with F2.
        /// </summary>
        public string GerarCupomTermicoEntrega(string pedidoId)
        {
            // ObterPedido takes the lock only for the lookup. The page is then built from the
            // returned record without holding it.
            var ped = ObterPedido(pedidoId);
            // An unknown id still returns HTML, so the caller can show this message the same way
            // as a receipt.
            if (ped == null) return "<h3>Pedido não encontrado.</h3>";

            // Store name and phone for the header come from the configuration at print time, not
            // from when the order was made.
            var config = _vault.CarregarConfiguracao();
            var end = ped.Endereco;

            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Comprovante Delivery</title>");
            sb.Append("<style>");
            sb.Append("body { font-family: 'Courier New', Courier, monospace; width: 72mm; margin: 0 auto; padding: 4px; font-size: 11px; color: #000; line-height: 1.3; }");
            sb.Append(".center { text-align: center; }");
            sb.Append(".bold { font-weight: bold; }");
            sb.Append(".title { font-size: 14px; font-weight: bold; margin: 4px 0; }");
            sb.Append(".big { font-size: 13px; font-weight: bold; }");
            sb.Append(".box { border: 1px dashed #000; padding: 6px; margin: 6px 0; }");
            sb.Append(".divider { border-bottom: 1px dashed #000; margin: 6px 0; }");
            sb.Append(".row { display: flex; justify-content: space-between; margin: 2px 0; }");
            // In print mode the page margin is removed and the body stays 72mm wide so it fits the
            // paper roll.
            sb.Append("@media print { @page { margin: 0; } body { width: 72mm; padding: 2mm; } }");
            sb.Append("</style></head><body>");

            // Cabeçalho: logo carregado dinamicamente
            sb.Append("<div class='center'>");
            // The logo is loaded from a relative server path. If it fails to load, onerror hides
            // the image instead of showing a broken icon.
            sb.Append("<img src='/api/v1/config/logo' alt='Logo' style='max-height: 52px; max-width: 140px; object-fit: contain; margin: 0 auto 4px auto; display: block;' onerror='this.style.display=\"none\";' />");
            sb.Append($"<div class='title'>{Html(config.NomeFantasia)}</div>");
            sb.Append($"<div>{Html(config.Telefone)}</div>");
            sb.Append("<div class='divider'></div>");
            // The short code is used in the header because it is what staff and couriers read out.
            sb.Append($"<div class='big'>*** EXPEDIÇÃO DELIVERY #{Html(ped.Codigo)} ***</div>");
            sb.Append($"<div>Hora: {Html(ped.CriadoEm)} | Origem: {Html(ped.Origem)}</div>");
            if (!string.IsNullOrEmpty(ped.OperadorNome))
                sb.Append($"<div>Atendente: {Html(ped.OperadorNome)}</div>");
            sb.Append("</div>");

            // Bloco de Destino do Cliente
            sb.Append("<div class='box'>");
            sb.Append($"<div class='big'>CLIENTE: {Html(ped.ClienteNome)}</div>");
            sb.Append($"<div class='bold'>FONE/WHATS: {Html(ped.ClienteTelefone)}</div>");
            sb.Append("<div class='divider'></div>");
            sb.Append($"<div class='bold'>ENTREGA: {Html(end.Logradouro)}, Nº {Html(end.Numero)}</div>");
            if (!string.IsNullOrEmpty(end.Complemento))
                sb.Append($"<div>Compl: {Html(end.Complemento)}</div>");
            // The neighbourhood is printed in upper case before encoding so it stands out on the
            // delivery slip.
            sb.Append($"<div class='big'>BAIRRO: {Html(end.Bairro.ToUpper())}</div>");
            if (!string.IsNullOrEmpty(end.Referencia))
                sb.Append($"<div>Ref: {Html(end.Referencia)}</div>");
            sb.Append("</div>");

            // Itens do Carrinho Delivery
            sb.Append("<div class='bold' style='margin-top: 6px;'>ITENS DO PEDIDO:</div>");
            sb.Append("<div class='divider'></div>");
            foreach (var item in ped.Itens)
            {
                // Quantity and amount are not encoded because they are numbers. An item note is
                // printed indented under its line only when present.
                sb.Append($"<div class='row'><span class='bold'>{item.Quantidade}x {Html(item.Nome)}</span><span>R$ {item.PrecoTotal:F2}</span></div>");
                if (!string.IsNullOrEmpty(item.Observacao))
                {
                    sb.Append($"<div style='font-size: 10px; padding-left: 8px;'>&bull; Obs: {Html(item.Observacao)}</div>");
                }
            }

            // Totais do Delivery
            sb.Append("<div class='divider'></div>");
            sb.Append($"<div class='row'><span>Subtotal:</span><span>R$ {ped.Subtotal:F2}</span></div>");
            // The fee line repeats the neighbourhood so the charge can be checked against the
            // address.
            sb.Append($"<div class='row'><span>Taxa de Entrega ({Html(end.Bairro)}):</span><span>R$ {ped.TaxaEntrega:F2}</span></div>");
            // The discount line appears only when the discount is above zero.
            if (ped.Desconto > 0)
                sb.Append($"<div class='row'><span>Desconto:</span><span>- R$ {ped.Desconto:F2}</span></div>");
            sb.Append("<div class='divider'></div>");
            sb.Append($"<div class='row big'><span>TOTAL A COBRAR:</span><span>R$ {ped.TotalLiquido:F2}</span></div>");

            // Bloco de Pagamento e Troco
            sb.Append("<div class='box center'>");
            sb.Append($"<div class='big'>PAGAMENTO: {Html(ped.FormaPagamento)}</div>");
            // The change block appears only for a positive TrocoLevar, which CriarPedido sets only
            // for cash above the total. Then TrocoPara is shown as the note the customer will pay
            // with.
            if (ped.TrocoLevar.HasValue && ped.TrocoLevar.Value > 0)
            {
                sb.Append($"<div class='big' style='color: #000; margin-top: 4px;'>LEVAR TROCO: R$ {ped.TrocoLevar.Value:F2}</div>");
                sb.Append($"<div>(Para nota de R$ {ped.TrocoPara:F2})</div>");
            }
            sb.Append("</div>");

            // Motoboy
            if (!string.IsNullOrEmpty(ped.EntregadorNome))
            {
                sb.Append($"<div class='center bold'>ENTREGADOR: {Html(ped.EntregadorNome)}</div>");
            }

            if (!string.IsNullOrEmpty(ped.Observacoes))
            {
                sb.Append($"<div style='margin-top: 6px; font-size: 10px;'>Obs Gerais: {Html(ped.Observacoes)}</div>");
            }

            sb.Append("<div class='divider'></div>");
            sb.Append("<div class='center' style='font-size: 9px;'>VELLAZA FOOD PDV - SISTEMA 100% OFFLINE</div>");

            // Opens the print dialog as soon as the page loads, so showing the receipt is enough
            // to print it.
            sb.Append("<script>window.onload = function() { window.print(); };</script>");
            sb.Append("</body></html>");

            return sb.ToString();
        }
    }
}
