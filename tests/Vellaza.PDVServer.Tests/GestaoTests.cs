/*
 * Tests the reports, users and sessions, and the stock feed through the HTTP API. The report tests
 * each build their own ServidorPdv in a fresh data directory, so totals count only the sales those
 * tests create. The user, login and stock tests share the class fixture and rely on the seeded
 * admin, caixa, garcom and contador accounts. Each test depends on the order of its own calls,
 * such as creating a user before logging in as that user, or acknowledging a sale before checking
 * the feed.
 */
using System.Net;
using System.Text.Json.Nodes;
using static Vellaza.PDVServer.Tests.Http;

namespace Vellaza.PDVServer.Tests;

/// <summary>J24 relatórios, J25 usuários e J26 integração de estoque.</summary>
public class GestaoTests(ServidorPdv servidor) : IClassFixture<ServidorPdv>, IAsyncLifetime
{
    private readonly HttpClient _api = servidor.Api;
    /// <summary>
    /// The local date is taken once when the type loads. The fiscal-mode queries use it as both
    /// start and end, so sales made during the test fall inside the window.
    /// </summary>
    private static readonly string Hoje = DateTime.Now.ToString("yyyy-MM-dd");

    public Task InitializeAsync() => servidor.ConcluirSetup();
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// It is static and takes the client as a parameter, so the same call works against the fresh
    /// servers of the report tests; cash payment, no note.
    /// </summary>
    private static Task<JsonNode> VendaBalcao(HttpClient api, params object[] itens) =>
        api.Ok(Post, "/api/v1/vendas/balcao", new { identificador = "Balcão", forma_pagamento = "DINHEIRO", emitir_nfce = false, itens });

    [Fact]
    public async Task J24_relatorios_de_vendas_motoboys_taxa_de_servico_e_produtos()
    {
        // A separate server with its own data directory keeps sales left by other tests out of the
        // totals; await using disposes it at the end.
        await using var limpo = new ServidorPdv();
        // InitializeAsync must come first because it creates Api and points the printers at the
        // loopback port.
        await limpo.InitializeAsync();
        await limpo.ConcluirSetup();
        var api = limpo.Api;
        // Counter sale of 2 × 25 = 50.
        await VendaBalcao(api, Item("REL-01", "Quiche de Alho-Poró", 2, 25m));
        // A table sale of 100 that carries a service charge, closed on credit.
        var comanda = Texto((await api.Ok(Post, "/api/v1/mesas/M01/abrir", new { clienteNome = "Ana", pessoas = 2, garcom = "Carlos" }))["comanda_id"]);
        await api.Ok(Post, $"/api/v1/comandas/{comanda}/rodadas", new { garcom = "Carlos", itens = new[] { Item("REL-02", "Risoto de Camarão", 1, 100m) } });
        await api.Ok(Post, "/api/v1/mesas/M01/fechar", new { forma_pagamento = "CREDITO" });
        // Courier with a daily rate of 40, assigned to the delivery when it goes out.
        var entregador = Texto((await api.Ok(Post, "/api/v1/delivery/entregadores", new { nome = "Davi", telefone = "2490000", valor_diaria = 40m }))["id"]);
        var pedido = Texto((await api.Ok(Post, "/api/v1/delivery/pedidos", new
        {
            cliente_nome = "Eva", cliente_telefone = "24", endereco = new { logradouro = "Rua A", numero = "1", bairro = "Centro" },
            itens = new[] { Item("REL-03", "Torta", 1, 30m) }
        }))["id"]);
        await api.Ok(Put, $"/api/v1/delivery/pedidos/{pedido}/status", new { status = "ROTA", entregador_id = entregador });
        await api.Ok(Put, $"/api/v1/delivery/pedidos/{pedido}/status", new { status = "ENTREGUE" });
        var periodo = $"inicio={Hoje}&fim={Hoje}&modo=fiscal";

        var vendas = await api.Ok(Get, $"/api/v1/relatorios/vendas?{periodo}");
        // Two sales, counter and table; the 30 delivery order is not among them. 160 is 50 + 100 +
        // 10 service charge on the table.
        Assert.Equal(2, vendas["quantidade_vendas"]!.GetValue<int>());
        Assert.Equal(160m, Valor(vendas["faturamento_liquido"]));
        // Only the mesa and balcao channels appear, in that order.
        Assert.Equal(["mesa", "balcao"], vendas["canais"]!.AsArray().Select(c => Texto(c!["canal"])));

        var taxa = await api.Ok(Get, $"/api/v1/relatorios/taxa-servico?{periodo}");
        // 10 is 10% of the table's 100, and the counter sale adds nothing. The waiter who launched
        // the round heads the list.
        Assert.Equal(10m, Valor(taxa["total_arrecadado"]));
        Assert.Equal("Carlos", Texto(taxa["atendentes"]![0]!["atendente"]));

        var motoboys = await api.Ok(Get, $"/api/v1/relatorios/motoboys?{periodo}");
        // The courier is found by the id returned at creation, since the report may list others.
        var davi = motoboys["entregadores"]!.AsArray().First(e => Texto(e!["entregador_id"]) == entregador)!;
        Assert.Equal(1, davi["total_entregas"]!.GetValue<int>());
        Assert.Equal(40m + 6m, Valor(davi["total_repassar"]));   // diária + taxa de entrega do Centro
        // The totals across all couriers count one delivery and one daily rate.
        Assert.Equal((1, 40m), (motoboys["total_entregas"]!.GetValue<int>(), Valor(motoboys["total_diarias"])));

        var produtos = await api.Ok(Get, $"/api/v1/relatorios/produtos?{periodo}");
        // The 3 units are the 2 quiches plus 1 risotto; the delivered pie is not counted. The
        // risotto leads the ranking with one unit against the quiche's two, so the ranking is not
        // by quantity alone.
        Assert.Equal(3m, Valor(produtos["total_itens_vendidos"]));
        Assert.Equal("Risoto de Camarão", Texto(produtos["ranking_mais_vendidos"]![0]!["nome"]));
    }

