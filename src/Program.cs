using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Vellaza.PDVServer;
using Vellaza.PDVServer.Fiscal;
using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Printing;
using Vellaza.PDVServer.Security;
using Vellaza.PDVServer.Services;

var builder = WebApplication.CreateBuilder(args);

// Porta HTTP 5055 salvo --urls; diretório de dados pelo setting DataDirectory
var urls = builder.Configuration["urls"] ?? "http://*:5055";
builder.WebHost.UseUrls(urls);
var portaHttp = int.Parse(urls.Split(';')[0].Split(':').Last().TrimEnd('/'));
var dataDir = builder.Configuration["DataDirectory"] ?? Path.Combine(AppContext.BaseDirectory, "data");
Directory.CreateDirectory(dataDir);
AtomicFileWriter.CriarSnapshotDiario(dataDir);
SefazTransmitter.UrlSefaz = builder.Configuration["SefazUrl"];

T Criar<T>(IServiceProvider sp) => ActivatorUtilities.CreateInstance<T>(sp, dataDir);
builder.Services.AddHttpClient();
builder.Services.AddSingleton(new StoreConfigVault(dataDir));
builder.Services.AddSingleton(new ServerEndpointVault(dataDir, builder.Configuration["CloudUrl"]));
builder.Services.AddSingleton(sp => new LicenseManager(dataDir, devMode: false, sp.GetRequiredService<IHttpClientFactory>(), endpointVault: sp.GetRequiredService<ServerEndpointVault>()));
builder.Services.AddSingleton(Criar<CatalogService>);
builder.Services.AddSingleton(Criar<TableComandaService>);
builder.Services.AddSingleton(Criar<UserService>);
builder.Services.AddSingleton(Criar<StockIntegrationService>);
builder.Services.AddSingleton(Criar<FiscalEmissionService>);
builder.Services.AddSingleton(Criar<OrderSaleService>);
builder.Services.AddSingleton(Criar<CashClosingService>);
builder.Services.AddSingleton(Criar<DeliveryService>);
builder.Services.AddSingleton<ReportingService>();
builder.Services.AddSingleton<AsaasPaymentService>();
builder.Services.AddSingleton(Criar<OnlineStoreSyncService>);
builder.Services.AddSingleton<DeviceManagerService>();
builder.Services.AddSingleton(Criar<UpdateService>);
builder.Services.AddSingleton(new NetworkDiscoveryService(portaHttp));
builder.Services.AddHostedService<LicenseHeartbeatWorker>();
builder.Services.AddHostedService<UpdateStartupWorker>();

var app = builder.Build();
var vault = app.Services.GetRequiredService<StoreConfigVault>();
app.Services.GetRequiredService<NetworkDiscoveryService>().Start(vault.CarregarConfiguracao().NomeFantasia);
Console.WriteLine($"[Program] Vellaza PDV Server em {urls} | dados: {dataDir}");

static IResult Falha(string? erro) =>
    Results.Json(new { mensagem = erro }, statusCode: erro?.Contains("não encontrad", StringComparison.OrdinalIgnoreCase) == true ? 404 : 400);
static IResult Responder(bool sucesso, object? valor, string? erro) => sucesso ? Results.Ok(valor) : Falha(erro);
static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");
static UsuarioDto? UsuarioLogado(HttpRequest req, UserService usuarios) =>
    usuarios.ValidarToken(req.Headers.Authorization.ToString().Replace("Bearer ", "").Trim());
static ConfiguracaoDeliveryDto ConfigDelivery(StoreConfigDto c) =>
    new(c.TaxaEntregaPadrao, c.PedidoMinimo, c.TempoMedioEntregaMin, c.RegrasEntregaTexto ?? "", c.TaxasPorBairro ?? new());

var api = app.MapGroup("/api/v1");

