/*
 * Covers the store registration API on one shared server: initial setup, store configuration with
 * logo and delivery settings, catalog categories, products and photos, pizza options and pricing,
 * fiscal validation, and the floor plan. Tests post JSON through the Http helpers and then read it
 * back to check what was stored. Unlike the other classes, this one has no per-test setup hook. J1
 * performs setup itself through the API, and J4 calls ConcluirSetup before reading pizza options.
 */
using System.Net;
using System.Text.Json.Nodes;
using Vellaza.PDVServer.Security;
using static Vellaza.PDVServer.Tests.Http;

namespace Vellaza.PDVServer.Tests;

/// <summary>J1 setup, J2 configurações, J3 catálogo, J4 opções de cardápio, J5 validação fiscal, J6 mapa de salão.</summary>
public class CadastroTests(ServidorPdv servidor) : IClassFixture<ServidorPdv>
{
    /// <summary>
    /// There is one client from the class fixture, so catalog and config changes persist across the
    /// tests in this class.
    /// </summary>
    private readonly HttpClient _api = servidor.Api;

    [Fact]
    public async Task J1_setup_salva_a_empresa_cria_as_mesas_e_o_primeiro_produto()
    {
        // A setup with qtd_mesas 5 and a first product must yield five tables and a single catalog
        // product, whose preco comes back as preco_base 89.9.
        var config = await _api.Ok(Post, "/api/v1/setup", new
        {
            empresa = new { nome_fantasia = "Cantina da Praia", razao_social = "Cantina LTDA", cnpj_cpf = "11222333000181", telefone = "2499", cidade = "Paraty", uf = "RJ", bairro = "Centro" },
            modulos = new { usa_mesas = true, qtd_mesas = 5, usa_delivery = false, usa_balcao = true },
            primeiro_produto = new { nome = "Moqueca", categoria = "lanches", preco = 89.9m, unidade = "UN" }
        });

        Assert.True(config["primeiro_acesso_concluido"]!.GetValue<bool>());
        var salvo = await _api.Ok(Get, "/api/v1/config");
        Assert.Equal("Cantina da Praia", salvo["nome_fantasia"]!.GetValue<string>());
        Assert.Equal("Paraty", salvo["cidade"]!.GetValue<string>());
        Assert.Equal(5, (await _api.Ok(Get, "/api/v1/mesas")).AsArray().Count);
        var produtos = (await _api.Ok(Get, "/api/v1/catalog/products")).AsArray();
        Assert.Equal("Moqueca", Assert.Single(produtos)!["nome"]!.GetValue<string>());
        Assert.Equal(89.9m, produtos[0]!["preco_base"]!.GetValue<decimal>());
    }

