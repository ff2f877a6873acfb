/*
 * Exercises the server's fiscal endpoints over HTTP: issuing NFC-e for counter sales, for closed
 * tabs and in batches, cancelling notes singly or in batch, rendering the DANFE, and the cases
 * where issuing is rejected or blocked. xUnit builds a new instance for each test but shares one
 * ServidorPdv per class, so notes and sales pile up across tests. InitializeAsync reruns setup and
 * sets ambiente back to 2 before each test. The two helpers create the sales and tabs whose access
 * key, protocol and ids later calls read back from the JSON replies.
 */
using System.Net;
using System.Text.Json.Nodes;
using static Vellaza.PDVServer.Tests.Http;

namespace Vellaza.PDVServer.Tests;

/// <summary>J15 emissão de NFC-e, J16 cancelamento, J17 DANFE; regras de rejeição, justificativa e bloqueio sem licença.</summary>
public class FiscalTests(ServidorPdv servidor) : IClassFixture<ServidorPdv>, IAsyncLifetime
{
    private readonly HttpClient _api = servidor.Api;

    public async Task InitializeAsync()
    {
        await servidor.ConcluirSetup();
        // Resets the value that the license test changes to 1 on the shared fixture; without this,
        // tests running after it would get their notes blocked.
        await servidor.AlterarConfig(c => c["ambiente"] = 2);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Posts a cash counter sale. With emitirNfce true the note is issued in the same request, and
    /// the reply carries fiscal_chave_acesso and fiscal_protocolo. With false the sale stays
    /// without a note for the batch endpoint.
    /// </summary>
    private Task<JsonNode> VendaBalcao(bool emitirNfce, params object[] itens) =>
        _api.Ok(Post, "/api/v1/vendas/balcao", new { identificador = "Balcão", forma_pagamento = "DINHEIRO", emitir_nfce = emitirNfce, itens });

    /// <summary>
    /// Opens a loose tab, adds every item in one round and closes it with PIX without issuing, so
    /// the note can be requested later through the tab or batch endpoints; returns the tab id.
    /// </summary>
    private async Task<string> ComandaFechada(params object[] itens)
    {
        var id = Texto((await _api.Ok(Post, "/api/v1/comandas/avulsa", new { clienteNome = "Lia", localizacao = "Deck", pulseira = "", garcom = "Carlos" }))["comanda_id"]);
        await _api.Ok(Post, $"/api/v1/comandas/{id}/rodadas", new { itens, garcom = "Carlos" });
        await _api.Ok(Post, $"/api/v1/comandas/{id}/fechar", new { forma_pagamento = "PIX", emitir_nfce = false });
        return id;
    }

    [Fact]
    public async Task J15_emite_nfce_da_venda_das_comandas_e_em_lote()
    {
        var venda = await VendaBalcao(true, Item("PROD-PRATO-02", "Filé de Frango Grelhado", 1, 38.90m), Item("PROD-BEB-05", "Água Mineral", 2, 5m));
        var chave = Texto(venda["fiscal_chave_acesso"]);
        // The new key must show up among the notes listed as authorized.
        Assert.Contains((await _api.Ok(Get, "/api/v1/fiscal/notas?status=AUTORIZADA")).AsArray(), n => Texto(n!["chave_acesso"]) == chave);
        // The XML must hold the authorization block and the very protocol number that the sale
        // reply returned.
        var xml = Texto(await _api.Ok(Get, $"/api/v1/fiscal/notas/{chave}/xml"));
        Assert.Contains("<protNFe", xml);
        Assert.Contains($"<nProt>{Texto(venda["fiscal_protocolo"])}</nProt>", xml);

        var comanda = await ComandaFechada(Item("PROD-BURGER-01", "Burger Smash", 2, 36.90m), Item("PROD-ACOMP-01", "Batata Frita", 1, 16m));
        var nfceComanda = await _api.Ok(Post, $"/api/v1/comandas/{comanda}/nfce");
        Assert.Equal("AUTORIZADA", Texto(nfceComanda["status"]));
        // After issuing, the tab itself records the same access key.
        Assert.Equal(Texto(nfceComanda["chave_acesso"]), Texto((await _api.Ok(Get, $"/api/v1/comandas/{comanda}"))["fiscal_chave_acesso"]));

        var outras = new[] { await ComandaFechada(Item("PROD-PRATO-03", "Salmão", 1, 74.90m)), await ComandaFechada(Item("PROD-BURGER-02", "Burger Duplo", 1, 42.50m)) };
        // Two tabs are sent in one call, and every result must come back authorized.
        var lote = (await _api.Ok(Post, "/api/v1/comandas/nfce/lote", new { comanda_ids = outras })).AsArray();
        Assert.All(lote, r => Assert.Equal("AUTORIZADA", Texto(r!["status"])));

        var semNota = new[] { await VendaBalcao(false, Item("PROD-BEB-06", "Suco de Laranja", 2, 9.50m)), await VendaBalcao(false, Item("PROD-PRATO-01", "Picanha", 1, 68.90m)) };
        // Sales created without a note are issued afterwards by id, and the reply counts both as
        // authorized.
        var loteVendas = await _api.Ok(Post, "/api/v1/fiscal/lote", new { venda_ids = semNota.Select(v => Texto(v["id"])) });
        Assert.Equal(2, loteVendas["total_autorizado"]!.GetValue<int>());
    }

    [Fact]
    public async Task J16_cancela_nota_e_lote_exigindo_justificativa_de_15_caracteres()
    {
        var notas = new List<JsonNode>();
        // Quantities 1, 2 and 3 give three distinct sales, each with its own note.
        for (var i = 0; i < 3; i++) notas.Add(await VendaBalcao(true, Item("PROD-BURGER-01", "Burger Smash", 1 + i, 36.90m)));
        string Chave(int i) => Texto(notas[i]["fiscal_chave_acesso"]);
        string Protocolo(int i) => Texto(notas[i]["fiscal_protocolo"]);

        // "Erro" has 4 characters, under the 15-character minimum, so the request fails with 400
        // and names the limit.
        Assert.Contains("15 caracteres", await _api.Falha(Post, $"/api/v1/fiscal/notas/{Chave(0)}/cancelar", new { protocolo = Protocolo(0), justificativa = "Erro" }));
        // This justification has 26 characters and is accepted.
        var cancelada = await _api.Ok(Post, $"/api/v1/fiscal/notas/{Chave(0)}/cancelar", new { protocolo = Protocolo(0), justificativa = "Cliente desistiu da compra" });
        Assert.StartsWith("CAN-", Texto(cancelada["protocolo_cancelamento"]));

        // The two remaining notes are cancelled together under one 34-character justification.
        var lote = await _api.Ok(Post, "/api/v1/fiscal/cancelamento-lote", new
        {
            itens = new[] { new { chave = Chave(1), protocolo = Protocolo(1) }, new { chave = Chave(2), protocolo = Protocolo(2) } },
            justificativa = "Lançamento em duplicidade no caixa"
        });
        Assert.Equal(2, lote["total_cancelado"]!.GetValue<int>());
        var canceladas = (await _api.Ok(Get, "/api/v1/fiscal/notas?status=CANCELADA")).AsArray().Select(n => Texto(n!["chave_acesso"])).ToHashSet();
        // The listing can also hold notes cancelled by earlier tests on the shared fixture, so it
        // only needs to include all three keys.
        Assert.Superset(new HashSet<string> { Chave(0), Chave(1), Chave(2) }, canceladas);
    }

    [Fact]
    public async Task J17_danfe_da_venda_autorizada()
    {
        var venda = await VendaBalcao(true, Item("PROD-PRATO-02", "Filé de Frango Grelhado", 1, 38.90m), Item("PROD-BEB-03", "Guaraná Antarctica", 1, 7.50m));

        // GetAsync is called directly because the test checks the Content-Type header, which Pedir
        // does not return.
        var resp = await _api.GetAsync($"/api/v1/vendas/{Texto(venda["id"])}/danfe");
        var html = await resp.Content.ReadAsStringAsync();

        Assert.Equal("text/html", resp.Content.Headers.ContentType!.MediaType);
        Assert.Contains("DANFE NFC-e", html);
        Assert.Contains("Frango Grelhado", html);
        Assert.Contains(Texto(venda["fiscal_protocolo"]), html);
        // Falha reads mensagem from the body, so the 404 for an unknown sale has to come back as
        // JSON.
        await _api.Falha(Get, "/api/v1/vendas/VND-NAO-EXISTE/danfe", esperado: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Vendas_simultaneas_recebem_codigo_e_numero_de_nfce_distintos()
    {
        // Three sales are started together and race for the next sale code and note number.
        var vendas = await Task.WhenAll(Enumerable.Range(1, 3).Select(i => VendaBalcao(true, Item("PROD-BURGER-01", "Burger Smash", i, 36.90m))));

        Assert.Equal(3, vendas.Select(v => Texto(v["codigo_venda"])).Distinct().Count());
        // In the 44-digit access key, offset 25 skips the state (2), year and month (4), CNPJ
        // (14), model (2) and series (3) digits, which leaves the 9-digit note number.
        Assert.Equal(3, vendas.Select(v => Texto(v["fiscal_chave_acesso"]).Substring(25, 9)).Distinct().Count());   // nNF dentro da chave
    }

    [Fact]
    public async Task Comanda_cujo_id_esta_no_identificador_de_outra_venda_nao_pega_essa_venda()
    {
        var comanda = Texto((await _api.Ok(Post, "/api/v1/comandas/avulsa", new { clienteNome = "Lia", localizacao = "Deck", pulseira = "", garcom = "Carlos" }))["comanda_id"]);
        await _api.Ok(Post, $"/api/v1/comandas/{comanda}/rodadas", new { itens = new[] { Item("PROD-PRATO-03", "Salmão", 1, 74.90m) }, garcom = "Carlos" });
        // 82.39 is the 74.90 round plus a 10% service charge of 7.49, so the tab is fully paid.
        await _api.Ok(Post, $"/api/v1/comandas/{comanda}/pagamentos", new { forma = "PIX", valor = 82.39m });
        // This sale's identifier starts with the tab id, so a lookup that matched by containment
        // would find it.
        var outra = await _api.Ok(Post, "/api/v1/vendas/balcao", new { identificador = comanda + "-2", forma_pagamento = "DINHEIRO", emitir_nfce = false, itens = new[] { Item("PROD-BEB-05", "Água", 1, 5m) } });

        await _api.Ok(Post, $"/api/v1/comandas/{comanda}/nfce");
        var vendaDaComanda = Texto((await _api.Ok(Get, $"/api/v1/comandas/{comanda}"))["venda_id"]);
        // Issuing the tab's note must attach it to the tab's own sale and leave the other sale
        // without a key.
        Assert.NotEqual(Texto(outra["id"]), vendaDaComanda);
        Assert.Null((await _api.Ok(Get, $"/api/v1/vendas/{Texto(outra["id"])}"))["fiscal_chave_acesso"]);

        // A partial refund addressed by the tab id must resolve to the same sale that the note
        // went to.
        var estorno = await _api.Ok(Post, $"/api/v1/vendas/{comanda}/estornos", new { tipo = "PARCIAL", valor = 10m, forma_original = "PIX", forma_estorno = "PIX", chave_pix_comprovante = "", motivo = "Prato trocado", supervisor_pin = "123456" });
        Assert.Equal(vendaDaComanda, Texto(estorno["estorno"]!["venda_id"]));
    }

    [Fact]
    public async Task Nfce_rejeitada_por_cnpj_invalido_ou_item_st_sem_cest()
    {
        // The document has only 10 digits. The sale is still accepted with 200, and only its
        // fiscal status is REJEITADA.
        var cpfCurto = await _api.Ok(Post, "/api/v1/vendas/balcao", new { identificador = "Balcão", forma_pagamento = "DINHEIRO", emitir_nfce = true, cpf_cnpj_cliente = "123.456.789-0", itens = new[] { Item("PROD-BURGER-01", "Burger", 1, 36.90m) } });
        Assert.Equal("REJEITADA", Texto(cpfCurto["fiscal_status"]));

        // Unlike Item, this item carries its own fiscal block with ncm, cfop and csosn but no
        // cest, and it has no preco_total or service-charge flag.
        var itemSt = new { id_item = "", tipo = "normal", produto_id = "PROD-BEB-01", nome = "Coca-Cola Zero", quantidade = 1, preco_unitario = 7.5m, fiscal = new { ncm = "22021000", cfop = "5405", csosn = "500" } };
        Assert.Contains("CEST", await _api.Falha(Post, $"/api/v1/comandas/{await ComandaFechada(itemSt)}/nfce"));

        // This CNPJ differs from the one sent by setup only in its two check digits, which makes
        // it invalid.
        await servidor.AlterarConfig(c => c["cnpj"] = "11222333000100");
        Assert.Contains("CNPJ do Emitente inválido", await _api.Falha(Post, $"/api/v1/comandas/{await ComandaFechada(Item("PROD-BURGER-01", "Burger", 1, 36.90m))}/nfce"));
    }

    [Fact]
    public async Task Em_producao_sem_licenca_a_emissao_e_bloqueada()
    {
        // Sets the production value; the next test's InitializeAsync sets it back to 2.
        await servidor.AlterarConfig(c => c["ambiente"] = 1);

        var venda = await VendaBalcao(true, Item("PROD-BURGER-01", "Burger Smash", 1, 36.90m));

        // In production without a license the sale itself still succeeds, marked BLOQUEIO_TRIAL
        // and not emitted, while the tab endpoint refuses with 400.
        Assert.Equal("BLOQUEIO_TRIAL", Texto(venda["fiscal_status"]));
        Assert.False(venda["fiscal_emitido"]!.GetValue<bool>());
        Assert.Contains("plano comercial", await _api.Falha(Post, $"/api/v1/comandas/{await ComandaFechada(Item("PROD-BURGER-01", "Burger", 1, 36.90m))}/nfce"));
    }
}