// J1 Setup (primeiro acesso)
api.MapPost("/setup", (ConcluirSetupRequest req, TableComandaService mesas, CatalogService catalogo) =>
{
    var e = req.Empresa;
    var config = vault.CarregarConfiguracao() with
    {
        NomeFantasia = e.NomeFantasia, RazaoSocial = e.RazaoSocial, Cnpj = e.CnpjCpf, Telefone = e.Telefone, Cidade = e.Cidade, Uf = e.Uf,
        Cep = e.Cep ?? "", Logradouro = e.Logradouro ?? "", Numero = e.Numero ?? "", Bairro = e.Bairro ?? "",
        DeliveryHabilitado = req.Modulos.UsaDelivery, PrimeiroAcessoConcluido = true
    };
    vault.SalvarConfiguracao(config);
    mesas.ConfigurarMesasIniciais(req.Modulos.UsaMesas ? req.Modulos.QtdMesas : 0);
    var p = req.PrimeiroProduto;
    catalogo.ConfigurarCatalogoInicial(p == null ? null : new ProdutoDto($"PROD-{Guid.NewGuid():N}"[..13], p.Nome, p.Categoria, p.Preco, p.Unidade), req.CarregarDadosExemplo);
    return Results.Ok(config);
});

// J2 Configurações da loja
api.MapGet("/config", () => vault.CarregarConfiguracao());
api.MapPut("/config", (StoreConfigDto config) => { vault.SalvarConfiguracao(config); return config; });
api.MapGet("/config/logo", () =>
{
    var caminho = vault.CarregarConfiguracao().LogoLocalPath;
    if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho)) return Falha("Logo não encontrado.");
    new FileExtensionContentTypeProvider().TryGetContentType(caminho, out var tipo);
    return Results.File(Path.GetFullPath(caminho), tipo ?? "application/octet-stream");
});
api.MapGet("/config/delivery", () => ConfigDelivery(vault.CarregarConfiguracao()));
api.MapPut("/config/delivery", (AtualizarConfiguracaoDeliveryRequest req) =>
{
    var config = vault.CarregarConfiguracao() with
    {
        TaxaEntregaPadrao = req.TaxaEntregaPadrao, PedidoMinimo = req.PedidoMinimo, TempoMedioEntregaMin = req.TempoMedioEntregaMin, RegrasEntregaTexto = req.RegrasEntrega
    };
    vault.SalvarConfiguracao(config);
    return ConfigDelivery(config);
});

// J3 Catálogo
api.MapGet("/catalog/categories", (CatalogService catalogo) => catalogo.ListarCategorias());
api.MapPost("/catalog/categories", (CategoriaDto categoria, CatalogService catalogo) => { catalogo.SalvarCategoria(categoria); return categoria; });
api.MapGet("/catalog/products", (string? categoria, CatalogService catalogo) => catalogo.ListarProdutos(categoria));
api.MapGet("/catalog/products/{id}", (string id, CatalogService catalogo) =>
    catalogo.ObterPorId(id) is { } p ? Results.Ok(p) : Falha("Produto não encontrado."));
api.MapPost("/catalog/products", (ProdutoDto produto, CatalogService catalogo) => { catalogo.SalvarProduto(produto); return produto; });
api.MapPost("/catalog/products/{id}/photo", async (string id, UploadFotoRequest req, OnlineStoreSyncService loja) =>
    Responder(await loja.SalvarFotoProdutoAsync(id, req.ImagemBase64, req.Formato), new { produto_id = id, foto_url = $"/api/v1/catalog/products/{id}/photo" }, "Imagem da foto inválida."));
api.MapGet("/catalog/products/{id}/photo", (string id, OnlineStoreSyncService loja) =>
{
    var (bytes, tipo) = loja.ObterFotoProduto(id);
    return bytes == null ? Falha("Foto não encontrada.") : Results.File(bytes, tipo);
});

// J4 Opções de cardápio
api.MapGet("/catalog/pizza/sabores", (CatalogService catalogo) => catalogo.ListarSaboresPizza());
api.MapGet("/catalog/pizza/bordas", (CatalogService catalogo) => catalogo.ListarBordasPizza());
api.MapGet("/catalog/opcoes", (CatalogService catalogo) => catalogo.ObterOpcoesCustomizacao());
api.MapPost("/catalog/pizza/preco", (PizzaCalcRequest req, CatalogService catalogo) =>
    new { preco = catalogo.CalcularPrecoPizza(req.SaborIds, req.BordaId, req.RegraPizza ?? "maior_valor") });

