/*
 * Drives the table-service HTTP API end to end against one server shared by every test in the
 * class. It covers opening and transferring tables, launching rounds, loose and scale comandas,
 * cancel and reopen, partial payments, closing into sales, and counter sales. Each test calls the
 * API through the Http helpers, reads fields from the JSON replies and checks totals worked out by
 * hand. Because the fixture's server and its data outlive each test, every test uses its own table
 * ids and wristband codes, so one test's open comanda never blocks another's.
 */
using System.Net;
using System.Text.Json.Nodes;
using static Vellaza.PDVServer.Tests.Http;

namespace Vellaza.PDVServer.Tests;

/// <summary>J7–J14: mesas, rodadas, comandas avulsas, balança, ciclo da comanda, pagamentos, fechamento e venda balcão.</summary>
public class AtendimentoTests(ServidorPdv servidor) : IClassFixture<ServidorPdv>, IAsyncLifetime
{
    private readonly HttpClient _api = servidor.Api;

    /// <summary>
    /// xUnit builds a new class instance per test, so this runs before every test and finishes
    /// store setup on the shared server before any table or sale call.
    /// </summary>
    public Task InitializeAsync() => servidor.ConcluirSetup();
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Opens the given table for a fixed customer and waiter and returns the new comanda_id, which
    /// later calls in the test address. The pulseira argument is optional.
    /// </summary>
    private async Task<string> AbrirMesa(string mesa, string? pulseira = null) =>
        Texto((await _api.Ok(Post, $"/api/v1/mesas/{mesa}/abrir", new { clienteNome = "Ana", pessoas = 2, garcom = "Carlos", pulseira }))["comanda_id"]);

    /// <summary>
    /// Posts one round of items for waiter Carlos and returns the comanda JSON the server sends
    /// back, which the asserts read totals from.
    /// </summary>
    private Task<JsonNode> LancarRodada(string comanda, params object[] itens) =>
        _api.Ok(Post, $"/api/v1/comandas/{comanda}/rodadas", new { itens, garcom = "Carlos" });

    [Fact]
    public async Task J7_abre_pede_a_conta_transfere_e_chama_o_garcom()
    {
        var comanda = await AbrirMesa("M01");
        Assert.StartsWith($"CMD-M01-{DateTime.Now:yyyyMMdd}-", comanda);   // o dia entra no id: a mesma hora de outro dia não repete
        Assert.Equal("OCUPADA", Texto((await _api.Ok(Get, "/api/v1/mesas/M01"))["status"]));

        // Asking for the bill moves the table to CONTA, but it still holds an open comanda, so a
        // second open on it is refused.
        Assert.Equal("CONTA", Texto((await _api.Ok(Post, "/api/v1/mesas/M01/conta"))["status"]));
        Assert.Contains("já possui uma comanda aberta", await _api.Falha(Post, "/api/v1/mesas/M01/abrir", new { clienteNome = "Zé", pessoas = 1, garcom = "Carlos" }));

        // The transfer moves the same comanda to M02 and frees M01; the follow-up reads check both
        // sides of the move.
        var transferida = await _api.Ok(Post, "/api/v1/mesas/M01/transferir", new { nova_mesa_id = "M02", motivo = "Sol", operador = "Carlos" });
        Assert.Equal("M02", Texto(transferida["mesa_id"]));
        Assert.Equal("LIVRE", Texto((await _api.Ok(Get, "/api/v1/mesas/M01"))["status"]));
        Assert.Equal(comanda, Texto((await _api.Ok(Get, "/api/v1/mesas/M02"))["comanda_ativa"]!["comanda_id"]));

        // Calling the waiter sets a flag. Posting again with cancelar and atendido_por clears it
        // and records who answered.
        Assert.True((await _api.Ok(Post, "/api/v1/mesas/chamar-garcom", new { mesa_id = "M02" }))["chamando_garcom"]!.GetValue<bool>());
        var atendida = await _api.Ok(Post, "/api/v1/mesas/chamar-garcom", new { mesa_id = "M02", cancelar = true, atendido_por = "Carlos" });
        Assert.False(atendida["chamando_garcom"]!.GetValue<bool>());
        Assert.Equal("Carlos", Texto(atendida["atendido_por"]));
    }