    [Fact]
    public async Task J2_configuracoes_logo_e_delivery()
    {
        // The file exists in the data folder, but the config does not point to it yet, so the logo
        // endpoint still answers 404 with its message.
        var logo = Path.Combine(servidor.DataDir, "logo.png");
        await File.WriteAllBytesAsync(logo, [0x89, 0x50, 0x4E, 0x47]);
        Assert.Equal("Logo não encontrado.", await _api.Falha(Get, "/api/v1/config/logo", esperado: HttpStatusCode.NotFound));

        // The config makes a round trip: it is read, edited in place, and sent back whole with
        // PUT.
        var config = (JsonObject)await _api.Ok(Get, "/api/v1/config");
        config["logo_local_path"] = logo;
        config["telefone"] = "(24) 99999-0000";
        await _api.Ok(Put, "/api/v1/config", config);
        Assert.Equal("(24) 99999-0000", (await _api.Ok(Get, "/api/v1/config"))["telefone"]!.GetValue<string>());
        var (status, _) = await _api.Pedir(Get, "/api/v1/config/logo");
        Assert.Equal(HttpStatusCode.OK, status);
        // The saved vault file must not contain the machine's hardware id as plain text.
        Assert.DoesNotContain(HardwareFingerprint.ObterHardwareId(), await File.ReadAllTextAsync(Path.Combine(servidor.DataDir, "vellaza_store_config.vault")));

        config["logo_local_path"] = Path.Combine(Directory.CreateTempSubdirectory("vellaza_fora_").FullName, "logo.png");   // fora da pasta de dados
        await File.WriteAllBytesAsync(config["logo_local_path"]!.GetValue<string>(), [0x89, 0x50, 0x4E, 0x47]);
        await _api.Ok(Put, "/api/v1/config", config);
        // The config save succeeds and the file exists, yet the logo is still answered with 404.
        await _api.Falha(Get, "/api/v1/config/logo", esperado: HttpStatusCode.NotFound);

        // The delivery settings saved here also surface in the main config as pedido_minimo, and
        // the delivery reply carries a non-empty bairros list.
        await _api.Ok(Put, "/api/v1/config/delivery", new { taxa_entrega_padrao = 7.5m, pedido_minimo = 40m, tempo_medio_entrega_min = 55, regras_entrega = "Até 5 km" });
        var delivery = await _api.Ok(Get, "/api/v1/config/delivery");
        Assert.Equal(7.5m, delivery["taxa_entrega_padrao"]!.GetValue<decimal>());
        Assert.Equal(55, delivery["tempo_medio_entrega_min"]!.GetValue<int>());
        Assert.Equal("Até 5 km", delivery["regras_entrega"]!.GetValue<string>());
        Assert.Equal(40m, (await _api.Ok(Get, "/api/v1/config"))["pedido_minimo"]!.GetValue<decimal>());
        Assert.NotEmpty(delivery["bairros"]!.AsArray());
    }