// J5 Validação fiscal do produto
api.MapGet("/catalog/products/{id}/validacao-fiscal", (string id, CatalogService catalogo) =>
{
    var config = vault.CarregarConfiguracao();
    return catalogo.ObterPorId(id) is { } p ? Results.Ok(catalogo.ValidarTributacaoProduto(p, config.Crt, config.Uf)) : Falha("Produto não encontrado.");
});

// J6 Mapa de salão
api.MapGet("/mesas/ambientes", (TableComandaService mesas) => mesas.ListarAmbientes());
api.MapPut("/mesas/ambientes", (SalvarAmbientesRequest req, TableComandaService mesas) => { mesas.SalvarAmbientes(req.Ambientes); return mesas.ListarAmbientes(); });
api.MapPost("/mesas/ambientes/renomear", (RenomearAmbienteRequest req, TableComandaService mesas) =>
{
    var r = mesas.RenomearAmbiente(req.NomeAntigo, req.NovoNome);
    return Responder(r.Success, mesas.ListarAmbientes(), r.ErrorMessage);
});
api.MapGet("/mesas", (string? ambiente, TableComandaService mesas) => mesas.ListarMesas(ambiente));
api.MapGet("/mesas/{id}", (string id, TableComandaService mesas) =>
    mesas.ObterMesaPorId(id) is { } m ? Results.Ok(m) : Falha("Mesa não encontrada."));
api.MapPost("/mesas", (MesaDto mesa, TableComandaService mesas) =>
{
    var r = mesas.SalvarMesa(mesa);
    return Responder(r.Success, r.Mesa, r.ErrorMessage);
});
api.MapDelete("/mesas/{id}", (string id, TableComandaService mesas) =>
{
    var r = mesas.RemoverMesa(id);
    return Responder(r.Success, new { id }, r.ErrorMessage);
});
api.MapPut("/mesas/layout", (SalvarLayoutMesasRequest req, TableComandaService mesas) =>
{
    var r = mesas.SalvarLayoutMesas(req.Posicoes);
    return Responder(r.Success, mesas.ListarMesas(), r.ErrorMessage);
});

// J7 Atendimento de mesa
api.MapPost("/mesas/{id}/abrir", (string id, AbrirMesaRequest req, TableComandaService mesas) =>
{
    var r = mesas.AbrirComandaMesa(id, req.ClienteNome, req.Pessoas, req.Garcom, req.Pulseira);
    return Responder(r.Success, r.Comanda, r.ErrorMessage);
});
api.MapPost("/mesas/{id}/conta", (string id, TableComandaService mesas) =>
{
    var r = mesas.DefinirStatusConta(id);
    return Responder(r.Success, mesas.ObterMesaPorId(id), r.ErrorMessage);
});
api.MapPost("/mesas/{id}/transferir", (string id, TransferirMesaRequest req, TableComandaService mesas) =>
{
    var r = mesas.TransferirComandaMesa(id, req.ObterNovaMesaId(), req.ObterMotivo(), req.ObterOperador());
    return Responder(r.Success, r.Comanda, r.ErrorMessage);
});
api.MapPost("/mesas/chamar-garcom", (ChamadaGarcomRequest req, TableComandaService mesas) =>
{
    var r = mesas.AlternarChamadaGarcom(req.ObterMesaId(), req.ObterPulseira(), req.ObterCancelar(), req.ObterAtendidoPor());
    return Responder(r.Success, r.Mesa, r.ErrorMessage);
});

// J8 Rodadas: lançamento + tickets de produção por setor
api.MapPost("/comandas/{id}/rodadas", async (string id, LancarRodadaRequest req, TableComandaService mesas, DeviceManagerService dispositivos) =>
{
    var r = mesas.LancarRodada(id, req.Itens, req.Garcom);
    if (!r.Success) return Falha(r.ErrorMessage);
    var impressos = await dispositivos.ImprimirOrdemProducaoAsync(r.Comanda!.MesaNome, req.Garcom, r.Comanda.Rodadas.Last().Itens);
    Console.WriteLine($"[Program] Rodada da comanda {id}: {impressos} ticket(s) de produção impresso(s).");
    return Results.Ok(r.Comanda);
});