    [Fact]
    public async Task J8_rodada_soma_os_itens_e_a_taxa_de_servico_so_dos_itens_que_a_aplicam()
    {
        var comanda = await AbrirMesa("M03");
        // Burger 2 × 36.90 = 73.80, drinks 3 × 7.50 = 22.50 with no service fee, and fries 16.00,
        // so the subtotal is 112.30.
        await LancarRodada(comanda, Item("PROD-BURGER-01", "Burger Smash Bacon Vellaza", 2, 36.90m), Item("PROD-BEB-01", "Coca-Cola Zero 350ml", 3, 7.50m, taxaServico: false));
        var c = await LancarRodada(comanda, Item("PROD-ACOMP-01", "Porção de Batata Frita 150g", 1, 16m));

        Assert.Equal(2, c["rodadas"]!.AsArray().Count);
        Assert.Equal(3, c["itens"]!.AsArray().Count);
        Assert.Equal(112.30m, Valor(c["valores"]!["subtotal"]));
        Assert.Equal(8.98m, Valor(c["valores"]!["taxa_servico_opcional"]));   // 10% de 89,80
        // The total to pay is subtotal plus fee, 112.30 + 8.98 = 121.28. With no payment yet, the
        // remaining balance equals it.
        Assert.Equal(121.28m, Valor(c["valores"]!["total_a_pagar"]));
        Assert.Equal(121.28m, Valor(c["saldo_restante"]));
    }

    [Fact]
    public async Task J9_comanda_avulsa_vinculada_a_uma_mesa()
    {
        // A loose comanda starts with no table. Binding it to M04 afterward marks that table
        // occupied.
        var avulsa = await _api.Ok(Post, "/api/v1/comandas/avulsa", new { clienteNome = "Bia", localizacao = "Piscina", pulseira = "P-900", garcom = "Carlos" });
        Assert.Null(avulsa["mesa_id"]);

        var vinculada = await _api.Ok(Post, $"/api/v1/comandas/{Texto(avulsa["comanda_id"])}/vincular-mesa", new { mesaId = "M04", operador = "Carlos" });

        Assert.Equal("M04", Texto(vinculada["mesa_id"]));
        Assert.Equal("OCUPADA", Texto((await _api.Ok(Get, "/api/v1/mesas/M04"))["status"]));
    }

    [Fact]
    public async Task J10_pesagem_self_service_lanca_o_quilo_e_recusa_peso_zero()
    {
        // Two weighings on the same wristband land on one comanda as two per-kilo items: 0.512 ×
        // 89.90 = 46.0288, expected as 46.03, and 0.3 × 89.90 = 26.97.
        var c = await _api.Ok(Post, "/api/v1/comandas/balanca", new { pesoKg = 0.512m, precoQuilo = 89.90m, pulseira = "P-BAL", operador = "Balança 1" });
        c = await _api.Ok(Post, "/api/v1/comandas/balanca", new { pesoKg = 0.3m, precoQuilo = 89.90m, pulseira = "P-BAL", operador = "Balança 1" });

        Assert.Equal(2, c["itens"]!.AsArray().Count);
        Assert.Equal("PROD-QUILO-BUFFET", Texto(c["itens"]![0]!["produto_id"]));
        Assert.Equal(46.03m + 26.97m, Valor(c["valores"]!["subtotal"]));

        Assert.Contains("maior que zero", await _api.Falha(Post, "/api/v1/comandas/balanca", new { pesoKg = 0m, precoQuilo = 89.90m }));
    }

