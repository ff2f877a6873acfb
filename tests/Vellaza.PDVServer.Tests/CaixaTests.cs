/*
 * Exercises refunds and cash-register closing on one shared server. Sales are posted as counter
 * sales. Refunds are then posted against their ids, authorized by a login token or a supervisor
 * PIN. Closings compare money counted per payment type against the server's own summary. The
 * closing tests read that summary first and build their counts from it, so they hold even when
 * other tests in the class have already added sales.
 */
using System.Net;
using System.Text.Json.Nodes;
using static Vellaza.PDVServer.Tests.Http;

namespace Vellaza.PDVServer.Tests;

/// <summary>J18 estornos e J19 fechamento de caixa, com as regras de alçada, saldo e diagnóstico de divergências.</summary>
public class CaixaTests(ServidorPdv servidor) : IClassFixture<ServidorPdv>, IAsyncLifetime
{
    private readonly HttpClient _api = servidor.Api;

    /// <summary>
    /// This runs before every test, so store setup is done before any sale is posted.
    /// </summary>
    public Task InitializeAsync() => servidor.ConcluirSetup();
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Posts a counter sale for register Caixa 1 without NFC-e and returns the sale id that refunds
    /// work on.
    /// </summary>
    private async Task<string> Venda(string forma, params object[] itens) =>
        Texto((await _api.Ok(Post, "/api/v1/vendas/balcao", new { identificador = "Caixa 1", forma_pagamento = forma, emitir_nfce = false, itens }))["id"]);

    /// <summary>
    /// Builds a partial cash refund. pin stays null unless a test wants supervisor PIN
    /// authorization instead of a login token.
    /// </summary>
    private static object Estorno(decimal valor, string motivo = "Item lançado em duplicidade", string? pin = null) => new
    {
        tipo = "PARCIAL", valor, forma_original = "DINHEIRO", forma_estorno = "DINHEIRO", chave_pix_comprovante = "", motivo, supervisor_pin = pin
    };

    [Fact]
    public async Task J18_estorno_autorizado_por_login_ou_pin_de_supervisor_com_comprovante()
    {
        // The sale totals 68.90 + 2 × 5.55 = 80.00. Refunding 30.00 under the admin login leaves
        // 50.00 and the status PARCIALMENTE_ESTORNADA.
        var venda = await Venda("DINHEIRO", Item("PROD-PRATO-01", "Picanha", 1, 68.90m), Item("PROD-BEB-05", "Água", 2, 5.55m));
        var admin = await servidor.Login("admin", "123456");

        var r = await _api.Ok(Post, $"/api/v1/vendas/{venda}/estornos", Estorno(30m), admin);
        Assert.Equal("PARCIALMENTE_ESTORNADA", Texto(r["venda"]!["status_venda"]));
        Assert.Equal(50m, Valor(r["estorno"]!["saldo_remanescente_venda"]));
        Assert.Equal("Administrador Geral", Texto(r["estorno"]!["autorizado_por_nome"]));

        // The remaining 50.00 is refunded with the PIN and no token, which closes the sale as
        // ESTORNADA_TOTAL. The refund is then listed, fetched and printed with its id and
        // register.
        var total = await _api.Ok(Post, $"/api/v1/vendas/{venda}/estornos", Estorno(50m, pin: "123456"));
        Assert.Equal("ESTORNADA_TOTAL", Texto(total["venda"]!["status_venda"]));

        var id = Texto(total["estorno"]!["id"]);
        Assert.Contains((await _api.Ok(Get, "/api/v1/estornos")).AsArray(), e => Texto(e!["id"]) == id);
        Assert.Equal(50m, Valor((await _api.Ok(Get, $"/api/v1/estornos/{id}"))["valor_estornado"]));
        var comprovante = Texto(await _api.Ok(Get, $"/api/v1/estornos/{id}/comprovante"));
        Assert.Contains($"ID: {id}", comprovante);
        Assert.Contains("(Caixa 1)", comprovante);
    }

    [Fact]
    public async Task Estorno_recusado_acima_do_saldo_sem_supervisor_ou_com_motivo_curto()
    {
        // On a 40.00 sale each call breaks one rule. 40.01 exceeds the balance, a cashier login
        // lacks the role, PIN 1111 is rejected, reason abc is too short, and an unknown sale
        // answers 404.
        var venda = await Venda("DINHEIRO", Item("PROD-BURGER-01", "Burger", 1, 40m));
        var caixa = await servidor.Login("caixa", "caixa123");

        Assert.Contains("excede o saldo", await _api.Falha(Post, $"/api/v1/vendas/{venda}/estornos", Estorno(40.01m, pin: "123456")));
        Assert.Contains("Gerente ou Administrador", await _api.Falha(Post, $"/api/v1/vendas/{venda}/estornos", Estorno(10m), token: caixa));
        Assert.Contains("Autorização recusada", await _api.Falha(Post, $"/api/v1/vendas/{venda}/estornos", Estorno(10m, pin: "1111")));
        Assert.Contains("motivo", await _api.Falha(Post, $"/api/v1/vendas/{venda}/estornos", Estorno(10m, "abc", "123456")));
        await _api.Falha(Post, "/api/v1/vendas/VND-NAO-EXISTE/estornos", Estorno(10m, pin: "123456"), HttpStatusCode.NotFound);
    }

