/*
 * Keeps the restaurant floor state in memory and writes it to one JSON file after each change: a
 * list of area names, the tables with their positions and the comanda each one holds, and a
 * history of every comanda. Comandas are opened on a table, opened as walk-in tabs with no table,
 * or created automatically at the buffet scale. After that they receive rounds of items, payments,
 * cancellation, reopening, fiscal data and refunds. An open comanda exists twice, as a table's
 * ComandaAtiva and as its history entry, so each method that changes a comanda rebuilds it with
 * `with`, passes it to SincronizarHistoricoComanda and in most cases also replaces the table's
 * copy before PersistirDados. Public methods take one lock object, directly or through the
 * overload they call, and the private helpers assume the caller already holds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Services
{
    public class TableComandaService
    {
        /// <summary>
        /// Source of the store configuration. It is read at startup to decide whether default
        /// tables are seeded, and on every round to get the service-fee percentage.
        /// </summary>
        private readonly StoreConfigVault _vault;
        /// <summary>
        /// Full path of the single JSON file holding areas, tables and comanda history. It is fixed
        /// in the constructor and used by both load and save.
        /// </summary>
        private readonly string _storagePath;

        /// <summary>
        /// Tables in display order. Each may carry a snapshot of its open comanda in ComandaAtiva,
        /// which must stay equal to the matching history entry.
        /// </summary>
        private readonly List<MesaDto> _mesas = new List<MesaDto>();
        /// <summary>
        /// Every comanda ever opened, newest first because new entries are inserted at index 0.
        /// Lookups by comanda id and by wristband search this list.
        /// </summary>
        private readonly List<ComandaDto> _historicoComandas = new List<ComandaDto>();
        /// <summary>
        /// Default area names, used when the file has no non-empty "ambientes" list.
        /// InicializarMesasPadrao places its tables in the first three of them.
        /// </summary>
        private readonly List<string> _ambientes = new List<string> { "Salão Principal", "Varanda", "Deck Externo", "Bar / Balcão" };
        /// <summary>
        /// Guards the three lists. A C# lock is re-entrant on the same thread, and
        /// PesarELancarSelfService relies on this when it calls LancarRodada while already holding
        /// the lock.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Resolves the data folder (the given path, or a "data" folder beside the application) and
        /// creates it if needed. It then either loads the existing file or seeds the state and
        /// writes it at once, so the file exists after the first start. Runs without the lock
        /// because the instance is not yet shared. A load failure escapes from here, so the service
        /// is never built over a file it could not read.
        /// </summary>
        public TableComandaService(StoreConfigVault vault, string? dataDirectory = null)
        {
            _vault = vault;
            var dir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            _storagePath = Path.Combine(dir, "vellaza_tables_comandas.json");

            if (File.Exists(_storagePath))
            {
                CarregarDados();
            }
            else
            {
                // No file yet, so the vault decides the seed. Once first-access setup is complete
                // the twelve default tables are created; before that, tables and history start
                // empty.
                var config = _vault.CarregarConfiguracao();
                if (config.PrimeiroAcessoConcluido)
                {
                    InicializarMesasPadrao();
                }
                else
                {
                    _mesas.Clear();
                    _historicoComandas.Clear();
                }
                // Written in both branches so the next start takes the load path.
                PersistirDados();
            }
        }

        /// <summary>
        /// Full reset of the floor. It removes every table and the whole comanda history, then lays
        /// out quantidadeMesas square four-seat tables of 80 by 80 on a grid six wide. A zero or
        /// negative count leaves no tables but still saves.
        /// </summary>
        public void ConfigurarMesasIniciais(int quantidadeMesas, string ambientePadrao = "Salão Principal")
        {
            lock (_lock)
            {
                _mesas.Clear();
                _historicoComandas.Clear();

                // Contains is case-sensitive, so a name that differs from an existing area only in
                // case is added as a new area, at the front of the list.
                if (!_ambientes.Contains(ambientePadrao)) _ambientes.Insert(0, ambientePadrao);

                if (quantidadeMesas > 0)
                {
                    int mesasPorLinha = 6;
                    double startX = 80;
                    double startY = 90;
                    double spacingX = 150;
                    double spacingY = 140;

                    for (int i = 1; i <= quantidadeMesas; i++)
                    {
                        // Grid position comes from the 1-based index. For example, i = 8 gives col
                        // 7 % 6 = 1 and row 7 / 6 = 1, so PosX is 80 + 150 = 230 and PosY is 90 +
                        // 140 = 230.
                        int col = (i - 1) % mesasPorLinha;
                        int row = (i - 1) / mesasPorLinha;

                        // D2 pads to at least two digits: i = 3 gives "M03" and "Mesa 03", and i =
                        // 120 gives "M120". Numero stays unpadded ("3").
                        var mesaId = $"M{i:D2}";
                        var numStr = i.ToString();
                        var nomeStr = $"Mesa {i:D2}";

                        _mesas.Add(new MesaDto(
                            Id: mesaId,
                            Numero: numStr,
                            Nome: nomeStr,
                            Capacidade: 4,
                            Ambiente: ambientePadrao,
                            Status: "LIVRE",
                            PosX: startX + (col * spacingX),
                            PosY: startY + (row * spacingY),
                            Formato: "quadrada",
                            Largura: 80,
                            Altura: 80
                        ));
                    }
                }
                PersistirDados();
            }
        }

        // --- CRUD Direto no Mapa de Salão e Posicionamento ---

        public List<string> ListarAmbientes()
        {
            // Returns a new list, so callers can change it without touching the stored order.
            lock (_lock)
            {
                return _ambientes.ToList();
            }
        }

        /// <summary>
        /// Replaces the whole area list. Blank names are dropped, duplicates are removed by exact
        /// comparison before trimming, and an empty result falls back to "Salão Principal". Tables
        /// whose area is no longer listed (compared ignoring case) move to the first area. For
        /// example, with ["Varanda", "Bar"] a table in "Deck Externo" becomes "Varanda".
        /// </summary>
        public void SalvarAmbientes(List<string> novosAmbientes)
        {
            lock (_lock)
            {
                _ambientes.Clear();
                foreach (var amb in novosAmbientes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
                {
                    _ambientes.Add(amb.Trim());
                }
                if (_ambientes.Count == 0)
                {
                    _ambientes.Add("Salão Principal");
                }
                
                // The first entry is the fallback, so the caller's order decides where tables from
                // removed areas land.
                var padrao = _ambientes[0];
                for (int i = 0; i < _mesas.Count; i++)
                {
                    if (!_ambientes.Any(a => a.Equals(_mesas[i].Ambiente, StringComparison.OrdinalIgnoreCase)))
                    {
                        _mesas[i] = _mesas[i] with { Ambiente = padrao };
                    }
                }
                PersistirDados();
            }
        }

        /// <summary>
        /// Renames one area and every table in it, matching both ignoring case. The new name may
        /// differ from the old only in case ("varanda" to "Varanda"), but any other name already
        /// present is rejected. Problems are reported through the returned flag and message rather
        /// than by throwing.
        /// </summary>
        public (bool Success, string? ErrorMessage) RenomearAmbiente(string nomeAntigo, string novoNome)
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(nomeAntigo) || string.IsNullOrWhiteSpace(novoNome))
                    return (false, "Nomes inválidos para o ambiente.");

                var antigo = nomeAntigo.Trim();
                var novo = novoNome.Trim();

                var idx = _ambientes.FindIndex(a => a.Equals(antigo, StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                    return (false, $"Ambiente '{antigo}' não encontrado.");

                if (!antigo.Equals(novo, StringComparison.OrdinalIgnoreCase) && _ambientes.Any(a => a.Equals(novo, StringComparison.OrdinalIgnoreCase)))
                    return (false, $"Já existe um ambiente chamado '{novo}'.");

                // Overwrites in place, so the area keeps its position in the list and its role as
                // fallback if it is first.
                _ambientes[idx] = novo;

                for (int i = 0; i < _mesas.Count; i++)
                {
                    if (_mesas[i].Ambiente.Equals(antigo, StringComparison.OrdinalIgnoreCase))
                    {
                        _mesas[i] = _mesas[i] with { Ambiente = novo };
                    }
                }
                PersistirDados();
                return (true, null);
            }
        }

        /// <summary>
        /// Inserts or updates a table by Id, ignoring case. An update takes layout and descriptive
        /// fields from the caller but keeps the stored Status and ComandaAtiva, so occupancy
        /// changes only through the comanda methods. A new table with a blank Id gets "M" + Numero
        /// (Numero "15" gives "M15"), and it is rejected if that Id already exists.
        /// </summary>
        public (bool Success, MesaDto? Mesa, string? ErrorMessage) SalvarMesa(MesaDto mesa)
        {
            lock (_lock)
            {
                var existente = _mesas.FindIndex(m => m.Id.Equals(mesa.Id, StringComparison.OrdinalIgnoreCase));
                if (existente >= 0)
                {
                    // Preserva o estado físico ocupado caso a mesa esteja ativa
                    var current = _mesas[existente];
                    var m = mesa with { ComandaAtiva = current.ComandaAtiva, Status = current.Status };
                    _mesas[existente] = m;
                    PersistirDados();
                    return (true, m, null);
                }
                else
                {
                    var id = string.IsNullOrWhiteSpace(mesa.Id) ? "M" + mesa.Numero : mesa.Id.Trim();
                    if (_mesas.Any(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    {
                        return (false, null, $"Já existe uma mesa com código '{id}'.");
                    }
                    // Whatever Status or ComandaAtiva the caller sent is discarded; a new table
                    // always starts LIVRE and empty.
                    var nova = mesa with { Id = id, Status = "LIVRE", ComandaAtiva = null };
                    _mesas.Add(nova);
                    PersistirDados();
                    return (true, nova, null);
                }
            }
        }

        /// <summary>
        /// Applies a batch of position updates. Ids not found are skipped without error and only
        /// PosX and PosY change. The file is saved even when nothing matched, and the result is
        /// always success.
        /// </summary>
        public (bool Success, string? ErrorMessage) SalvarLayoutMesas(List<MesaPosicaoUpdateDto> posicoes)
        {
            lock (_lock)
            {
                foreach (var p in posicoes)
                {
                    var idx = _mesas.FindIndex(m => m.Id.Equals(p.MesaId, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0)
                    {
                        _mesas[idx] = _mesas[idx] with { PosX = p.PosX, PosY = p.PosY };
                    }
                }
                PersistirDados();
                return (true, null);
            }
        }

        /// <summary>
        /// A table can be removed only when it is LIVRE and holds no comanda, so OCUPADA and CONTA
        /// both block removal.
        /// </summary>
        public (bool Success, string? ErrorMessage) RemoverMesa(string mesaId)
        {
            lock (_lock)
            {
                var mesa = _mesas.FirstOrDefault(m => m.Id.Equals(mesaId, StringComparison.OrdinalIgnoreCase));
                if (mesa == null)
                {
                    return (false, "Mesa não encontrada.");
                }

                if (mesa.Status != "LIVRE" || mesa.ComandaAtiva != null)
                {
                    return (false, "Não é possível remover mesa com comanda aberta.");
                }

                _mesas.Remove(mesa);
                PersistirDados();
                return (true, null);
            }
        }

        /// <summary>
        /// Moves a table from OCUPADA to CONTA. Only OCUPADA qualifies, so calling it again on a
        /// table already in CONTA fails with "Mesa não está ocupada.".
        /// </summary>
        public (bool Success, string? ErrorMessage) DefinirStatusConta(string mesaId)
        {
            lock (_lock)
            {
                var mesa = _mesas.FirstOrDefault(m => m.Id.Equals(mesaId, StringComparison.OrdinalIgnoreCase));
                if (mesa == null)
                    return (false, "Mesa não encontrada.");

                if (mesa.Status != "OCUPADA")
                    return (false, "Mesa não está ocupada.");

                var idx = _mesas.IndexOf(mesa);
                _mesas[idx] = mesa with { Status = "CONTA" };
                PersistirDados();
                return (true, null);
            }
        }

        public List<MesaDto> ListarMesas(string? ambiente = null)
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(ambiente) || ambiente.Equals("todos", StringComparison.OrdinalIgnoreCase))
                {
                    return _mesas.ToList();
                }
                return _mesas.Where(m => m.Ambiente.Equals(ambiente, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        public MesaDto? ObterMesaPorId(string mesaId)
        {
            lock (_lock)
            {
                return _mesas.FirstOrDefault(m => m.Id.Equals(mesaId, StringComparison.OrdinalIgnoreCase));
            }
        }

        // --- Ciclo de Vida da Comanda Física ---

        public (bool Success, ComandaDto? Comanda, string? ErrorMessage) AbrirComandaMesa(string mesaId, string? clienteNome, int pessoas, string garcom, string? pulseira = null)
        {
            // Opens a comanda on a table that holds none; the table's Status is not checked, only
            // ComandaAtiva. A wristband is refused when any table's active comanda already carries
            // it, or when any history comanda not LIQUIDADA or CANCELADA (so ABERTA or PARCIAL)
            // does, ignoring case. On success the comanda is set on the table, added to history
            // and saved.
            lock (_lock)
            {
                var mesa = _mesas.FirstOrDefault(m => m.Id.Equals(mesaId, StringComparison.OrdinalIgnoreCase));
                if (mesa == null)
                {
                    return (false, null, "Mesa não encontrada.");
                }

                if (mesa.ComandaAtiva != null)
                {
                    return (false, null, $"A {mesa.Nome} já possui uma comanda aberta (#{mesa.ComandaAtiva.ComandaId}).");
                }

                // A whitespace-only wristband becomes null, so it is stored as no wristband and
                // skips both uniqueness checks.
                var pulseiraLimpa = string.IsNullOrWhiteSpace(pulseira) ? null : pulseira.Trim();

                if (!string.IsNullOrWhiteSpace(pulseiraLimpa))
                {
                    // Tables are searched first so the error can name the table that holds the
                    // wristband.
                    var mesaComPulseira = _mesas.FirstOrDefault(m =>
                        m.ComandaAtiva != null && !string.IsNullOrWhiteSpace(m.ComandaAtiva.Pulseira) &&
                        m.ComandaAtiva.Pulseira.Equals(pulseiraLimpa, StringComparison.OrdinalIgnoreCase));

                    if (mesaComPulseira != null)
                    {
                        return (false, null, $"A pulseira #{pulseiraLimpa} já está vinculada à {mesaComPulseira.Nome} (#{mesaComPulseira.ComandaAtiva?.ComandaId}).");
                    }

                    // Comandas avulsas e da balança não ficam em mesa: a pulseira também é procurada nas comandas abertas
                    var comandaComPulseira = _historicoComandas.FirstOrDefault(c =>
                        c.Status is not ("LIQUIDADA" or "CANCELADA") && !string.IsNullOrWhiteSpace(c.Pulseira) &&
                        c.Pulseira.Equals(pulseiraLimpa, StringComparison.OrdinalIgnoreCase));

                    if (comandaComPulseira != null)
                    {
                        return (false, null, $"A pulseira #{pulseiraLimpa} já está em uso na comanda #{comandaComPulseira.ComandaId}.");
                    }
                }

                // The id combines the table Id with the local time to the second, so it starts
                // with "CMD-M03-" for table M03. Id and ComandaId get the same value.
                var comandaId = $"CMD-{mesa.Id}-{DateTime.Now:yyyyMMdd-HHmmss}";
                var abertaEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                
                var descPulseira = pulseiraLimpa != null ? $" (Pulseira vinculada: #{pulseiraLimpa})" : "";

                // A blank client name becomes "Mesa " + Numero, a head count below 1 is raised to
                // 1 (0 or -3 become 1), and a blank waiter becomes "Atendente". All totals and the
                // balance start at zero.
                var comanda = new ComandaDto(
                    Id: comandaId,
                    ComandaId: comandaId,
                    MesaId: mesa.Id,
                    MesaNome: mesa.Nome,
                    ClienteNome: string.IsNullOrWhiteSpace(clienteNome) ? "Mesa " + mesa.Numero : clienteNome.Trim(),
                    Pessoas: Math.Max(1, pessoas),
                    Garcom: string.IsNullOrWhiteSpace(garcom) ? "Atendente" : garcom.Trim(),
                    Status: "ABERTA",
                    AbertaEm: abertaEm,
                    FechadaEm: null,
                    Rodadas: new List<RodadaComandaDto>(),
                    Itens: new List<ItemPedidoDto>(),
                    Valores: new ValoresComandaDto(0, 0, 0, 0),
                    PagamentosRegistrados: new List<PagamentoRegistroDto>(),
                    SaldoRestante: 0,
                    PossuiCortesia: false,
                    LiquidadoComoCortesia: false,
                    MotivoCortesia: null,
                    Auditoria: new List<AuditoriaComandaDto>
                    {
                        new AuditoriaComandaDto(
                            abertaEm, 
                            "ABERTURA", 
                            garcom, 
                            "Abertura inicial da mesa", 
                            $"Mesa {mesa.Nome} ocupada por {pessoas} pessoa(s){descPulseira}."
                        )
                    },
                    FiscalChaveAcesso: null,
                    FiscalProtocolo: null,
                    FiscalContingencia: false,
                    Pulseira: pulseiraLimpa
                );

                // IndexOf uses the record read above, before any slot is replaced, so it finds the
                // same position. Opening also clears any pending waiter call and the previous
                // attendant data.
                var idx = _mesas.IndexOf(mesa);
                _mesas[idx] = mesa with 
                { 
                    Status = "OCUPADA", 
                    ComandaAtiva = comanda,
                    ChamandoGarcom = false,
                    AtendidoPor = null,
                    AtendidoEm = null
                };

                // Table and history now hold the same comanda, and every later change must replace
                // both copies.
                SincronizarHistoricoComanda(comanda);
                PersistirDados();
                return (true, comanda, null);
            }
        }

        /// <summary>
        /// Opens a tab with MesaId null; the location text only fills MesaNome and defaults to
        /// "Área Comum (Piscina / Lounge)". The wristband is checked only against history comandas
        /// that are not LIQUIDADA or CANCELADA. The head count is fixed at 1.
        /// </summary>
        public (bool Success, ComandaDto? Comanda, string? ErrorMessage) AbrirComandaAvulsa(string? clienteNome, string? localizacao, string? pulseira, string garcom)
        {
            lock (_lock)
            {
                var pulseiraLimpa = string.IsNullOrWhiteSpace(pulseira) ? null : pulseira.Trim();

                if (!string.IsNullOrWhiteSpace(pulseiraLimpa))
                {
                    var comandaComPulseira = _historicoComandas.FirstOrDefault(c =>
                        c.Status is not ("LIQUIDADA" or "CANCELADA") && !string.IsNullOrWhiteSpace(c.Pulseira) &&
                        c.Pulseira.Equals(pulseiraLimpa, StringComparison.OrdinalIgnoreCase));

                    if (comandaComPulseira != null)
                    {
                        // The error message says where the wristband is in use: MesaNome if set,
                        // else MesaId, else "Área Comum".
                        var localExistente = !string.IsNullOrWhiteSpace(comandaComPulseira.MesaNome) ? comandaComPulseira.MesaNome : (comandaComPulseira.MesaId ?? "Área Comum");
                        return (false, null, $"A pulseira #{pulseiraLimpa} já está em uso na comanda #{comandaComPulseira.ComandaId} ({localExistente}).");
                    }
                }

                var locDescritivo = string.IsNullOrWhiteSpace(localizacao) ? "Área Comum (Piscina / Lounge)" : localizacao.Trim();
                // Random.Shared.Next(100, 999) yields 100 to 998, so the id is "CMD-AVU-", then
                // the time as HHmmss, a dash and three digits.
                var comandaId = $"CMD-AVU-{DateTime.Now:HHmmss}-{Random.Shared.Next(100, 999)}";
                var abertaEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var descPulseira = pulseiraLimpa != null ? $" (Pulseira vinculada: #{pulseiraLimpa})" : "";

                var comanda = new ComandaDto(
                    Id: comandaId,
                    ComandaId: comandaId,
                    MesaId: null,
                    MesaNome: locDescritivo,
                    ClienteNome: string.IsNullOrWhiteSpace(clienteNome) ? "Cliente Avulso" : clienteNome.Trim(),
                    Pessoas: 1,
                    Garcom: string.IsNullOrWhiteSpace(garcom) ? "Atendente" : garcom.Trim(),
                    Status: "ABERTA",
                    AbertaEm: abertaEm,
                    FechadaEm: null,
                    Rodadas: new List<RodadaComandaDto>(),
                    Itens: new List<ItemPedidoDto>(),
                    Valores: new ValoresComandaDto(0, 0, 0, 0),
                    PagamentosRegistrados: new List<PagamentoRegistroDto>(),
                    SaldoRestante: 0,
                    PossuiCortesia: false,
                    LiquidadoComoCortesia: false,
                    MotivoCortesia: null,
                    Auditoria: new List<AuditoriaComandaDto>
                    {
                        new AuditoriaComandaDto(
                            abertaEm,
                            "ABERTURA_AVULSA",
                            garcom,
                            $"Abertura comanda avulsa em {locDescritivo}",
                            $"Comanda avulsa sem mesa física vinculada{descPulseira}."
                        )
                    },
                    FiscalChaveAcesso: null,
                    FiscalProtocolo: null,
                    FiscalContingencia: false,
                    Pulseira: pulseiraLimpa
                );

                SincronizarHistoricoComanda(comanda);
                PersistirDados();
                return (true, comanda, null);
            }
        }

        /// <summary>
        /// Moves an open comanda from one table to another. Checks run in this order: the origin
        /// exists, the origin has a comanda, the destination exists, the destination differs from
        /// the origin, and the destination is LIVRE with no comanda. The comanda gets the new
        /// MesaId and MesaNome plus a TRANSFERENCIA_MESA audit entry, and both updated tables are
        /// returned.
        /// </summary>
        public (bool Success, ComandaDto? Comanda, MesaDto? NovaMesaOrigem, MesaDto? NovaMesaDestino, string? ErrorMessage) TransferirComandaMesa(string mesaOrigemId, string novaMesaId, string motivo, string operador)
        {
            lock (_lock)
            {
                var mesaOrigem = _mesas.FirstOrDefault(m => m.Id.Equals(mesaOrigemId, StringComparison.OrdinalIgnoreCase));
                if (mesaOrigem == null)
                {
                    return (false, null, null, null, "Mesa de origem não encontrada.");
                }

                if (mesaOrigem.ComandaAtiva == null)
                {
                    return (false, null, null, null, "A mesa de origem não possui comanda ativa.");
                }

                var mesaDestino = _mesas.FirstOrDefault(m => m.Id.Equals(novaMesaId, StringComparison.OrdinalIgnoreCase));
                if (mesaDestino == null)
                {
                    return (false, null, null, null, "Mesa de destino não encontrada.");
                }

                if (mesaDestino.Id.Equals(mesaOrigem.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return (false, null, null, null, "A mesa de destino é a mesma de origem.");
                }

                // Only a LIVRE table with no comanda is accepted; a table in OCUPADA or CONTA gets
                // the same refusal.
                if (mesaDestino.Status != "LIVRE" || mesaDestino.ComandaAtiva != null)
                {
                    return (false, null, null, null, $"A mesa de destino '{mesaDestino.Nome}' já está ocupada.");
                }

                var comandaOriginal = mesaOrigem.ComandaAtiva;
                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var operadorNome = string.IsNullOrWhiteSpace(operador) ? "Atendente" : operador.Trim();
                var motivoNome = string.IsNullOrWhiteSpace(motivo) ? "Cliente escolheu mudar de mesa" : motivo.Trim();
                var detalhePulseira = !string.IsNullOrWhiteSpace(comandaOriginal.Pulseira) ? $" (Pulseira #{comandaOriginal.Pulseira})" : "";

                // The audit list is copied before the new entry is added, so the previous comanda
                // record keeps its own list.
                var novaAuditoria = new List<AuditoriaComandaDto>(comandaOriginal.Auditoria)
                {
                    new AuditoriaComandaDto(
                        agora,
                        "TRANSFERENCIA_MESA",
                        operadorNome,
                        motivoNome,
                        $"Comanda transferida da {mesaOrigem.Nome} para {mesaDestino.Nome}{detalhePulseira}."
                    )
                };

                var comandaAtualizada = comandaOriginal with
                {
                    MesaId = mesaDestino.Id,
                    MesaNome = mesaDestino.Nome,
                    Auditoria = novaAuditoria
                };

                // Both indexes are read before either slot is written, so the second IndexOf still
                // finds the original destination record.
                var indexOrigem = _mesas.IndexOf(mesaOrigem);
                var indexDestino = _mesas.IndexOf(mesaDestino);

                var mesaOrigemLivre = mesaOrigem with
                {
                    Status = "LIVRE",
                    ComandaAtiva = null,
                    ChamandoGarcom = false,
                    AtendidoPor = null,
                    AtendidoEm = null
                };

                // A table in CONTA stays CONTA at the destination, and any other status becomes
                // OCUPADA. The waiter-call flag comes from the comanda, while the attendant name
                // and time come from the origin table.
                var mesaDestinoOcupada = mesaDestino with
                {
                    Status = mesaOrigem.Status == "CONTA" ? "CONTA" : "OCUPADA",
                    ComandaAtiva = comandaAtualizada,
                    ChamandoGarcom = comandaOriginal.ChamandoGarcom,
                    AtendidoPor = mesaOrigem.AtendidoPor,
                    AtendidoEm = mesaOrigem.AtendidoEm
                };

                _mesas[indexOrigem] = mesaOrigemLivre;
                _mesas[indexDestino] = mesaDestinoOcupada;

                SincronizarHistoricoComanda(comandaAtualizada);
                PersistirDados();

                return (true, comandaAtualizada, mesaOrigemLivre, mesaDestinoOcupada, null);
            }
        }

        /// <summary>
        /// Places an open comanda onto a free table. Lookup ignores case, only ABERTA is accepted
        /// (PARCIAL is refused), and the destination must be LIVRE with no comanda. The previous
        /// MesaNome, or "Área Comum" when it is blank, is recorded in the VINCULO_MESA audit text.
        /// </summary>
        public (bool Success, ComandaDto? Comanda, MesaDto? NovaMesa, string? ErrorMessage) VincularComandaAMesa(string comandaId, string mesaDestinoId, string operador)
        {
            lock (_lock)
            {
                var comandaOriginal = _historicoComandas.FirstOrDefault(c => c.ComandaId.Equals(comandaId, StringComparison.OrdinalIgnoreCase));
                if (comandaOriginal == null)
                {
                    return (false, null, null, "Comanda não encontrada.");
                }

                if (comandaOriginal.Status != "ABERTA")
                {
                    return (false, null, null, $"Comanda possui status '{comandaOriginal.Status}' e não pode ser vinculada a uma mesa.");
                }

                var mesaDestino = _mesas.FirstOrDefault(m => m.Id.Equals(mesaDestinoId, StringComparison.OrdinalIgnoreCase));
                if (mesaDestino == null)
                {
                    return (false, null, null, "Mesa de destino não encontrada.");
                }

                if (mesaDestino.Status != "LIVRE" || mesaDestino.ComandaAtiva != null)
                {
                    return (false, null, null, $"A mesa '{mesaDestino.Nome}' já está ocupada.");
                }

                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var operadorNome = string.IsNullOrWhiteSpace(operador) ? "Atendente" : operador.Trim();
                var origemNomeAnterior = !string.IsNullOrWhiteSpace(comandaOriginal.MesaNome) ? comandaOriginal.MesaNome! : "Área Comum";

                var novaAuditoria = new List<AuditoriaComandaDto>(comandaOriginal.Auditoria)
                {
                    new AuditoriaComandaDto(
                        agora,
                        "VINCULO_MESA",
                        operadorNome,
                        $"Comanda vinculada à {mesaDestino.Nome}",
                        $"Comanda #{comandaOriginal.ComandaId} associada da '{origemNomeAnterior}' para mesa física."
                    )
                };

                var comandaAtualizada = comandaOriginal with
                {
                    MesaId = mesaDestino.Id,
                    MesaNome = mesaDestino.Nome,
                    Auditoria = novaAuditoria
                };

                var index = _mesas.IndexOf(mesaDestino);
                // Only Status and ComandaAtiva change; the destination's waiter-call and attendant
                // fields stay as they were.
                var mesaOcupada = mesaDestino with
                {
                    Status = "OCUPADA",
                    ComandaAtiva = comandaAtualizada
                };

                _mesas[index] = mesaOcupada;

                SincronizarHistoricoComanda(comandaAtualizada);
                PersistirDados();

                return (true, comandaAtualizada, mesaOcupada, null);
            }
        }

        /// <summary>
        /// Sets or toggles the waiter call on a table found by Id or, when Id is blank, by the
        /// wristband of its active comanda. A comanda without a table cannot be reached through the
        /// wristband here.
        /// </summary>
        public (bool Success, MesaDto? Mesa, string? ErrorMessage) AlternarChamadaGarcom(string? mesaId, string? pulseira, bool? cancelar = null, string? atendidoPor = null)
        {
            lock (_lock)
            {
                MesaDto? mesa = null;
                if (!string.IsNullOrWhiteSpace(mesaId))
                {
                    mesa = _mesas.FirstOrDefault(m => m.Id.Equals(mesaId, StringComparison.OrdinalIgnoreCase));
                }
                else if (!string.IsNullOrWhiteSpace(pulseira))
                {
                    mesa = _mesas.FirstOrDefault(m => m.ComandaAtiva != null && !string.IsNullOrWhiteSpace(m.ComandaAtiva.Pulseira) && m.ComandaAtiva.Pulseira.Equals(pulseira.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                if (mesa == null)
                {
                    return (false, null, "Mesa ou pulseira não encontrada.");
                }

                // A null cancelar flips the current flag, true clears it and false sets it. For
                // example, with ChamandoGarcom true and cancelar null the new state is false,
                // while cancelar false gives true whatever the current flag.
                bool novoEstado = cancelar.HasValue ? !cancelar.Value : !mesa.ChamandoGarcom;
                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                ComandaDto? comanda = null;
                // A table without a comanda still toggles its flag; only the table record changes
                // then.
                if (mesa.ComandaAtiva != null)
                {
                    comanda = mesa.ComandaAtiva with
                    {
                        ChamandoGarcom = novoEstado,
                        ChamadaGarcomEm = novoEstado ? agora : null
                    };
                    SincronizarHistoricoComanda(comanda);
                }

                var index = _mesas.IndexOf(mesa);
                // Raising a call clears the attendant. Clearing a call records atendidoPor and the
                // current time when a name is given; otherwise it keeps the previous attendant and
                // time.
                var mesaAtualizada = mesa with
                {
                    ChamandoGarcom = novoEstado,
                    AtendidoPor = novoEstado ? null : (!string.IsNullOrWhiteSpace(atendidoPor) ? atendidoPor.Trim() : mesa.AtendidoPor),
                    AtendidoEm = novoEstado ? null : (!string.IsNullOrWhiteSpace(atendidoPor) ? agora : mesa.AtendidoEm),
                    ComandaAtiva = comanda ?? mesa.ComandaAtiva
                };

                _mesas[index] = mesaAtualizada;
                PersistirDados();

                return (true, mesaAtualizada, null);
            }
        }

        /// <summary>
        /// Appends one round of items to a comanda found by exact, case-sensitive ComandaId.
        /// LIQUIDADA and CANCELADA are refused, while PARCIAL is accepted. Each item gets a new id
        /// and a recomputed total. Subtotal, fee, final total and balance are then rebuilt from all
        /// items and all payments, and the result replaces both the history entry and the table's
        /// copy.
        /// </summary>
        public (bool Success, ComandaDto? Comanda, string? ErrorMessage) LancarRodada(string comandaId, List<ItemPedidoDto> novosItens, string garcom)
        {
            lock (_lock)
            {
                var comanda = _historicoComandas.FirstOrDefault(c => c.ComandaId == comandaId);
                if (comanda == null)
                {
                    return (false, null, "Comanda não encontrada.");
                }

                if (comanda.Status is "LIQUIDADA" or "CANCELADA")
                {
                    return (false, null, $"Não é possível lançar itens em comanda com status '{comanda.Status}'.");
                }

                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var itensProcessados = new List<ItemPedidoDto>();

                for (int i = 0; i < novosItens.Count; i++)
                {
                    var item = novosItens[i];
                    // The id is built from the round number, the item position and a random 1000
                    // to 9998 suffix; the first item of a third round gets "ITM-3-1-" plus four
                    // digits. Any IdItem and PrecoTotal sent by the caller are replaced.
                    var itemId = $"ITM-{comanda.Rodadas.Count + 1}-{i + 1}-{Random.Shared.Next(1000, 9999)}";
                    
                    // Math.Round without a mode uses banker's rounding. For example, 12.50 × 3 =
                    // 37.50 stays as it is, while a product of 0.125 becomes 0.12.
                    decimal recalcTotal = Math.Round(item.PrecoUnitario * item.Quantidade, 2);

                    itensProcessados.Add(item with
                    {
                        IdItem = itemId,
                        PrecoTotal = recalcTotal
                    });
                }

                // Rounds are numbered from 1 by count, so the first round of a new comanda is #1.
                var rodadaNum = comanda.Rodadas.Count + 1;
                var rodada = new RodadaComandaDto(rodadaNum, garcom, agora, itensProcessados);

                var novasRodadas = new List<RodadaComandaDto>(comanda.Rodadas) { rodada };
                var todosItens = new List<ItemPedidoDto>(comanda.Itens);
                todosItens.AddRange(itensProcessados);

                // The fee percentage is read on every round, so a changed setting recalculates the
                // whole comanda from the next round on. Example at 10%: items of 37.50 (fee
                // applies) and 16.00 (no fee) give subtotal 53.50, fee 3.75, discount 0 and total
                // 57.25. With 20.00 already paid, the balance is 37.25.
                var config = _vault.CarregarConfiguracao();
                var subtotal = todosItens.Sum(x => x.PrecoTotal);
                var taxableSubtotal = todosItens.Where(x => x.AplicaTaxaServico).Sum(x => x.PrecoTotal);
                var servico = Math.Round(taxableSubtotal * (config.TaxaServicoOpcionalPercent / 100m), 2);
                // The stored discount is subtracted unchanged; it is 0 for every comanda this
                // class opens.
                var totalFinal = Math.Round(subtotal + servico - comanda.Valores.Desconto, 2);

                var pagosAteAgora = comanda.PagamentosRegistrados.Sum(p => p.Valor);
                // The balance never goes below zero, even when payments exceed the new total.
                var novoSaldo = Math.Max(0, totalFinal - pagosAteAgora);

                var novaAuditoria = new List<AuditoriaComandaDto>(comanda.Auditoria)
                {
                    new AuditoriaComandaDto(agora, "ADICAO_RODADA", garcom, $"Rodada #{rodadaNum} adicionada", $"{itensProcessados.Count} item(ns) lançado(s).")
                };

                var comandaAtualizada = comanda with
                {
                    Rodadas = novasRodadas,
                    Itens = todosItens,
                    Valores = new ValoresComandaDto(subtotal, servico, comanda.Valores.Desconto, totalFinal),
                    SaldoRestante = novoSaldo,
                    Auditoria = novaAuditoria
                };

                SincronizarHistoricoComanda(comandaAtualizada);
                // Copies the new record onto the table only when that table's active comanda has
                // the same ComandaId; tables holding another comanda are left alone.
                AtualizarMesaSeAtiva(comandaAtualizada);
                PersistirDados();

                return (true, comandaAtualizada, null);
            }
        }

        /// <summary>
        /// Records one plate weighed at the buffet scale. The target comanda is the given id (it
        /// must be ABERTA, ignoring case), else the newest ABERTA or PARCIAL comanda with the same
        /// wristband, else a new comanda created on the spot. The weight becomes one item of
        /// quantity pesoKg at precoQuilo, posted as a round through LancarRodada. That result is
        /// returned together with the item just added.
        /// </summary>
        public (bool Success, ComandaDto? Comanda, ItemPedidoDto? ItemLancado, string? ErrorMessage) PesarELancarSelfService(
            decimal pesoKg, 
            decimal precoQuilo, 
            string? comandaExistenteId, 
            string? pulseira, 
            string operador, 
            string? taraNome)
        {
            lock (_lock)
            {
                // Both values must be strictly positive; a zero or negative weight or price is
                // rejected before anything is created.
                if (pesoKg <= 0)
                {
                    return (false, null, null, "O peso aferido na balança deve ser maior que zero.");
                }
                if (precoQuilo <= 0)
                {
                    return (false, null, null, "O preço do quilo deve ser maior que zero.");
                }

                var operadorNome = string.IsNullOrWhiteSpace(operador) ? "Operador Balança" : operador.Trim();
                var pulseiraLimpa = string.IsNullOrWhiteSpace(pulseira) ? null : pulseira.Trim();

                // 1. Localizar sessão alvo no buffet autônomo
                ComandaDto? alvo = null;
                if (!string.IsNullOrWhiteSpace(comandaExistenteId))
                {
                    // An id that is given but not found fails here instead of falling through to
                    // the wristband lookup or to a new comanda.
                    alvo = _historicoComandas.FirstOrDefault(c => c.ComandaId.Equals(comandaExistenteId.Trim(), StringComparison.OrdinalIgnoreCase) && c.Status == "ABERTA");
                    if (alvo == null)
                    {
                        return (false, null, null, $"Comanda aberta #{comandaExistenteId} não encontrada.");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(pulseiraLimpa))
                {
                    alvo = _historicoComandas.FirstOrDefault(c => 
                        c.Status is not ("LIQUIDADA" or "CANCELADA") && 
                        !string.IsNullOrWhiteSpace(c.Pulseira) && 
                        c.Pulseira.Equals(pulseiraLimpa, StringComparison.OrdinalIgnoreCase));
                }

                // Se não achou nenhuma, abre/gera sessão avulsa automática na balança
                if (alvo == null)
                {
                    // Reached when no id was given and either no wristband was given or none
                    // matched. The new comanda has no table and is labelled "Balança
                    // Self-Service". It is put in history now so that LancarRodada can find it by
                    // id.
                    var idAvulso = $"CMD-BAL-{DateTime.Now:HHmmss}-{Random.Shared.Next(100, 999)}";
                    var abertaEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    var descPulseira = pulseiraLimpa != null ? $" (Pulseira vinculada: #{pulseiraLimpa})" : "";

                    alvo = new ComandaDto(
                        Id: idAvulso,
                        ComandaId: idAvulso,
                        MesaId: null,
                        MesaNome: "Balança Self-Service",
                        ClienteNome: $"Buffet Quilo #{DateTime.Now:HHmm}",
                        Pessoas: 1,
                        Garcom: operadorNome,
                        Status: "ABERTA",
                        AbertaEm: abertaEm,
                        FechadaEm: null,
                        Rodadas: new List<RodadaComandaDto>(),
                        Itens: new List<ItemPedidoDto>(),
                        Valores: new ValoresComandaDto(0, 0, 0, 0),
                        PagamentosRegistrados: new List<PagamentoRegistroDto>(),
                        SaldoRestante: 0,
                        PossuiCortesia: false,
                        LiquidadoComoCortesia: false,
                        MotivoCortesia: null,
                        Auditoria: new List<AuditoriaComandaDto>
                        {
                            new AuditoriaComandaDto(abertaEm, "ABERTURA_BALANCA", operadorNome, "Abertura automática na pesagem de buffet", $"Comanda gerada no totem/balança{descPulseira}.")
                        },
                        FiscalChaveAcesso: null,
                        FiscalProtocolo: null,
                        FiscalContingencia: false,
                        Pulseira: pulseiraLimpa
                    );

                    SincronizarHistoricoComanda(alvo);
                }

                // 2. Calcular total do item de quilo
                var totalQuilo = Math.Round(pesoKg * precoQuilo, 2);
                
                // 3. Construir Item de Buffet
                var descTara = string.IsNullOrWhiteSpace(taraNome) ? "" : $" [Tara: {taraNome}]";
                // Example: 0.485 kg at 59.90 per kg gives 29.0515, stored as 29.05. LancarRodada
                // recomputes the same total and replaces the empty IdItem. AplicaTaxaServico is
                // true, so the buffet item counts toward the service fee.
                var itemQuilo = new ItemPedidoDto(
                    IdItem: "",
                    Tipo: "peso",
                    ProdutoId: "PROD-QUILO-BUFFET",
                    Nome: "Refeição Self-Service (Buffet a Quilo)",
                    Quantidade: pesoKg,
                    Unidade: "KG",
                    PrecoUnitario: precoQuilo,
                    PrecoTotal: totalQuilo,
                    PesoLiquidoKg: pesoKg,
                    AplicaTaxaServico: true,
                    Observacao: $"Pesagem: {pesoKg:F3} kg x R$ {precoQuilo:F2}/kg{descTara}"
                );

                // 4. Lançar na rodada do buffet
                var resultado = LancarRodada(alvo.ComandaId, new List<ItemPedidoDto> { itemQuilo }, operadorNome);
                // LancarRodada takes the same lock again on this thread, which the re-entrant lock
                // allows.
                if (!resultado.Success)
                {
                    return (false, null, null, resultado.ErrorMessage);
                }

                // The new item is the last of the comanda's items because LancarRodada appends
                // each round's items at the end.
                return (true, resultado.Comanda, resultado.Comanda?.Itens.LastOrDefault(), null);
            }
        }


        /// <summary>
        /// Cancels the comanda found by exact ComandaId, after requiring a reason of at least five
        /// characters once trimmed ("erro" is refused). The balance goes to zero, FechadaEm is set,
        /// and the table is freed only if its active comanda is this one.
        /// </summary>
        public (bool Success, ComandaDto? Comanda, string? ErrorMessage) CancelarComanda(string comandaId, string operador, string motivo)
        {
            lock (_lock)
            {
                // The reason is checked before the lookup, so a short reason is refused even for
                // an unknown id.
                if (string.IsNullOrWhiteSpace(motivo) || motivo.Trim().Length < 5)
                {
                    return (false, null, "O motivo do cancelamento deve conter no mínimo 5 caracteres.");
                }

                var comanda = _historicoComandas.FirstOrDefault(c => c.ComandaId == comandaId);
                if (comanda == null)
                {
                    return (false, null, "Comanda não encontrada.");
                }

                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var novaAuditoria = new List<AuditoriaComandaDto>(comanda.Auditoria)
                {
                    new AuditoriaComandaDto(agora, "CANCELAMENTO", operador, motivo.Trim(), "Comanda cancelada pelo operador.")
                };

                var comandaAtualizada = comanda with
                {
                    Status = "CANCELADA",
                    FechadaEm = agora,
                    SaldoRestante = 0,
                    Auditoria = novaAuditoria
                };

                SincronizarHistoricoComanda(comandaAtualizada);

                if (!string.IsNullOrEmpty(comanda.MesaId))
                {
                    var mesa = _mesas.FirstOrDefault(m => m.Id == comanda.MesaId);
                    if (mesa != null)
                    {
                        // A table that already holds a different comanda is left untouched.
                        if (mesa.ComandaAtiva?.ComandaId == comandaId)
                        {
                            var idx = _mesas.IndexOf(mesa);
                            _mesas[idx] = mesa with { Status = "LIVRE", ComandaAtiva = null, ChamandoGarcom = false, AtendidoPor = null, AtendidoEm = null };
                        }
                    }
                }

                PersistirDados();
                return (true, comandaAtualizada, null);
            }
        }

        /// <summary>
        /// Sets a comanda back to ABERTA and clears FechadaEm, keeping items, payments and balance
        /// as stored. Its table is re-occupied only when that table is LIVRE. If the table has
        /// meanwhile been given another comanda, the reopened one lives only in history.
        /// </summary>
        public (bool Success, ComandaDto? Comanda, string? ErrorMessage) ReabrirComanda(string comandaId, string operador, string motivo)
        {
            lock (_lock)
            {
                var comanda = _historicoComandas.FirstOrDefault(c => c.ComandaId == comandaId);
                if (comanda == null)
                {
                    return (false, null, "Comanda não encontrada.");
                }

                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var novaAuditoria = new List<AuditoriaComandaDto>(comanda.Auditoria)
                {
                    new AuditoriaComandaDto(agora, "REABERTURA", operador, motivo.Trim(), "Comanda reaberta para correções ou novos lançamentos.")
                };

                // SaldoRestante is not recomputed here, so a comanda cancelled earlier keeps the 0
                // set then until LancarRodada runs again.
                var comandaAtualizada = comanda with
                {
                    Status = "ABERTA",
                    FechadaEm = null,
                    Auditoria = novaAuditoria
                };

                SincronizarHistoricoComanda(comandaAtualizada);

                // Re-ocupa a mesa apenas se ela estiver livre
                if (!string.IsNullOrEmpty(comanda.MesaId))
                {
                    var mesa = _mesas.FirstOrDefault(m => m.Id == comanda.MesaId);
                    if (mesa != null && mesa.Status == "LIVRE")
                    {
                        var idx = _mesas.IndexOf(mesa);
                        _mesas[idx] = mesa with { Status = "OCUPADA", ComandaAtiva = comandaAtualizada };
                    }
                }

                PersistirDados();
                return (true, comandaAtualizada, null);
            }
        }

        public List<ComandaDto> ListarHistoricoComandas(
            string? status = null,
            bool? fiscalEmitido = null,
            bool? apenasCortesia = null,
            string? busca = null)
        {
            lock (_lock)
            {
                IEnumerable<ComandaDto> query = _historicoComandas.AsEnumerable();

                if (!string.IsNullOrWhiteSpace(status) && !status.Equals("todos", StringComparison.OrdinalIgnoreCase))
                {
                    // Status is compared ignoring case, so "parcial" matches PARCIAL.
                    query = query.Where(c => c.Status.Equals(status, StringComparison.OrdinalIgnoreCase));
                }

                if (fiscalEmitido.HasValue)
                {
                    if (fiscalEmitido.Value)
                    {
                        query = query.Where(c => !string.IsNullOrEmpty(c.FiscalChaveAcesso));
                    }
                    else
                    {
                        query = query.Where(c => string.IsNullOrEmpty(c.FiscalChaveAcesso));
                    }
                }

                if (apenasCortesia.HasValue && apenasCortesia.Value)
                {
                    // A comanda counts as courtesy when either courtesy flag is set or any payment
                    // has Forma "CORTESIA".
                    query = query.Where(c => c.PossuiCortesia || c.LiquidadoComoCortesia || c.PagamentosRegistrados.Any(p => p.Forma == "CORTESIA"));
                }

                if (!string.IsNullOrWhiteSpace(busca))
                {
                    var termo = busca.Trim().ToLowerInvariant();
                    query = query.Where(c =>
                        (c.ComandaId != null && c.ComandaId.ToLowerInvariant().Contains(termo)) ||
                        (c.ClienteNome != null && c.ClienteNome.ToLowerInvariant().Contains(termo)) ||
                        (c.MesaNome != null && c.MesaNome.ToLowerInvariant().Contains(termo)) ||
                        (c.Garcom != null && c.Garcom.ToLowerInvariant().Contains(termo)) ||
                        (c.Pulseira != null && c.Pulseira.ToLowerInvariant().Contains(termo))
                    );
                }

                // AbertaEm is fixed-width "yyyy-MM-dd HH:mm:ss" text, so ordering the strings
                // matches ordering by time.
                return query.OrderByDescending(c => c.AbertaEm).ToList();
            }
        }

        public ComandaDto? ObterComandaPorId(string comandaId)
        {
            lock (_lock)
            {
                // Accepts either ComandaId or Id, ignoring case.
                return _historicoComandas.FirstOrDefault(c => c.ComandaId.Equals(comandaId, StringComparison.OrdinalIgnoreCase) || c.Id.Equals(comandaId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Closes a comanda as LIQUIDADA. The given payments are added to the earlier ones, one
        /// FECHAMENTO audit entry is written per payment, the balance becomes zero, and fiscal data
        /// and VendaId are replaced by the arguments, null included. A comanda not found by exact
        /// ComandaId or Id is ignored without error. The table is freed when its active comanda
        /// matches by ComandaId or Id.
        /// </summary>
        public void FinalizarComanda(string comandaId, List<PagamentoRegistroDto> pagamentos, string? chaveFiscal = null, string? protocoloFiscal = null, bool contingencia = false, string? vendaId = null)
        {
            lock (_lock)
            {
                var comanda = _historicoComandas.FirstOrDefault(c => c.ComandaId == comandaId || c.Id == comandaId);
                if (comanda == null) return;

                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var todosPagamentos = new List<PagamentoRegistroDto>(comanda.PagamentosRegistrados);
                todosPagamentos.AddRange(pagamentos);

                // A single CORTESIA payment, or an earlier courtesy flag, marks the whole comanda
                // as courtesy in both flags.
                bool isCortesiaTotal = pagamentos.Any(p => p.Forma == "CORTESIA") || comanda.PossuiCortesia;

                var novaAuditoria = new List<AuditoriaComandaDto>(comanda.Auditoria);
                foreach (var p in pagamentos)
                {
                    novaAuditoria.Add(new AuditoriaComandaDto(agora, "FECHAMENTO", "Caixa", p.Forma, $"Comanda liquidada via {p.Forma}. Valor: R$ {p.Valor:F2}"));
                }

                // MotivoCortesia takes the first non-empty reason among the new payments, else
                // keeps the earlier one.
                var comandaAtualizada = comanda with
                {
                    Status = "LIQUIDADA",
                    FechadaEm = agora,
                    SaldoRestante = 0,
                    PagamentosRegistrados = todosPagamentos,
                    PossuiCortesia = isCortesiaTotal,
                    LiquidadoComoCortesia = isCortesiaTotal,
                    MotivoCortesia = pagamentos.FirstOrDefault(p => !string.IsNullOrEmpty(p.MotivoCortesia))?.MotivoCortesia ?? comanda.MotivoCortesia,
                    Auditoria = novaAuditoria,
                    FiscalChaveAcesso = chaveFiscal,
                    FiscalProtocolo = protocoloFiscal,
                    FiscalContingencia = contingencia,
                    VendaId = vendaId
                };

                SincronizarHistoricoComanda(comandaAtualizada);

                if (!string.IsNullOrEmpty(comanda.MesaId))
                {
                    var mesa = _mesas.FirstOrDefault(m => m.Id == comanda.MesaId);
                    if (mesa != null)
                    {
                        if (mesa.ComandaAtiva?.ComandaId == comandaId || mesa.ComandaAtiva?.Id == comandaId)
                        {
                            var idx = _mesas.IndexOf(mesa);
                            _mesas[idx] = mesa with { Status = "LIVRE", ComandaAtiva = null, ChamandoGarcom = false, AtendidoPor = null, AtendidoEm = null };
                        }
                    }
                }
                PersistirDados();
            }
        }

        /// <summary>Atualiza apenas os campos fiscais de uma comanda ja fechada (caso tenha ficado sem emissao no momento do fechamento).</summary>
        public bool AtualizarFiscalComanda(string comandaId, string? chaveFiscal, string? protocoloFiscal, bool contingencia, string? vendaId = null)
        {
            // Looks up by ComandaId or Id, ignoring case. The three fiscal fields are overwritten
            // with the arguments, while VendaId is kept when null is passed. Returns false when
            // nothing matched, and tables are not touched.
            lock (_lock)
            {
                var comanda = _historicoComandas.FirstOrDefault(c =>
                    c.ComandaId.Equals(comandaId, StringComparison.OrdinalIgnoreCase) ||
                    c.Id.Equals(comandaId, StringComparison.OrdinalIgnoreCase));

                if (comanda == null) return false;

                var atualizada = comanda with
                {
                    FiscalChaveAcesso = chaveFiscal,
                    FiscalProtocolo = protocoloFiscal,
                    FiscalContingencia = contingencia,
                    VendaId = vendaId ?? comanda.VendaId
                };

                SincronizarHistoricoComanda(atualizada);
                PersistirDados();
                return true;
            }
        }

        /// <summary>
        /// Adds a refund record to a comanda, adds its amount to ValorEstornadoTotal and writes an
        /// ESTORNO audit entry. Nothing happens when both the identifier and the refund's VendaId
        /// are blank, or when no comanda matches.
        /// </summary>
        public void RegistrarEstornoComanda(string identificadorOuId, EstornoRegistroDto estorno)
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(identificadorOuId) && string.IsNullOrWhiteSpace(estorno.VendaId)) return;

                // A comanda matches by VendaId ignoring case, or when identificadorOuId contains
                // its ComandaId (with or without a leading "#") or "#" + Id. History is newest
                // first, so the most recent match wins.
                var comanda = _historicoComandas.FirstOrDefault(c => 
                    (!string.IsNullOrWhiteSpace(c.VendaId) && c.VendaId.Equals(estorno.VendaId, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(identificadorOuId) && (
                        identificadorOuId.Contains("#" + c.ComandaId, StringComparison.OrdinalIgnoreCase) || 
                        identificadorOuId.Contains("#" + c.Id, StringComparison.OrdinalIgnoreCase) ||
                        identificadorOuId.Contains(c.ComandaId, StringComparison.OrdinalIgnoreCase)
                    ))
                );

                if (comanda == null) return;

                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var novaAuditoria = new List<AuditoriaComandaDto>(comanda.Auditoria)
                {
                    new AuditoriaComandaDto(
                        agora,
                        "ESTORNO",
                        estorno.AutorizadoPorNome + " (" + estorno.AutorizadoPorPerfil + ")",
                        estorno.Motivo,
                        $"Estorno {estorno.Tipo} de R$ {estorno.ValorEstornado:F2} via {estorno.FormaEstorno} (Origem: {estorno.FormaOriginal}). Saldo remanescente: R$ {estorno.SaldoRemanescenteVenda:F2}"
                    )
                };

                // Estornos may be null, for example when absent from the file, so a new list is
                // started in that case.
                var estornosAtualizados = comanda.Estornos != null 
                    ? new List<EstornoRegistroDto>(comanda.Estornos) 
                    : new List<EstornoRegistroDto>();
                
                estornosAtualizados.Add(estorno);

                // Running total: 30.00 already refunded plus a refund of 12.50 gives 42.50.
                var valorTotalEstornado = comanda.ValorEstornadoTotal + estorno.ValorEstornado;

                var comandaAtualizada = comanda with
                {
                    Auditoria = novaAuditoria,
                    Estornos = estornosAtualizados,
                    ValorEstornadoTotal = valorTotalEstornado
                };

                SincronizarHistoricoComanda(comandaAtualizada);
                PersistirDados();
            }
        }

        // Overload para compatibilidade retroativa
        public void FinalizarComanda(string comandaId, PagamentoRegistroDto pagamento, string? chaveFiscal = null, string? protocoloFiscal = null, bool contingencia = false)
        {
            // Wraps the single payment in a list and passes no VendaId, so the comanda's VendaId
            // is set to null on this path.
            FinalizarComanda(comandaId, new List<PagamentoRegistroDto> { pagamento }, chaveFiscal, protocoloFiscal, contingencia, null);
        }

        /// <summary>
        /// Adds one payment to a comanda that is not LIQUIDADA or CANCELADA and subtracts it from
        /// SaldoRestante. The comanda becomes LIQUIDADA when 0.01 or less remains, otherwise
        /// PARCIAL. A LIQUIDADA result frees its table, and a PARCIAL one refreshes the table's
        /// copy.
        /// </summary>
        public (bool Success, ComandaDto? Comanda, string? ErrorMessage) RegistrarPagamentoParcial(
            string comandaId,
            PagamentoRegistroDto pagamento)
        {
            lock (_lock)
            {
                var comanda = _historicoComandas.FirstOrDefault(c =>
                    c.ComandaId.Equals(comandaId, StringComparison.OrdinalIgnoreCase) ||
                    c.Id.Equals(comandaId, StringComparison.OrdinalIgnoreCase));

                if (comanda == null)
                {
                    return (false, null, "Comanda não encontrada.");
                }

                if (comanda.Status is "LIQUIDADA" or "CANCELADA")
                {
                    return (false, null, $"A comanda já está com status '{comanda.Status}'.");
                }

                if (pagamento.Valor <= 0)
                    return (false, null, "O valor do pagamento deve ser maior que zero.");

                var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var todosPagamentos = new List<PagamentoRegistroDto>(comanda.PagamentosRegistrados) { pagamento };

                // Example: a balance of 50.00 with a payment of 49.995 leaves 0.005, within the
                // 0.01 tolerance, so LIQUIDADA; a payment of 60.00 floors the balance at 0. The
                // balance used is the one LancarRodada last computed.
                var novoSaldo = Math.Max(0, comanda.SaldoRestante - pagamento.Valor);
                var novoStatus = novoSaldo <= 0.01m ? "LIQUIDADA" : "PARCIAL";

                var novaAuditoria = new List<AuditoriaComandaDto>(comanda.Auditoria)
                {
                    new AuditoriaComandaDto(agora, "PAGAMENTO_PARCIAL", "Caixa", pagamento.Forma, $"Pagamento parcial de R$ {pagamento.Valor:F2} via {pagamento.Forma}. Saldo restante: R$ {novoSaldo:F2}")
                };

                var comandaAtualizada = comanda with
                {
                    Status = novoStatus,
                    SaldoRestante = novoSaldo,
                    PagamentosRegistrados = todosPagamentos,
                    Auditoria = novaAuditoria
                };

                SincronizarHistoricoComanda(comandaAtualizada);

                if (!string.IsNullOrEmpty(comanda.MesaId))
                {
                    var mesa = _mesas.FirstOrDefault(m => m.Id == comanda.MesaId);
                    if (mesa != null && mesa.ComandaAtiva?.ComandaId == comandaId)
                    {
                        var idx = _mesas.IndexOf(mesa);
                        _mesas[idx] = novoStatus == "LIQUIDADA"
                            ? mesa with { Status = "LIVRE", ComandaAtiva = null, ChamandoGarcom = false, AtendidoPor = null, AtendidoEm = null }
                            : mesa with { ComandaAtiva = comandaAtualizada };
                    }
                }

                PersistirDados();
                return (true, comandaAtualizada, null);
            }
        }

        /// <summary>
        /// Replaces the history entry with the same ComandaId (exact, case-sensitive match), or
        /// inserts a new one at the front, which keeps history newest first. The caller must hold
        /// _lock.
        /// </summary>
        private void SincronizarHistoricoComanda(ComandaDto comanda)
        {
            var idxHist = _historicoComandas.FindIndex(c => c.ComandaId == comanda.ComandaId);
            if (idxHist >= 0)
            {
                _historicoComandas[idxHist] = comanda;
            }
            else
            {
                _historicoComandas.Insert(0, comanda);
            }
        }

        /// <summary>
        /// The caller must hold _lock. Comandas without a MesaId, and tables now holding a
        /// different comanda, are skipped.
        /// </summary>
        private void AtualizarMesaSeAtiva(ComandaDto comanda)
        {
            if (string.IsNullOrEmpty(comanda.MesaId)) return;

            var mesa = _mesas.FirstOrDefault(m => m.Id == comanda.MesaId);
            if (mesa != null)
            {
                if (mesa.ComandaAtiva?.ComandaId == comanda.ComandaId)
                {
                    var idx = _mesas.IndexOf(mesa);
                    _mesas[idx] = mesa with { ComandaAtiva = comanda };
                }
            }
        }

        /// <summary>
        /// Seeds twelve tables: six in "Salão Principal" on the row at Y 100, and three in
        /// "Varanda" plus three in "Deck Externo" on the row at Y 250. Along each row X steps by
        /// 150, starting at 100. The area list is left as it is because the default list already
        /// has these names.
        /// </summary>
        private void InicializarMesasPadrao()
        {
            _mesas.Clear();

            // Mapeamento de posições alinhadas à grade escalonada de 50px (X de 0 a 1100, Y de 0 a 600) do FloorPlanMap
            _mesas.Add(new MesaDto("M01", "1", "Mesa 01", 4, "Salão Principal", "LIVRE", 100, 100, "quadrada", 80, 80));
            // Positional arguments follow the same order as the named ones in
            // ConfigurarMesasIniciais: Id, Numero, Nome, capacity, area, status, X, Y, shape,
            // width, height.
            _mesas.Add(new MesaDto("M02", "2", "Mesa 02", 4, "Salão Principal", "LIVRE", 250, 100, "quadrada", 80, 80));
            _mesas.Add(new MesaDto("M03", "3", "Mesa 03", 4, "Salão Principal", "LIVRE", 400, 100, "redonda", 80, 80));
            _mesas.Add(new MesaDto("M04", "4", "Mesa 04", 4, "Salão Principal", "LIVRE", 550, 100, "redonda", 80, 80));
            // Six-seat tables are wider, at 110 by 80.
            _mesas.Add(new MesaDto("M05", "5", "Mesa 05", 6, "Salão Principal", "LIVRE", 700, 100, "retangular", 110, 80));
            _mesas.Add(new MesaDto("M06", "6", "Mesa 06", 6, "Salão Principal", "LIVRE", 850, 100, "retangular", 110, 80));

            _mesas.Add(new MesaDto("M07", "7", "Mesa 07", 2, "Varanda", "LIVRE", 100, 250, "redonda", 70, 70));
            _mesas.Add(new MesaDto("M08", "8", "Mesa 08", 2, "Varanda", "LIVRE", 250, 250, "balcao", 70, 70));
            _mesas.Add(new MesaDto("M09", "9", "Mesa 09", 4, "Varanda", "LIVRE", 400, 250, "redonda", 80, 80));

            _mesas.Add(new MesaDto("M10", "10", "Mesa 10", 4, "Deck Externo", "LIVRE", 550, 250, "redonda", 80, 80));
            _mesas.Add(new MesaDto("M11", "11", "Mesa 11", 6, "Deck Externo", "LIVRE", 700, 250, "retangular", 110, 80));
            _mesas.Add(new MesaDto("M12", "12", "Mesa 12", 4, "Deck Externo", "LIVRE", 850, 250, "quadrada", 80, 80));
        }

        /// <summary>
        /// Reads the file through AtomicFileWriter.ReadAllTextSafe and fills each list from its own
        /// property. Blank text or missing properties keep the defaults. "ambientes" and "mesas"
        /// replace the defaults only when non-empty, while "historico_comandas" replaces history
        /// even when empty.
        /// </summary>
        private void CarregarDados()
        {
            try
            {
                var json = AtomicFileWriter.ReadAllTextSafe(_storagePath);
                if (string.IsNullOrWhiteSpace(json)) return;

                using var doc = JsonDocument.Parse(json);
                // Each section is deserialized on its own from its raw text, so an absent section
                // does not stop the others from loading.
                if (doc.RootElement.TryGetProperty("ambientes", out var ambsElem))
                {
                    var ambs = JsonSerializer.Deserialize<List<string>>(ambsElem.GetRawText());
                    if (ambs != null && ambs.Count > 0)
                    {
                        _ambientes.Clear();
                        _ambientes.AddRange(ambs);
                    }
                }

                if (doc.RootElement.TryGetProperty("mesas", out var mesasElem))
                {
                    var mesas = JsonSerializer.Deserialize<List<MesaDto>>(mesasElem.GetRawText());
                    if (mesas != null && mesas.Count > 0)
                    {
                        _mesas.Clear();
                        foreach (var m in mesas)
                        {
                            // Migração de Ambiente legado
                            var ambientFinal = m.Ambiente;
                            // The legacy area names "Principal" and "Superior" are mapped to
                            // current ones; any other name is kept as it is.
                            if (ambientFinal == "Principal") ambientFinal = "Salão Principal";
                            else if (ambientFinal == "Superior") ambientFinal = "Deck Externo";

                            // Migração de Coordenadas antigas (0-100) para escala de pixels (0-1100/0-600)
                            double migX = m.PosX;
                            double migY = m.PosY;

                            // Only values above 0 and up to 30 are read as percentages and snapped
                            // to a 50-pixel grid. For example, PosX 20 gives 0.2 × 1100 / 50 =
                            // 4.4, rounded to 4, so 200; PosY 25 gives 0.25 × 600 / 50 = 3, so
                            // 150.
                            if (m.PosX <= 30 && m.PosX > 0) // Haviam entre 10 e 30 (Coordenadas de grade percentual)
                            {
                                migX = Math.Round((m.PosX / 100) * 1100 / 50) * 50;
                            }

                            if (m.PosY <= 30 && m.PosY > 0)
                            {
                                migY = Math.Round((m.PosY / 100) * 600 / 50) * 50;
                            }

                            // Area and coordinates are applied with `with`, so every other stored
                            // field, including an active comanda, loads unchanged.
                            _mesas.Add(m with { Ambiente = ambientFinal, PosX = migX, PosY = migY });
                        }
                    }
                }

                if (doc.RootElement.TryGetProperty("historico_comandas", out var histElem))
                {
                    // History is replaced even by an empty list, unlike areas and tables.
                    var hist = JsonSerializer.Deserialize<List<ComandaDto>>(histElem.GetRawText());
                    if (hist != null)
                    {
                        _historicoComandas.Clear();
                        _historicoComandas.AddRange(hist);
                    }
                }
            }
            catch
            {
                // Arquivo ilegível não é tratado como vazio: o próximo salvamento apagaria mesas e histórico
                throw;
            }
        }

        /// <summary>
        /// Serializes an anonymous object, indented, whose property names (ambientes, mesas,
        /// historico_comandas) are the ones CarregarDados reads, and hands the text to
        /// AtomicFileWriter.WriteAllTextAtomic. Mutating public methods call it inside the lock,
        /// after the in-memory change. When it throws, that change is already made in memory.
        /// </summary>
        private void PersistirDados()
        {
            try
            {
                var store = new
                {
                    ambientes = _ambientes,
                    mesas = _mesas,
                    historico_comandas = _historicoComandas
                };

                var json = JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true });
                AtomicFileWriter.WriteAllTextAtomic(_storagePath, json);
            }
            catch
            {
                // Falha de gravação chega ao chamador: a operação não foi salva
                throw;
            }
        }
    }
}