    [Fact]
    public async Task J11_cancela_reabre_lista_e_busca_a_comanda()
    {
        var comanda = await AbrirMesa("M05", "P-511");
        // The reason "erro" is too short, and the error names the 5-character minimum. A valid
        // reason then frees the table, lists the comanda under CANCELADA and blocks new rounds on
        // it.
        Assert.Contains("5 caracteres", await _api.Falha(Post, $"/api/v1/comandas/{comanda}/cancelar", new { operador = "Gerente", motivo = "erro" }));

        await _api.Ok(Post, $"/api/v1/comandas/{comanda}/cancelar", new { operador = "Gerente", motivo = "Cliente desistiu" });
        Assert.Equal("LIVRE", Texto((await _api.Ok(Get, "/api/v1/mesas/M05"))["status"]));
        Assert.Contains((await _api.Ok(Get, "/api/v1/comandas?status=CANCELADA")).AsArray(), c => Texto(c!["comanda_id"]) == comanda);
        Assert.Contains("CANCELADA", await _api.Falha(Post, $"/api/v1/comandas/{comanda}/rodadas", new { itens = new[] { Item("X", "Suco", 1, 9m) }, garcom = "Carlos" }));

        // Reopening returns the comanda to ABERTA. The lowercase search term p-511 must still find
        // wristband P-511 as the single unissued comanda.
        await _api.Ok(Post, $"/api/v1/comandas/{comanda}/reabrir", new { operador = "Gerente", motivo = "Voltou" });
        Assert.Equal("ABERTA", Texto((await _api.Ok(Get, $"/api/v1/comandas/{comanda}"))["status"]));
        Assert.Single((await _api.Ok(Get, "/api/v1/comandas?busca=p-511&fiscal_emitido=false")).AsArray());
        await _api.Falha(Get, "/api/v1/comandas/CMD-NAO-EXISTE", esperado: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task J12_pagamentos_parciais_ate_liquidar()
    {
        var comanda = await AbrirMesa("M06");
        // Two plates at 50.00 with the fee off make a 100.00 bill, so a 40.00 PIX payment leaves
        // 60.00 and the status PARCIAL.
        await LancarRodada(comanda, Item("PROD-PRATO-02", "Filé de Frango", 2, 50m, taxaServico: false));

        var parcial = await _api.Ok(Post, $"/api/v1/comandas/{comanda}/pagamentos", new { forma = "PIX", valor = 40m, pago_por = "Ana" });
        Assert.Equal("PARCIAL", Texto(parcial["status"]));
        Assert.Equal(60m, Valor(parcial["saldo_restante"]));

        // The second payment covers the balance exactly. The comanda becomes LIQUIDADA, the table
        // is freed, both payments stay recorded, and any further payment is refused.
        var quitada = await _api.Ok(Post, $"/api/v1/comandas/{comanda}/pagamentos", new { forma = "DINHEIRO", valor = 60m, pago_por = "Beto" });
        Assert.Equal("LIQUIDADA", Texto(quitada["status"]));
        Assert.Equal("LIVRE", Texto((await _api.Ok(Get, "/api/v1/mesas/M06"))["status"]));
        Assert.Equal(2, quitada["pagamentos_registrados"]!.AsArray().Count);
        Assert.Contains("LIQUIDADA", await _api.Falha(Post, $"/api/v1/comandas/{comanda}/pagamentos", new { forma = "PIX", valor = 1m }));
    }

    [Fact]
    public async Task J13_fecha_mesa_e_comanda_em_venda_com_pix()
    {
        var comanda = await AbrirMesa("M07");
        // Closing by PIX gives 68.90 + 2 × 5.00 = 78.90 plus a 10% fee of 7.89, for 86.79. The new
        // sale id is written back onto the comanda.
        await LancarRodada(comanda, Item("PROD-PRATO-01", "Picanha na Chapa", 1, 68.90m), Item("PROD-BEB-05", "Água Mineral", 2, 5m));

        var venda = await _api.Ok(Post, "/api/v1/mesas/M07/fechar", new { forma_pagamento = "PIX", emitir_nfce = false });
        Assert.Equal("mesa", Texto(venda["tipo"]));
        Assert.Equal(78.90m + 7.89m, Valor(venda["total_liquido"]));
        Assert.StartsWith("000201", Texto(venda["pix_copia_e_cola"]));
        Assert.Equal("LIVRE", Texto((await _api.Ok(Get, "/api/v1/mesas/M07"))["status"]));
        Assert.Equal(Texto(venda["id"]), Texto((await _api.Ok(Get, $"/api/v1/comandas/{comanda}"))["venda_id"]));

        var mesa12 = await AbrirMesa("M12");
        await LancarRodada(mesa12, Item("PROD-PRATO-03", "Salmão", 1, 74.90m));
        // Two close requests for one comanda are fired at once. Pedir is used so each reply's
        // status can be counted: exactly one may succeed, and exactly one sale may end with this
        // comanda's id.
        var fechamentos = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => _api.Pedir(Post, $"/api/v1/comandas/{mesa12}/fechar", new { forma_pagamento = "CREDITO", emitir_nfce = true })));
        Assert.Single(fechamentos, f => f.Status == HttpStatusCode.OK);   // pedidos simultâneos: uma venda só
        Assert.Single((await _api.Ok(Get, "/api/v1/vendas?limite=500")).AsArray(), v => Texto(v!["identificador"]).EndsWith(mesa12));

        // A loose comanda with an empty wristband costs 2 × 22.00 = 44.00 with the fee waived.
        // Paying with 100.00 cash gives 56.00 change, and closing it again is refused as
        // LIQUIDADA.
        var avulsa = Texto((await _api.Ok(Post, "/api/v1/comandas/avulsa", new { clienteNome = "Caio", localizacao = "Bar", pulseira = "", garcom = "Carlos" }))["comanda_id"]);
        await LancarRodada(avulsa, Item("PROD-DRINK-01", "Caipirinha", 2, 22m));
        var vendaAvulsa = await _api.Ok(Post, $"/api/v1/comandas/{avulsa}/fechar", new { forma_pagamento = "DINHEIRO", valor = 100m, isentar_taxa_servico = true });
        Assert.Equal(56m, Valor(vendaAvulsa["troco"]));
        Assert.Contains("LIQUIDADA", await _api.Falha(Post, $"/api/v1/comandas/{avulsa}/fechar", new { forma_pagamento = "DINHEIRO" }));
    }