    [Fact]
    public async Task Janelas_operacional_e_fiscal_e_curva_abc()
    {
        // A fresh server on which setup is never called; the sale is accepted anyway.
        await using var limpo = new ServidorPdv();
        await limpo.InitializeAsync();
        // Line totals of 800, 150 and 50 out of 1000 are expected to fall into classes A, B and C.
        await VendaBalcao(limpo.Api, Item("ABC-A", "Costela no Bafo", 4, 200m), Item("ABC-B", "Vinho Tinto", 1, 150m), Item("ABC-C", "Café", 10, 5m));

        // In fiscal mode the window runs from midnight of the start day to 23:59:59 of the end
        // day.
        var fiscal = await limpo.Api.Ok(Get, "/api/v1/relatorios/vendas?inicio=2026-03-10&fim=2026-03-11&modo=fiscal");
        Assert.Equal(("2026-03-10 00:00:00", "2026-03-11 23:59:59"), (Texto(fiscal["periodo_inicio"]), Texto(fiscal["periodo_fim"])));
        // Without a mode, the operational window starts at 06:00 on the start day and ends at
        // 05:59:59 on the day after the end day.
        var operacional = await limpo.Api.Ok(Get, "/api/v1/relatorios/vendas?inicio=2026-03-10&fim=2026-03-11");
        Assert.Equal(("2026-03-10 06:00:00", "2026-03-12 05:59:59"), (Texto(operacional["periodo_inicio"]), Texto(operacional["periodo_fim"])));

        var produtos = (await limpo.Api.Ok(Get, $"/api/v1/relatorios/produtos?inicio={Hoje}&fim={Hoje}&modo=fiscal"))["produtos"]!.AsArray();
        string Classe(string nome) => Texto(produtos.First(p => Texto(p!["nome"]) == nome)!["classificacao_abc"]);
        Assert.Equal(["A", "B", "C"], new[] { "Costela no Bafo", "Vinho Tinto", "Café" }.Select(Classe));
    }