// J9 Comanda avulsa
api.MapPost("/comandas/avulsa", (AbrirComandaAvulsaRequest req, TableComandaService mesas) =>
{
    var r = mesas.AbrirComandaAvulsa(req.ClienteNome, req.Localizacao, req.Pulseira, req.Garcom);
    return Responder(r.Success, r.Comanda, r.ErrorMessage);
});
api.MapPost("/comandas/{id}/vincular-mesa", (string id, VincularMesaRequest req, TableComandaService mesas) =>
{
    var r = mesas.VincularComandaAMesa(id, req.MesaId, req.Operador);
    return Responder(r.Success, r.Comanda, r.ErrorMessage);
});

// J10 Balança self-service
api.MapPost("/comandas/balanca", (SelfServiceWeighRequest req, TableComandaService mesas) =>
{
    var r = mesas.PesarELancarSelfService(req.PesoKg, req.PrecoQuilo, req.ComandaId, req.Pulseira, req.Operador, req.TaraNome);
    return Responder(r.Success, r.Comanda, r.ErrorMessage);
});

// J11 Ciclo de vida da comanda
api.MapPost("/comandas/{id}/cancelar", (string id, CancelarComandaRequest req, TableComandaService mesas) =>
{
    var r = mesas.CancelarComanda(id, req.Operador, req.Motivo);
    return Responder(r.Success, r.Comanda, r.ErrorMessage);
});
api.MapPost("/comandas/{id}/reabrir", (string id, ReabrirComandaRequest req, TableComandaService mesas) =>
{
    var r = mesas.ReabrirComanda(id, req.Operador, req.Motivo);
    return Responder(r.Success, r.Comanda, r.ErrorMessage);
});
api.MapGet("/comandas", (string? status, [FromQuery(Name = "fiscal_emitido")] bool? fiscalEmitido, bool? cortesia, string? busca, TableComandaService mesas) =>
    mesas.ListarHistoricoComandas(status, fiscalEmitido, cortesia, busca));
api.MapGet("/comandas/{id}", (string id, TableComandaService mesas) =>
    mesas.ObterComandaPorId(id) is { } c ? Results.Ok(c) : Falha("Comanda não encontrada."));

// J12 Pagamento parcial
api.MapPost("/comandas/{id}/pagamentos", (string id, RegistrarPagamentoParcialRequest req, TableComandaService mesas) =>
{
    var r = mesas.RegistrarPagamentoParcial(id, new PagamentoRegistroDto(req.Forma, req.Valor, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), req.PagoPor, req.MotivoCortesia));
    return Responder(r.Success, r.Comanda, r.ErrorMessage);
});

// J13 Fechamento em venda
api.MapPost("/mesas/{id}/fechar", async (string id, FechamentoMesaRequest req, OrderSaleService vendas) =>
{
    var r = await vendas.FecharMesaAsync(id, req);
    return Responder(r.Sucesso, r.Venda, r.Erro);
});
api.MapPost("/comandas/{id}/fechar", async (string id, FechamentoMesaRequest req, OrderSaleService vendas) =>
{
    var r = await vendas.FecharComandaAsync(id, req);
    return Responder(r.Sucesso, r.Venda, r.Erro);
});

// J14 Venda balcão
api.MapPost("/vendas/balcao", async (CriarVendaBalcaoRequest req, OrderSaleService vendas) => await vendas.CriarVendaBalcaoAsync(req));
api.MapGet("/vendas", (int? limite, OrderSaleService vendas) => vendas.ListarVendas(limite ?? 50));
api.MapGet("/vendas/{id}", (string id, OrderSaleService vendas) =>
    vendas.ObterVendaPorId(id) is { } v ? Results.Ok(v) : Falha("Venda não encontrada."));

app.Run();