    [Fact]
    public async Task J14_venda_balcao_listada_e_consultada()
    {
        // 42.50 + 7.50 = 50.00 minus a 2.00 discount gives 48.00, so 50.00 in cash leaves 2.00
        // change. With emitir_nfce false the fiscal status is NAO_SOLICITADA.
        var venda = await _api.Ok(Post, "/api/v1/vendas/balcao", new
        {
            identificador = "Balcão 1", forma_pagamento = "DINHEIRO", valor_recebido_dinheiro = 50m, desconto = 2m, emitir_nfce = false,
            itens = new[] { Item("PROD-BURGER-02", "Burger Duplo Cheddar Melt", 1, 42.50m), Item("PROD-BEB-03", "Guaraná", 1, 7.50m) }
        });

        Assert.Equal(48m, Valor(venda["total_liquido"]));
        Assert.Equal(2m, Valor(venda["troco"]));
        Assert.Equal("NAO_SOLICITADA", Texto(venda["fiscal_status"]));
        Assert.Contains((await _api.Ok(Get, "/api/v1/vendas?limite=10")).AsArray(), v => Texto(v!["id"]) == Texto(venda["id"]));
        Assert.Equal("Balcão 1", Texto((await _api.Ok(Get, $"/api/v1/vendas/{Texto(venda["codigo_venda"])}"))["identificador"]));
    }

    [Fact]
    public async Task Mesa_ocupada_pulseira_em_uso_e_transferencia_para_mesa_ocupada_sao_recusadas()
    {
        // M08 holds wristband P-800, M09 is occupied, and P-801 belongs to a loose comanda. Each
        // refusal below must name the conflicting wristband or the table state.
        await AbrirMesa("M08", "P-800");
        await AbrirMesa("M09");
        await _api.Ok(Post, "/api/v1/comandas/avulsa", new { clienteNome = "Lu", localizacao = "Piscina", pulseira = "P-801", garcom = "Carlos" });
        Assert.Contains("P-801", await _api.Falha(Post, "/api/v1/mesas/M10/abrir", new { clienteNome = "Zé", pessoas = 1, garcom = "Carlos", pulseira = "P-801" }));

        Assert.Contains("já possui uma comanda aberta", await _api.Falha(Post, "/api/v1/mesas/M08/abrir", new { clienteNome = "Zé", pessoas = 1, garcom = "Carlos" }));
        Assert.Contains("P-800", await _api.Falha(Post, "/api/v1/mesas/M10/abrir", new { clienteNome = "Zé", pessoas = 1, garcom = "Carlos", pulseira = "P-800" }));
        Assert.Contains("P-800", await _api.Falha(Post, "/api/v1/comandas/avulsa", new { clienteNome = "Zé", localizacao = "Deck", pulseira = "P-800", garcom = "Carlos" }));
        Assert.Contains("ocupada", await _api.Falha(Post, "/api/v1/mesas/M08/transferir", new { nova_mesa_id = "M09" }));
        Assert.Contains("não está ocupada", await _api.Falha(Post, "/api/v1/mesas/M11/conta"));
    }
}