    [Fact]
    public async Task J3_categorias_produtos_e_foto()
    {
        // The category points to a printer id. The two products filed under it make the categoria
        // filter return exactly two.
        await _api.Ok(Post, "/api/v1/catalog/categories", new { id = "massas", nome = "Massas", impressora_id = "imp_cozinha" });
        await _api.Ok(Post, "/api/v1/catalog/products", new { id = "PROD-MASSA-01", nome = "Talharim", categoria = "massas", preco_base = 42m });
        await _api.Ok(Post, "/api/v1/catalog/products", new { id = "PROD-MASSA-02", nome = "Nhoque", categoria = "massas", preco_base = 39m });

        Assert.Contains((await _api.Ok(Get, "/api/v1/catalog/categories")).AsArray(), c => c!["id"]!.GetValue<string>() == "massas");
        Assert.Equal(2, (await _api.Ok(Get, "/api/v1/catalog/products?categoria=massas")).AsArray().Count);
        Assert.Equal("Nhoque", (await _api.Ok(Get, "/api/v1/catalog/products/PROD-MASSA-02"))["nome"]!.GetValue<string>());
        await _api.Falha(Get, "/api/v1/catalog/products/NAO-EXISTE", esperado: HttpStatusCode.NotFound);

        var imagem = new byte[] { 1, 2, 3, 4, 5 };
        // The photo is sent as a data URL. Reading it back must give image/png and the same five
        // bytes, so the data URL prefix is not kept as part of the image.
        await _api.Ok(Post, "/api/v1/catalog/products/PROD-MASSA-01/photo", new { imagem_base64 = "data:image/png;base64," + Convert.ToBase64String(imagem), formato = "png" });
        var resp = await _api.GetAsync("/api/v1/catalog/products/PROD-MASSA-01/photo");
        Assert.Equal("image/png", resp.Content.Headers.ContentType!.MediaType);
        Assert.Equal(imagem, await resp.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task J4_opcoes_e_preco_da_pizza_pelo_sabor_mais_caro_ou_pela_media_mais_a_borda()
    {
        await servidor.ConcluirSetup();
        // After setup the catalog must offer six pizza flavours, four borders and a non-empty list
        // of sandwich extras.
        Assert.Equal(6, (await _api.Ok(Get, "/api/v1/catalog/pizza/sabores")).AsArray().Count);
        Assert.Equal(4, (await _api.Ok(Get, "/api/v1/catalog/pizza/bordas")).AsArray().Count);
        Assert.NotEmpty((await _api.Ok(Get, "/api/v1/catalog/opcoes"))["adicionais_sanduiche"]!.AsArray());

        var sabores = new[] { "SAB-02", "SAB-04" }; // 62,00 e 78,00; borda 9,00
        var maior = await _api.Ok(Post, "/api/v1/catalog/pizza/preco", new { saborIds = sabores, bordaId = "BORDA-01" });
        var media = await _api.Ok(Post, "/api/v1/catalog/pizza/preco", new { saborIds = sabores, bordaId = "BORDA-01", regraPizza = "media_ponderada" });

        // The default rule prices by the dearest flavour: 78.00 + 9.00 border = 87.00. With
        // media_ponderada it is (62.00 + 78.00) / 2 = 70.00, plus 9.00 = 79.00.
        Assert.Equal(87m, maior["preco"]!.GetValue<decimal>());
        Assert.Equal(79m, media["preco"]!.GetValue<decimal>());
    }

    [Fact]
    public async Task J5_validacao_fiscal_usa_o_regime_e_a_uf_da_loja()
    {
        // A CSOSN 400 product is judged by the store's own settings. With uf RJ it gives ALERTA,
        // and after crt is set to 3 the same product gives ERRO_IMPEDIMENTAL.
        await _api.Ok(Post, "/api/v1/catalog/products", new
        {
            id = "PROD-ISENTO", nome = "Água de coco", categoria = "bebidas", preco_base = 8m,
            fiscal = new { ncm = "20098990", cfop = "5102", csosn = "400" }
        });
        var config = (JsonObject)await _api.Ok(Get, "/api/v1/config");

        config["uf"] = "RJ";
        await _api.Ok(Put, "/api/v1/config", config);
        Assert.Equal("ALERTA", (await _api.Ok(Get, "/api/v1/catalog/products/PROD-ISENTO/validacao-fiscal"))["status"]!.GetValue<string>());

        config["crt"] = 3;
        await _api.Ok(Put, "/api/v1/config", config);
        var regimeNormal = await _api.Ok(Get, "/api/v1/catalog/products/PROD-ISENTO/validacao-fiscal");
        Assert.Equal("ERRO_IMPEDIMENTAL", regimeNormal["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task J6_ambientes_e_mesas_do_salao()
    {
        // Renaming Terraço keeps its place, so the list reads Salão then Rooftop. Renaming an
        // unknown room answers 404.
        await _api.Ok(Put, "/api/v1/mesas/ambientes", new { ambientes = new[] { "Salão", "Terraço" } });
        await _api.Ok(Post, "/api/v1/mesas/ambientes/renomear", new { nome_antigo = "Terraço", novo_nome = "Rooftop" });
        Assert.Equal(["Salão", "Rooftop"], (await _api.Ok(Get, "/api/v1/mesas/ambientes")).AsArray().Select(a => a!.GetValue<string>()));
        await _api.Falha(Post, "/api/v1/mesas/ambientes/renomear", new { nome_antigo = "Varanda", novo_nome = "X" }, HttpStatusCode.NotFound);

        await _api.Ok(Post, "/api/v1/mesas", new { id = "R1", numero = "101", nome = "Mesa 101", capacidade = 2, ambiente = "Rooftop" });
        await _api.Ok(Post, "/api/v1/mesas", new { id = "R2", numero = "102", nome = "Mesa 102", capacidade = 4, ambiente = "Rooftop" });
        // The layout update lists only R1. Both tables fall under Rooftop, and R2 answers 404 once
        // deleted.
        await _api.Ok(Put, "/api/v1/mesas/layout", new { posicoes = new[] { new { mesa_id = "R1", pos_x = 300.0, pos_y = 150.0 } } });

        var r1 = await _api.Ok(Get, "/api/v1/mesas/R1");
        Assert.Equal(300.0, r1["pos_x"]!.GetValue<double>());
        Assert.Equal(2, (await _api.Ok(Get, "/api/v1/mesas?ambiente=Rooftop")).AsArray().Count);

        await _api.Ok(Delete, "/api/v1/mesas/R2");
        await _api.Falha(Get, "/api/v1/mesas/R2", esperado: HttpStatusCode.NotFound);
    }
}