    [Fact]
    public async Task J25_login_sessao_supervisor_e_cadastro_de_usuarios()
    {
        // The admin signs in with the PIN field rather than a password, and the install default
        // forces a password change.
        var login = await _api.Ok(Post, "/api/v1/auth/login", new { login = "admin", pin = "123456" });
        var admin = Texto(login["token"]);
        Assert.True(login["precisa_mudar_senha"]!.GetValue<bool>());   // senha padrão da instalação
        Assert.Equal("usr-admin-01", Texto((await _api.Ok(Get, "/api/v1/auth/me", token: admin))["id"]));
        // Without a bearer token the same call gives 401.
        await _api.Falha(Get, "/api/v1/auth/me", esperado: HttpStatusCode.Unauthorized);
        await _api.Falha(Post, "/api/v1/auth/login", new { login = "admin", pin = "1234" }, HttpStatusCode.Unauthorized);   // só o que está gravado vale
        // This password is refused for the contador account.
        await _api.Falha(Post, "/api/v1/auth/login", new { login = "contador", senha = "contador2026" }, HttpStatusCode.Unauthorized);

        // The supervisor check accepts the admin PIN. A wrong PIN, or a senha field sent instead
        // of pin, gets 401; Pedir is used here because only the status matters.
        Assert.True((await _api.Ok(Post, "/api/v1/auth/supervisor", new { pin = "123456" }))["autorizado"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.Unauthorized, (await _api.Pedir(Post, "/api/v1/auth/supervisor", new { pin = "2222" })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _api.Pedir(Post, "/api/v1/auth/supervisor", new { senha = "admin123" })).Status);

        // Creating or listing users without a token gives 401.
        await _api.Falha(Post, "/api/v1/usuarios", new { nome = "Intruso", login = "intruso", perfil = "admin", senha = "x" }, HttpStatusCode.Unauthorized);
        await _api.Falha(Get, "/api/v1/usuarios", esperado: HttpStatusCode.Unauthorized);
        // The user is created with a capitalized login and later signs in with it in lower case,
        // so logins are compared without regard to case.
        var rita = await _api.Ok(Post, "/api/v1/usuarios", new { nome = "Rita", login = "Rita", perfil = "garcom", pin = "4321", senha = "rita2026" }, admin);
        var id = Texto(rita["id"]);
        // A caixa session may not read a user record and gets 403.
        await _api.Falha(Get, $"/api/v1/usuarios/{id}", esperado: HttpStatusCode.Forbidden, token: await servidor.Login("caixa", "caixa123"));
        var sessaoRita = await _api.Ok(Post, "/api/v1/auth/login", new { login = "rita", senha = "rita2026" });
        // A newly created user must change the password on first login.
        Assert.True(sessaoRita["precisa_mudar_senha"]!.GetValue<bool>());
        // First access only lets a session change its own user's password; aiming it at the admin
        // gives 401.
        await _api.Falha(Post, "/api/v1/auth/primeiro-acesso", new { usuario_id = "usr-admin-01", nova_senha = "tomada" }, HttpStatusCode.Unauthorized, Texto(sessaoRita["token"]));
        await _api.Ok(Post, "/api/v1/auth/primeiro-acesso", new { usuario_id = id, nova_senha = "nova-senha" }, Texto(sessaoRita["token"]));
        var nova = await _api.Ok(Post, "/api/v1/auth/login", new { login = "rita", senha = "nova-senha" });
        // After the change the flag is cleared.
        Assert.False(nova["precisa_mudar_senha"]!.GetValue<bool>());

        // The admin can change the profile, given here in upper case, and set a password; the
        // CAIXA profile grants caixa.fechamento.
        var caixa = await _api.Ok(Put, $"/api/v1/usuarios/{id}", new { nome = "Rita Souza", login = "rita", perfil = "CAIXA", nova_senha = "trocada-pelo-admin" }, admin);
        Assert.Contains("caixa.fechamento", caixa["permissoes"]!.AsArray().Select(p => Texto(p)));
        // The public listing needs no token and shows the active user.
        Assert.Contains((await _api.Ok(Get, "/api/v1/usuarios/publico")).AsArray(), u => Texto(u!["id"]) == id);
        await _api.Falha(Get, "/api/v1/auth/me", esperado: HttpStatusCode.Unauthorized, token: Texto(nova["token"]));   // senha trocada: sessão antiga cai
        // Only the password that the admin set now works.
        var ativa = await servidor.Login("rita", "trocada-pelo-admin");

        // Deleting deactivates the user. The live session stops working, and the record stays with
        // ativo false. The user leaves the public list but stays in the admin list.
        await _api.Ok(Delete, $"/api/v1/usuarios/{id}", token: admin);
        await _api.Falha(Get, "/api/v1/auth/me", esperado: HttpStatusCode.Unauthorized, token: ativa);
        Assert.False((await _api.Ok(Get, $"/api/v1/usuarios/{id}", token: admin))["ativo"]!.GetValue<bool>());
        Assert.DoesNotContain((await _api.Ok(Get, "/api/v1/usuarios/publico")).AsArray(), u => Texto(u!["id"]) == id);
        Assert.Contains((await _api.Ok(Get, "/api/v1/usuarios", token: admin)).AsArray(), u => Texto(u!["id"]) == id);
        // An unknown id gives 404.
        await _api.Falha(Get, "/api/v1/usuarios/usr-nao-existe", esperado: HttpStatusCode.NotFound, token: admin);
    }

    [Fact]
    public async Task Login_bloqueia_apos_5_falhas_e_senha_de_primeiro_acesso_exige_4_caracteres()
    {
        // Each of the first four wrong passwords reports the attempts left: 4, 3, 2 and then 1.
        for (var i = 1; i <= 4; i++)
            Assert.Equal(5 - i, (await _api.Pedir(Post, "/api/v1/auth/login", new { login = "garcom", senha = "errada" })).Corpo!["tentativas_restantes"]!.GetValue<int>());
        // The fifth failure answers 401 with bloqueado set.
        var (status, bloqueio) = await _api.Pedir(Post, "/api/v1/auth/login", new { login = "garcom", senha = "errada" });
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.True(bloqueio!["bloqueado"]!.GetValue<bool>());
        // Once the account is blocked, even the correct password is refused as blocked.
        Assert.True((await _api.Pedir(Post, "/api/v1/auth/login", new { login = "garcom", senha = "garcom123" })).Corpo!["bloqueado"]!.GetValue<bool>());

        for (var i = 1; i <= 5; i++)   // o mesmo usuário por id, com o campo login trocado a cada tentativa
            await _api.Pedir(Post, "/api/v1/auth/login", new { usuario_id = "usr-contador-01", login = $"outro{i}", senha = "errada" });
        // The count follows usuario_id, so after five failures under varying login text the
        // account is blocked.
        Assert.True((await _api.Pedir(Post, "/api/v1/auth/login", new { usuario_id = "usr-contador-01", senha = "contador123" })).Corpo!["bloqueado"]!.GetValue<bool>());

        var caixa = await servidor.Login("caixa", "caixa123");
        // "abc" has 3 characters, under the 4-character minimum, so first access fails with 400.
        Assert.Contains("pelo menos 4", await _api.Falha(Post, "/api/v1/auth/primeiro-acesso", new { usuario_id = "usr-caixa-01", nova_senha = "abc" }, token: caixa));
    }

    [Fact]
    public async Task J26_feed_de_estoque_e_confirmacao_de_baixa()
    {
        // Two item lines, one of them sold by weight (0.45 at 89.90).
        var venda = Texto((await VendaBalcao(_api, Item("PROD-PRATO-01", "Picanha", 2, 68.90m), Item("PROD-QUILO-BUFFET", "Buffet", 0.45m, 89.90m)))["id"]);
        var evento = (await _api.Ok(Get, "/api/v1/estoque/feed")).AsArray().First(e => Texto(e!["venda_id"]) == venda)!;
        Assert.Equal("PENDENTE", Texto(evento["status_baixa"]));
        // total_itens counts lines, so it is 2 and not the 2.45 units.
        Assert.Equal(2, evento["total_itens"]!.GetValue<int>());

        // An external system acknowledges the deduction with its own protocol.
        var ack = await _api.Ok(Post, "/api/v1/estoque/ack", new { venda_id = venda, sistema_externo_nome = "ERP Bling", protocolo_baixa_erp = "BX-77" });
        Assert.True(ack["sucesso"]!.GetValue<bool>());
        var deduzido = (await _api.Ok(Get, "/api/v1/estoque/eventos?status=DEDUZIDO")).AsArray().First(e => Texto(e!["venda_id"]) == venda)!;
        Assert.Equal("BX-77", Texto(deduzido["protocolo_baixa_erp"]));
        // After the acknowledgement the sale is DEDUZIDO with that protocol and no longer appears
        // in the pending feed.
        Assert.DoesNotContain((await _api.Ok(Get, "/api/v1/estoque/feed")).AsArray(), e => Texto(e!["venda_id"]) == venda);

        // Acknowledging an unknown sale fails with 400 and says it was not found.
        Assert.Contains("não localizada", await _api.Falha(Post, "/api/v1/estoque/ack", new { venda_id = "VND-NAO-EXISTE", sistema_externo_nome = "ERP Bling" }));
    }
}