    /// <summary>
    /// Counted cash is the system cash plus the 100.00 opening float. The machine and operator
    /// names carry &lt;, &gt; and &amp; so the receipt's HTML escaping can be checked.
    /// </summary>
    private static object Fechamento(decimal cartoes, decimal pixMaquina, decimal pixManual, decimal dinheiro) => new
    {
        data_hora_abertura = "", fundo_troco_inicial = 100m, dinheiro_contado = dinheiro + 100m, sangrias = 0m, pix_manual = pixManual,
        maquinas = new[] { new { id = "stone", nome = "Stone <Caixa 2>", total_cartoes = cartoes, total_pix_maquininha = pixMaquina } },
        observacoes = "Turno da noite", operador_id = "usr-caixa-01", operador_nome = "Ana & Bia", operador_perfil = "CAIXA"
    };

    [Fact]
    public async Task J19_resumo_diagnostico_e_fechamento_com_login()
    {
        await Venda("CREDITO", Item("PROD-PRATO-03", "Salmão", 1, 74.90m));
        await Venda("PIX", Item("PROD-BEB-06", "Suco", 2, 9.50m));
        var resumo = await _api.Ok(Get, "/api/v1/caixa/resumo");
        // The count is checked with >= 2 because earlier tests in this class may already have
        // posted sales to the same server.
        Assert.True(resumo["total_vendas_contagem"]!.GetValue<int>() >= 2);
        var (cartoes, pix, dinheiro) = (Valor(resumo["sistema_cartoes_total"]), Valor(resumo["sistema_pix_total"]), Valor(resumo["sistema_dinheiro_total"]));

        var diagnostico = await _api.Ok(Post, "/api/v1/caixa/diagnostico", Fechamento(cartoes, pix, 0m, dinheiro));
        Assert.Equal("BATEU", Texto(diagnostico["status"]));

        // Without a token the closing answers 401. The logged-in closing moves the PIX total from
        // the machine to manual PIX and still expects BATEU.
        Assert.Equal("Login necessário para fechar o caixa.", await _api.Falha(Post, "/api/v1/caixa/fechamentos", Fechamento(cartoes, pix, 0m, dinheiro), HttpStatusCode.Unauthorized));
        var caixa = await servidor.Login("caixa", "caixa123");
        var fechamento = await _api.Ok(Post, "/api/v1/caixa/fechamentos", Fechamento(cartoes, 0m, pix, dinheiro), caixa);
        Assert.Equal("BATEU", Texto(fechamento["status_fechamento"]));

        var id = Texto(fechamento["id"]);
        Assert.Contains((await _api.Ok(Get, "/api/v1/caixa/fechamentos")).AsArray(), f => Texto(f!["id"]) == id);
        Assert.Equal("Turno da noite", Texto((await _api.Ok(Get, $"/api/v1/caixa/fechamentos/{id}"))["observacoes"]));
        var recibo = Texto(await _api.Ok(Get, $"/api/v1/caixa/fechamentos/{id}/recibo"));
        Assert.Contains("FECHAMENTO DE CAIXA", recibo);
        Assert.Contains("Stone &lt;Caixa 2&gt; (Cartões)", recibo);   // nomes digitados saem como texto no HTML
        Assert.Contains("<strong>Operador:</strong> Ana &amp; Bia (CAIXA)", recibo);
    }

    [Fact]
    public async Task Diagnostico_aponta_quebra_sobra_e_troca_entre_cartao_e_pix()
    {
        await Venda("DEBITO", Item("PROD-BURGER-02", "Burger Duplo", 2, 42.50m));
        await Venda("PIX", Item("PROD-PRATO-02", "Frango", 1, 38.90m));
        await Venda("DINHEIRO", Item("PROD-ACOMP-02", "Batata Rústica", 1, 18m));
        var resumo = await _api.Ok(Get, "/api/v1/caixa/resumo");
        var (cartoes, pix, dinheiro) = (Valor(resumo["sistema_cartoes_total"]), Valor(resumo["sistema_pix_total"]), Valor(resumo["sistema_dinheiro_total"]));

        // Counting 10.00 less cash gives QUEBRA with a difference of -10.00, and counting 5.00
        // more gives SOBRA.
        var quebra = await _api.Ok(Post, "/api/v1/caixa/diagnostico", Fechamento(cartoes, pix, 0m, dinheiro - 10m));
        Assert.Equal("QUEBRA", Texto(quebra["status"]));
        Assert.Equal(-10m, Valor(quebra["diferenca_dinheiro"]));

        Assert.Equal("SOBRA", Texto((await _api.Ok(Post, "/api/v1/caixa/diagnostico", Fechamento(cartoes, pix, 0m, dinheiro + 5m)))["status"]));

        // Shifting 38.90 from PIX to cards keeps the overall total, so the status stays BATEU. A
        // diagnostic must still flag a possible swap between card and PIX.
        var troca = await _api.Ok(Post, "/api/v1/caixa/diagnostico", Fechamento(cartoes + 38.90m, pix - 38.90m, 0m, dinheiro));
        Assert.Equal("BATEU", Texto(troca["status"]));
        Assert.Contains(troca["diagnosticos"]!.AsArray(), d => Texto(d!["titulo"]).StartsWith("Possível Troca de Meio de Pagamento (Cartão sobrou e PIX faltou)"));
    }
}
