/*
 * Checks that storage failures come back as HTTP 500 rather than success and leave the stored data
 * as it was. For each data file, the first test starts a fresh server with that file holding
 * truncated JSON and sends one request that reaches it. The second test loads four stores first,
 * then replaces their files with directories before attempting writes. Each test uses its own
 * ServidorPdv and data directory, so the fixture-based tests are unaffected.
 */
using System.Net;
using static Vellaza.PDVServer.Tests.Http;

namespace Vellaza.PDVServer.Tests;

/// <summary>Arquivo de dados ilegível ou gravação que falha: o erro chega ao chamador e nada é sobrescrito.</summary>
public class PersistenciaTests
{
    /// <summary>
    /// Request bodies reused by both tests.
    /// </summary>
    private static readonly object Mesa = new { id = "X1", numero = "1", nome = "Mesa X", capacidade = 2, ambiente = "Salão Principal" };
    private static readonly object Venda = new { identificador = "Balcão", forma_pagamento = "DINHEIRO", emitir_nfce = false, itens = new[] { Item("PROD-BEB-05", "Água", 1, 5m) } };

    [Fact]
    public async Task Arquivo_ilegivel_no_boot_falha_o_servico_sem_sobrescrever_os_dados()
    {
        (string Arquivo, HttpMethod Metodo, string Url, object? Corpo)[] casos =
        [
            ("vellaza_catalog.json", Post, "/api/v1/catalog/categories", new { id = "massas", nome = "Massas", impressora_id = "imp_cozinha" }),
            ("vellaza_couriers.json", Get, "/api/v1/delivery/entregadores", null),
            ("vellaza_delivery_orders.json", Get, "/api/v1/delivery/pedidos", null),
            ("vellaza_tables_comandas.json", Post, "/api/v1/mesas", Mesa),
            ("vellaza_sales.json", Post, "/api/v1/vendas/balcao", Venda),
            ("vellaza_refund_audit.json", Post, "/api/v1/vendas/balcao", Venda),
            ("vellaza_fiscal_invoices.json", Post, "/api/v1/vendas/balcao", Venda),
            ("vellaza_cash_closings.json", Get, "/api/v1/caixa/resumo", null),
            ("users.json", Post, "/api/v1/auth/login", new { login = "admin", pin = "123456" }),
        ];
        foreach (var (arquivo, metodo, url, corpo) in casos)
        {
            // A new directory for each case, so only that one file is unreadable.
            var dir = Directory.CreateTempSubdirectory("vellaza_ilegivel_").FullName;
            var caminho = Path.Combine(dir, arquivo);
            await File.WriteAllTextAsync(caminho, "[{\"id\": \"registro gravado\", ");   // JSON truncado
            // await using disposes this server at the end of each iteration.
            await using var servidor = new ServidorPdv { DataDir = dir };
            await servidor.InitializeAsync();

            // The file name serves as the assertion message, showing which case failed.
            Assert.True((await servidor.Api.Pedir(metodo, url, corpo)).Status == HttpStatusCode.InternalServerError, arquivo);
            // The file must stay exactly as written.
            Assert.Equal("[{\"id\": \"registro gravado\", ", await File.ReadAllTextAsync(caminho));
        }
    }

    [Fact]
    public async Task Gravacao_que_falha_nao_e_respondida_como_sucesso()
    {
        await using var servidor = new ServidorPdv();
        await servidor.InitializeAsync();
        var api = servidor.Api;
        // The caixa session token is needed for the closing request.
        var caixa = await servidor.Login("caixa", "caixa123");
        // Reads each of the four stores before their files are replaced, so the later requests
        // fail on writing rather than on loading.
        foreach (var url in new[] { "/api/v1/mesas", "/api/v1/vendas", "/api/v1/caixa/fechamentos", "/api/v1/catalog/categories" })
            await api.Ok(Get, url);
        foreach (var arquivo in new[] { "vellaza_catalog.json", "vellaza_tables_comandas.json", "vellaza_sales.json", "vellaza_cash_closings.json" })
        {
            // The file is removed first because CreateDirectory fails where a file with that name
            // exists.
            File.Delete(Path.Combine(servidor.DataDir, arquivo));
            Directory.CreateDirectory(Path.Combine(servidor.DataDir, arquivo));   // o destino não aceita gravação
        }

        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Pedir(Post, "/api/v1/catalog/categories", new { id = "massas", nome = "Massas", impressora_id = "imp_cozinha" })).Status);
        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Pedir(Post, "/api/v1/mesas", Mesa)).Status);
        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Pedir(Post, "/api/v1/vendas/balcao", Venda)).Status);
        // A closing with all amounts at zero and no card machines.
        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Pedir(Post, "/api/v1/caixa/fechamentos", new
        {
            data_hora_abertura = "", fundo_troco_inicial = 0m, dinheiro_contado = 0m, sangrias = 0m, pix_manual = 0m, maquinas = Array.Empty<object>()
        }, caixa)).Status);
    }
}
