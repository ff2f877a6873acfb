/*
 * Keeps a log of finished sales for an external stock system, held in memory and mirrored to a
 * JSON file in a data directory. Registering a sale adds a PENDENTE event, the external system
 * reads the pending feed, and then it acknowledges each sale, which marks it DEDUZIDO. Every read
 * and change of the shared list runs under one lock, and each change rewrites the whole file. The
 * file is loaded once, when the service is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vellaza.PDVServer.Models;

namespace Vellaza.PDVServer.Services;

public class StockIntegrationService
{
    /// <summary>
    /// Registration puts the newest event at index 0 and keeps one entry per VendaId.
    /// </summary>
    private readonly List<StockSaleEventDto> _salesEvents = [];
    private readonly object _lock = new();
    private readonly string _eventsFilePath;

    /// <summary>
    /// Creates the directory if it is missing, then loads saved events; a read or parse failure
    /// propagates out of the constructor.
    /// </summary>
    public StockIntegrationService(string? dataDirectory = null)
    {
        var dataDir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
        if (!Directory.Exists(dataDir))
            Directory.CreateDirectory(dataDir);
            
        _eventsFilePath = Path.Combine(dataDir, "vellaza_stock_events.json");
        CarregarEventos();
    }

    public void RegistrarVendaFinalizada(VendaFinalizadaDto venda)
    {
        // A missing unit defaults to "UN", and the NCM is null when the item has no fiscal data.
        var itensFeed = venda.Itens.Select(it => new StockSaleFeedItemDto(
            it.ProdutoId,
            it.Nome,
            it.Quantidade,
            it.Unidade ?? "UN",
            it.PesoLiquidoKg,
            it.PrecoUnitario,
            it.Fiscal?.Ncm
        )).ToList();

        var saleEvent = new StockSaleEventDto(
            VendaId: venda.Id,
            CodigoVenda: venda.CodigoVenda,
            DataHora: venda.DataHora,
            Tipo: venda.Tipo,
            TotalItens: itensFeed.Count,
            Itens: itensFeed,
            StatusBaixa: "PENDENTE"
        );

        lock (_lock)
        {
            // Remover se já existir para evitar duplicação
            _salesEvents.RemoveAll(x => x.VendaId == venda.Id);
            // Re-registering the same sale replaces its event and resets it to PENDENTE, clearing
            // any earlier deduction data.
            _salesEvents.Insert(0, saleEvent);
            try { PersistirEventos(); } catch { } // A venda segue; o evento fica na memória e vai na próxima gravação
        }
    }

    public List<StockSaleEventDto> ObterFeedVendasPendentes(int limite = 50)
    {
        lock (_lock)
        {
            // Oldest first: with 80 pending and a limite of 50, the 50 earliest are returned; a
            // limite of zero or less gives an empty list.
            return _salesEvents.Where(x => x.StatusBaixa == "PENDENTE")
                               .OrderBy(x => x.DataHora)
                               .Take(limite)
                               .ToList();
        }
    }

    public List<StockSaleEventDto> ObterHistoricoEventos(string? status = null, int limite = 100)
    {
        lock (_lock)
        {
            var query = _salesEvents.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(status) && !status.Equals("todos", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(x => x.StatusBaixa.Equals(status, StringComparison.OrdinalIgnoreCase));
            }
            return query.OrderByDescending(x => x.DataHora)
                        .Take(limite)
                        .ToList();
        }
    }

    public StockAckResponse ConfirmarBaixaEstoque(StockAckRequest ack)
    {
        lock (_lock)
        {
            // Only the first event with this VendaId changes; acknowledging a sale that is already
            // deducted overwrites its system name, protocol and timestamp.
            var evt = _salesEvents.FirstOrDefault(x => x.VendaId == ack.VendaId);
            if (evt == null)
            {
                return new StockAckResponse(
                    Sucesso: false,
                    VendaId: ack.VendaId,
                    Mensagem: "Venda não localizada no feed de estoque."
                );
            }

            var index = _salesEvents.IndexOf(evt);
            _salesEvents[index] = evt with
            {
                StatusBaixa = "DEDUZIDO",
                SistemaExternoNome = ack.SistemaExternoNome,
                ProtocoloBaixaErp = ack.ProtocoloBaixaErp,
                DataConfirmacaoBaixa = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            // Unlike registration, a write failure here reaches the caller after the in-memory
            // status has already changed.
            PersistirEventos();

            return new StockAckResponse(
                Sucesso: true,
                VendaId: ack.VendaId,
                Mensagem: $"Baixa de estoque confirmada pelo sistema '{ack.SistemaExternoNome}' com sucesso."
            );
        }
    }

    private void CarregarEventos()
    {
        try
        {
            var json = Security.AtomicFileWriter.ReadAllTextSafe(_eventsFilePath);
            // A blank file or a JSON null leaves the list as it was.
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<List<StockSaleEventDto>>(json);
                if (loaded != null)
                {
                    lock (_lock)
                    {
                        _salesEvents.Clear();
                        _salesEvents.AddRange(loaded);
                    }
                }
            }
        }
        catch { throw; }
    }

    private void PersistirEventos()
    {
        try
        {
            var json = JsonSerializer.Serialize(_salesEvents, new JsonSerializerOptions { WriteIndented = true });
            Security.AtomicFileWriter.WriteAllTextAtomic(_eventsFilePath, json);
        }
        catch { throw; }
    }
}
