/*
 * Starts the PDV HTTP server: it resolves the listening URLs and the data directory, runs the
 * daily snapshot, registers the services as singletons and maps the REST routes under /api/v1.
 * Most services are built by Criar, which hands each one the same data directory. The
 * StoreConfigVault instance created here is also captured directly by handlers instead of being
 * injected. Handlers call one service and turn its success flag and message into a response
 * through Responder and Falha, so status codes depend on the wording of error messages. Routes
 * that change users, endpoints or updates check the bearer token through ExigirAdmin first.
 */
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
// The same string, possibly several URLs joined by ';', is used here for listening and is parsed
// for the port on the next line.
builder.WebHost.UseUrls(urls);
var portaHttp = int.Parse(urls.Split(';')[0].Split(':').Last().TrimEnd('/'));
// When DataDirectory is not set, the path is relative to the application binaries, not to the
// working directory.
var dataDir = builder.Configuration["DataDirectory"] ?? Path.Combine(AppContext.BaseDirectory, "data");
// Created up front, and a no-op if it already exists, because the snapshot and the vaults and
// services below all receive this path.
Directory.CreateDirectory(dataDir);
// Runs once per process start, before any service is constructed.
AtomicFileWriter.CriarSnapshotDiario(dataDir);
// Static setting shared by every transmission; it is null when SefazUrl is absent from
// configuration.
SefazTransmitter.UrlSefaz = builder.Configuration["SefazUrl"];

// Factory for services whose constructors take the data directory. ActivatorUtilities fills the
// other constructor parameters from the container and passes dataDir as the extra string argument.
// It is registered as a delegate, so each service is built on its first resolution, not here.
T Criar<T>(IServiceProvider sp) => ActivatorUtilities.CreateInstance<T>(sp, dataDir);
builder.Services.AddHttpClient();
// These two vaults are constructed immediately, so their constructors run before Build; the
// CloudUrl setting may be null.
builder.Services.AddSingleton(new StoreConfigVault(dataDir));
builder.Services.AddSingleton(new ServerEndpointVault(dataDir, builder.Configuration["CloudUrl"]));
// LicenseManager needs extra arguments, so it has its own factory. It shares the
// ServerEndpointVault singleton and runs with devMode off.
builder.Services.AddSingleton(sp => new LicenseManager(dataDir, devMode: false, sp.GetRequiredService<IHttpClientFactory>(), endpointVault: sp.GetRequiredService<ServerEndpointVault>()));
builder.Services.AddSingleton(Criar<CatalogService>);
builder.Services.AddSingleton(Criar<TableComandaService>);
builder.Services.AddSingleton(Criar<UserService>);
builder.Services.AddSingleton(Criar<StockIntegrationService>);
builder.Services.AddSingleton(Criar<FiscalEmissionService>);
builder.Services.AddSingleton(Criar<OrderSaleService>);
builder.Services.AddSingleton(Criar<CashClosingService>);
builder.Services.AddSingleton(Criar<DeliveryService>);
// ReportingService, AsaasPaymentService and DeviceManagerService are registered by type. The
// container supplies all their constructor arguments, and no data directory is passed to them.
builder.Services.AddSingleton<ReportingService>();
builder.Services.AddSingleton<AsaasPaymentService>();
builder.Services.AddSingleton(Criar<OnlineStoreSyncService>);
builder.Services.AddSingleton<DeviceManagerService>();
builder.Services.AddSingleton(Criar<UpdateService>);
// Receives only the port parsed above, not the full URL list.
builder.Services.AddSingleton(new NetworkDiscoveryService(portaHttp));
// Hosted workers begin when app.Run starts the host, after all routes are mapped.
builder.Services.AddHostedService<LicenseHeartbeatWorker>();
builder.Services.AddHostedService<UpdateStartupWorker>();

var app = builder.Build();
// Resolved once from the root provider. The handlers below close over this instance, which is the
// same singleton that the container injects elsewhere.
var vault = app.Services.GetRequiredService<StoreConfigVault>();
// Discovery starts before the server listens, using the trade name read at startup. Later name
// changes reach only the pairing route, which reads the current configuration.
app.Services.GetRequiredService<NetworkDiscoveryService>().Start(vault.CarregarConfiguracao().NomeFantasia);
Console.WriteLine($"[Program] Vellaza PDV Server em {urls} | dados: {dataDir}");

// Any error whose text contains "não encontrad" in any case, such as "Produto não encontrado." or
// "Mesa não encontrada.", becomes 404. Every other message, including a null one, becomes 400, so
// changing an error text can change the status code.
static IResult Falha(string? erro) =>
    Results.Json(new { mensagem = erro }, statusCode: erro?.Contains("não encontrad", StringComparison.OrdinalIgnoreCase) == true ? 404 : 400);
// Maps a success flag to 200 with the value, or to Falha with the message. The caller builds the
// value even when it is not sent.
static IResult Responder(bool sucesso, object? valor, string? erro) => sucesso ? Results.Ok(valor) : Falha(erro);
static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");
// Removes "Bearer " and trims before validation; without an Authorization header, an empty string
// reaches ValidarToken.
static UsuarioDto? UsuarioLogado(HttpRequest req, UserService usuarios) =>
    usuarios.ValidarToken(req.Headers.Authorization.ToString().Replace("Bearer ", "").Trim());
// Returns null when access is allowed, so callers write ExigirAdmin(...) ?? result or test it with
// is { }. A missing or invalid token gives 401, and a logged user whose Perfil is anything other
// than exactly "ADMIN" gives 403.
static IResult? ExigirAdmin(HttpRequest req, UserService usuarios) => UsuarioLogado(req, usuarios) switch
{
    null => Results.Json(new { mensagem = "Login necessário." }, statusCode: 401),
    { Perfil: "ADMIN" } => null,
    _ => Results.Json(new { mensagem = "Acesso restrito ao administrador." }, statusCode: 403)
};
// A null rules text becomes "" and a null per-neighbourhood fee list becomes an empty one, so
// neither delivery route sends nulls for them.
static ConfiguracaoDeliveryDto ConfigDelivery(StoreConfigDto c) =>
    new(c.TaxaEntregaPadrao, c.PedidoMinimo, c.TempoMedioEntregaMin, c.RegrasEntregaTexto ?? "", c.TaxasPorBairro ?? new());

var api = app.MapGroup("/api/v1");

// J1 Setup (primeiro acesso)
api.MapPost("/setup", (ConcluirSetupRequest req, TableComandaService mesas, CatalogService catalogo) =>
{
    // Setup copies the stored configuration with a with-expression and overwrites only the company
    // fields, the delivery flag and the first-access flag. Settings absent from the request keep
    // their stored values.
    var e = req.Empresa;
    // Optional address fields that arrive null are stored as empty strings.
    var config = vault.CarregarConfiguracao() with
    {
        NomeFantasia = e.NomeFantasia, RazaoSocial = e.RazaoSocial, Cnpj = e.CnpjCpf, Telefone = e.Telefone, Cidade = e.Cidade, Uf = e.Uf,
        Cep = e.Cep ?? "", Logradouro = e.Logradouro ?? "", Numero = e.Numero ?? "", Bairro = e.Bairro ?? "",
        DeliveryHabilitado = req.Modulos.UsaDelivery, PrimeiroAcessoConcluido = true
    };
    vault.SalvarConfiguracao(config);
    // When the tables module is off, zero tables are requested whatever QtdMesas holds.
    mesas.ConfigurarMesasIniciais(req.Modulos.UsaMesas ? req.Modulos.QtdMesas : 0);
    var p = req.PrimeiroProduto;
    // The new product id is "PROD-" followed by the first 8 hex digits of a dashless Guid, because
    // the 37-character string is cut to 13 characters, for example "PROD-3f2a9c1b". A null
    // PrimeiroProduto is passed as null, and the sample-data flag is forwarded either way.
    catalogo.ConfigurarCatalogoInicial(p == null ? null : new ProdutoDto($"PROD-{Guid.NewGuid():N}"[..13], p.Nome, p.Categoria, p.Preco, p.Unidade), req.CarregarDadosExemplo);
    return Results.Ok(config);
});

// J2 Configurações da loja
api.MapGet("/config", () => vault.CarregarConfiguracao());
// Replaces the whole stored configuration with the body and echoes it back, unlike setup and the
// delivery route, which merge into the stored one.
api.MapPut("/config", (StoreConfigDto config) => { vault.SalvarConfiguracao(config); return config; });
api.MapGet("/config/logo", () =>
{
    var caminho = vault.CarregarConfiguracao().LogoLocalPath;
    // The logo is served only if the file exists and its full path lies inside the data directory.
    // With dataDir "/srv/pdv/data" the required prefix is "/srv/pdv/data/", so
    // "/srv/pdv/data2/logo.png" is refused. Trimming the ending separator keeps the prefix correct
    // when dataDir is configured with a trailing slash. Every refusal answers 404 because of the
    // message text.
    if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho) ||
        !Path.GetFullPath(caminho).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDir)) + Path.DirectorySeparatorChar)) return Falha("Logo não encontrado.");
    // The MIME type comes from the file extension; an unknown extension leaves tipo null, and the
    // file is then sent as application/octet-stream.
    new FileExtensionContentTypeProvider().TryGetContentType(caminho, out var tipo);
    return Results.File(Path.GetFullPath(caminho), tipo ?? "application/octet-stream");
});
api.MapGet("/config/delivery", () => ConfigDelivery(vault.CarregarConfiguracao()));
api.MapPut("/config/delivery", (AtualizarConfiguracaoDeliveryRequest req) =>
{
    // Only the four delivery fields change, and TaxasPorBairro keeps its stored value. The
    // response is built from the configuration as saved.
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
// categoria is an optional query parameter and arrives as null when absent.
api.MapGet("/catalog/products", (string? categoria, CatalogService catalogo) => catalogo.ListarProdutos(categoria));
api.MapGet("/catalog/products/{id}", (string id, CatalogService catalogo) =>
    catalogo.ObterPorId(id) is { } p ? Results.Ok(p) : Falha("Produto não encontrado."));
api.MapPost("/catalog/products", (ProdutoDto produto, CatalogService catalogo) => { catalogo.SalvarProduto(produto); return produto; });
// On success, the returned foto_url points at the GET route below for the same id. A false result
// answers 400 with a fixed message.
api.MapPost("/catalog/products/{id}/photo", async (string id, UploadFotoRequest req, OnlineStoreSyncService loja) =>
    Responder(await loja.SalvarFotoProdutoAsync(id, req.ImagemBase64, req.Formato), new { produto_id = id, foto_url = $"/api/v1/catalog/products/{id}/photo" }, "Imagem da foto inválida."));
api.MapGet("/catalog/products/{id}/photo", (string id, OnlineStoreSyncService loja) =>
{
    // A null byte array means that id has no photo, and the route answers 404.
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
    // Taxation is checked against the store's CRT and UF as currently configured, so the result
    // follows any change to those settings.
    var config = vault.CarregarConfiguracao();
    return catalogo.ObterPorId(id) is { } p ? Results.Ok(catalogo.ValidarTributacaoProduto(p, config.Crt, config.Uf)) : Falha("Produto não encontrado.");
});

// J6 Mapa de salão
api.MapGet("/mesas/ambientes", (TableComandaService mesas) => mesas.ListarAmbientes());
// Answers with the list re-read after saving, not with the request body.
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
    // After a layout save, the route returns the full table list, not only the moved positions.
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
    // The request exposes accessor methods instead of properties; a missing reason or operator is
    // passed as "".
    var r = mesas.TransferirComandaMesa(id, req.ObterNovaMesaId(), req.ObterMotivo() ?? "", req.ObterOperador() ?? "");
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
    // A failed launch returns before anything is printed.
    var r = mesas.LancarRodada(id, req.Itens, req.Garcom);
    if (!r.Success) return Falha(r.ErrorMessage);
    // Only the last round of the returned comanda, taken as the one just launched, is sent to the
    // production printers. r.Comanda is treated as non-null because Success was true.
    var impressos = await dispositivos.ImprimirOrdemProducaoAsync(r.Comanda!.MesaNome, req.Garcom, r.Comanda.Rodadas.Last().Itens);
    // The printed count is only logged, and the response is the comanda whatever the printers did.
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
// The fiscal_emitido query name is mapped explicitly because it differs from the parameter name.
// Every filter is optional and is null when absent.
api.MapGet("/comandas", (string? status, [FromQuery(Name = "fiscal_emitido")] bool? fiscalEmitido, bool? cortesia, string? busca, TableComandaService mesas) =>
    mesas.ListarHistoricoComandas(status, fiscalEmitido, cortesia, busca));
api.MapGet("/comandas/{id}", (string id, TableComandaService mesas) =>
    mesas.ObterComandaPorId(id) is { } c ? Results.Ok(c) : Falha("Comanda não encontrada."));

// J12 Pagamento parcial
api.MapPost("/comandas/{id}/pagamentos", (string id, RegistrarPagamentoParcialRequest req, TableComandaService mesas) =>
{
    // The payment timestamp is set here from server local time in "yyyy-MM-dd HH:mm:ss" format,
    // not taken from the client.
    var r = mesas.RegistrarPagamentoParcial(id, new PagamentoRegistroDto(req.Forma, req.Valor, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), req.PagoPor, req.MotivoCortesia));
    return Responder(r.Success, r.Comanda, r.ErrorMessage);
});

// J13 Fechamento em venda
api.MapPost("/mesas/{id}/fechar", async (string id, FechamentoMesaRequest req, OrderSaleService vendas) =>
{
    var r = await vendas.FecharMesaAsync(id, req);
    return Responder(r.Sucesso, r.Venda, r.Erro);
});
// Uses the same request type and result shape as closing a table, but the comanda is addressed by
// its own id.
api.MapPost("/comandas/{id}/fechar", async (string id, FechamentoMesaRequest req, OrderSaleService vendas) =>
{
    var r = await vendas.FecharComandaAsync(id, req);
    return Responder(r.Sucesso, r.Venda, r.Erro);
});

// J14 Venda balcão
api.MapPost("/vendas/balcao", async (CriarVendaBalcaoRequest req, OrderSaleService vendas) => await vendas.CriarVendaBalcaoAsync(req));
// Lists at most 50 sales unless limite is given.
api.MapGet("/vendas", (int? limite, OrderSaleService vendas) => vendas.ListarVendas(limite ?? 50));
api.MapGet("/vendas/{id}", (string id, OrderSaleService vendas) =>
    vendas.ObterVendaPorId(id) is { } v ? Results.Ok(v) : Falha("Venda não encontrada."));

// J15 NFC-e
api.MapPost("/comandas/{id}/nfce", async (string id, OrderSaleService vendas) =>
{
    // On success the response carries the key, protocol and status; on failure only the error
    // message is sent.
    var r = await vendas.EmitirNfceComandaAsync(id);
    return Responder(r.Sucesso, new { chave_acesso = r.ChaveAcesso, protocolo = r.Protocolo, status = r.Status }, r.Erro);
});
api.MapPost("/comandas/nfce/lote", async (LoteEmissaoComandasRequest req, OrderSaleService vendas) =>
{
    // Ids are processed one after another, each awaited before the next. A failure is recorded in
    // its own entry and the loop continues, so the route answers 200 with one entry per id, in
    // request order.
    var resultados = new List<object>();
    foreach (var id in req.ObterComandaIds())
    {
        var r = await vendas.EmitirNfceComandaAsync(id);
        resultados.Add(new { comanda_id = id, sucesso = r.Sucesso, chave_acesso = r.ChaveAcesso, protocolo = r.Protocolo, status = r.Status, mensagem = r.Erro });
    }
    return resultados;
});
// Ids with no sale are dropped, because a missing sale gives null and OfType keeps only non-null
// sales. The batch sent to emission may therefore be shorter than the request.
api.MapPost("/fiscal/lote", async (LoteEmissaoRequest req, OrderSaleService vendas, FiscalEmissionService fiscal) =>
    await fiscal.EmitirEmLoteAsync(req.VendaIds.Select(vendas.ObterVendaPorId).OfType<VendaFinalizadaDto>().ToList()));
api.MapGet("/fiscal/notas", (string? status, FiscalEmissionService fiscal) => fiscal.ListarHistorico(status));
// The stored proc XML is returned as application/xml, and an unknown key answers 404.
api.MapGet("/fiscal/notas/{chave}/xml", (string chave, FiscalEmissionService fiscal) =>
    fiscal.ObterXmlProc(chave) is { } xml ? Results.Content(xml, "application/xml") : Falha("Nota fiscal não encontrada."));

// J16 Cancelamento de NFC-e
api.MapPost("/fiscal/notas/{chave}/cancelar", async (string chave, CancelarNotaApiRequest req, FiscalEmissionService fiscal) =>
{
    // On failure, the result's XMotivo becomes the error message; on success, the whole result is
    // returned.
    var r = await fiscal.CancelarNotaAsync(chave, req.Protocolo, req.Justificativa);
    return Responder(r.Sucesso, r, r.XMotivo);
});
// Each item becomes a (key, protocol) pair, and one justification applies to all of them.
api.MapPost("/fiscal/cancelamento-lote", async (LoteCancelamentoApiRequest req, FiscalEmissionService fiscal) =>
    await fiscal.CancelarEmLoteAsync(req.Itens.Select(i => (i.Chave, i.Protocolo)).ToList(), req.Justificativa));

// J17 DANFE
api.MapGet("/vendas/{id}/danfe", (string id, OrderSaleService vendas) =>
    vendas.ObterVendaPorId(id) is { } v ? Html(DanfeReceiptFormatter.FormatarDanfeNfceHtml(v, vault.CarregarConfiguracao())) : Falha("Venda não encontrada."));

// J18 Estornos
api.MapPost("/vendas/{id}/estornos", async (string id, RealizarEstornoRequest req, HttpRequest http, OrderSaleService vendas, UserService usuarios) =>
{
    // The logged user is passed as is, which is null when no valid token is sent.
    var r = await vendas.RealizarEstornoAsync(id, req, UsuarioLogado(http, usuarios));
    return Responder(r.Sucesso, new { estorno = r.Estorno, venda = r.VendaAtualizada }, r.Erro);
});
api.MapGet("/estornos", (OrderSaleService vendas) => vendas.ListarEstornos());
api.MapGet("/estornos/{id}", (string id, OrderSaleService vendas) =>
    vendas.ObterEstornoPorId(id) is { } e ? Results.Ok(e) : Falha("Estorno não encontrado."));
// The original sale is looked up by the refund's VendaId and may be null. The receipt uses the
// current store configuration.
api.MapGet("/estornos/{id}/comprovante", (string id, OrderSaleService vendas) =>
    vendas.ObterEstornoPorId(id) is { } e
        ? Html(DanfeReceiptFormatter.FormatarComprovanteEstornoHtml(e, vendas.ObterVendaPorId(e.VendaId), vault.CarregarConfiguracao()))
        : Falha("Estorno não encontrado."));

// J19 Fechamento de caixa
api.MapGet("/caixa/resumo", (CashClosingService caixa) => caixa.ObterResumoTurnoAtual());
// A missing or unparseable opening time becomes null instead of causing an error.
api.MapPost("/caixa/diagnostico", (SalvarFechamentoCaixaRequest req, CashClosingService caixa) =>
    caixa.GerarDiagnosticoDivergencias(req.Maquinas, req.PixManual, req.DinheiroContado, req.FundoTrocoInicial, req.Sangrias,
        DateTime.TryParse(req.DataHoraAbertura, out var abertura) ? abertura : null));
// Saving a closing requires a valid token, and the logged user is handed to the service.
api.MapPost("/caixa/fechamentos", (SalvarFechamentoCaixaRequest req, HttpRequest http, CashClosingService caixa, UserService usuarios) =>
    UsuarioLogado(http, usuarios) is { } usuario ? Results.Ok(caixa.SalvarFechamentoCaixa(req, usuario)) : Results.Json(new { mensagem = "Login necessário para fechar o caixa." }, statusCode: 401));
api.MapGet("/caixa/fechamentos", (CashClosingService caixa) => caixa.ListarFechamentos());
api.MapGet("/caixa/fechamentos/{id}", (string id, CashClosingService caixa) =>
    caixa.ObterFechamentoPorId(id) is { } f ? Results.Ok(f) : Falha("Fechamento não encontrado."));
// Receipt HTML is rendered by a static formatter from the stored closing and the current store
// data.
api.MapGet("/caixa/fechamentos/{id}/recibo", (string id, CashClosingService caixa) =>
    caixa.ObterFechamentoPorId(id) is { } f ? Html(CashClosingService.GerarReciboTermicoFechamentoHtml(f, vault.CarregarConfiguracao())) : Falha("Fechamento não encontrado."));

// J20 Pedidos de delivery
api.MapGet("/delivery/pedidos", (string? status, DeliveryService delivery) => delivery.ListarPedidos(status));
api.MapGet("/delivery/pedidos/{id}", (string id, DeliveryService delivery) =>
    delivery.ObterPedido(id) is { } p ? Results.Ok(p) : Falha("Pedido não encontrado."));
api.MapPost("/delivery/pedidos", (CriarPedidoDeliveryRequest req, DeliveryService delivery) => delivery.CriarPedido(req));
// A null result from AtualizarStatus is treated as an unknown order and answers 404.
api.MapPut("/delivery/pedidos/{id}/status", (string id, AtualizarStatusDeliveryRequest req, DeliveryService delivery) =>
    delivery.AtualizarStatus(id, req) is { } p ? Results.Ok(p) : Falha("Pedido não encontrado."));
// Any false result is reported as "not found" with 404. On success, the order is re-read after
// cancelling and returned.
api.MapPost("/delivery/pedidos/{id}/cancelar", (string id, MotivoCancelamentoRequest req, DeliveryService delivery) =>
    Responder(delivery.CancelarPedido(id, req.Motivo), delivery.ObterPedido(id), "Pedido não encontrado."));
// The fee and the estimated time come from two separate lookups by neighbourhood name.
api.MapPost("/delivery/taxa", (CalculoEntregaRequest req, DeliveryService delivery) =>
    new { bairro = req.Bairro, taxa_entrega = delivery.CalcularTaxaBairro(req.Bairro), tempo_estimado_min = delivery.ObterTempoEstimadoBairro(req.Bairro) });
// Existence is checked first, so the coupon is generated only for a known order.
api.MapGet("/delivery/pedidos/{id}/cupom", (string id, DeliveryService delivery) =>
    delivery.ObterPedido(id) == null ? Falha("Pedido não encontrado.") : Html(delivery.GerarCupomTermicoEntrega(id)));

// J21 Entregadores
api.MapGet("/delivery/entregadores", (DeliveryService delivery) => delivery.ListarEntregadores());
api.MapPost("/delivery/entregadores", (NovoEntregadorRequest req, DeliveryService delivery) => delivery.CriarOuAtualizarEntregador(req));
// The same service method serves both routes; only PUT supplies the id from the route.
api.MapPut("/delivery/entregadores/{id}", (string id, NovoEntregadorRequest req, DeliveryService delivery) => delivery.CriarOuAtualizarEntregador(req, id));
api.MapDelete("/delivery/entregadores/{id}", (string id, DeliveryService delivery) =>
    Responder(delivery.RemoverEntregador(id), new { id }, "Entregador não encontrado."));

// J22 Loja online
api.MapGet("/loja/info", (OnlineStoreSyncService loja) => loja.ObterInfoLojaOnline());
api.MapGet("/loja/cardapio", (OnlineStoreSyncService loja) => loja.ObterCardapioLojaOnline());
api.MapPost("/loja/taxa", (CalculoEntregaRequest req, OnlineStoreSyncService loja) => new { bairro = req.Bairro, taxa_entrega = loja.CalcularTaxaEntregaBairro(req.Bairro) });
api.MapPost("/loja/heartbeat", (HeartbeatRequest req, OnlineStoreSyncService loja) =>
{
    // The online flag in the response is read after this heartbeat is recorded.
    loja.RegistrarHeartbeatPdv(req.Online);
    return new { pdv_online = loja.IsPdvOnline() };
});
api.MapPost("/loja/pedidos", async (NovoPedidoOnlineRequest req, OnlineStoreSyncService loja) =>
{
    // On success, both the sale and the charge are sent together.
    var (sucesso, venda, cobranca, erro) = await loja.CriarPedidoOnlineAsync(req);
    return Responder(sucesso, new { venda, cobranca }, erro);
});

// J23 Webhook Asaas
api.MapPost("/asaas/webhook", (AsaasWebhookPayload payload, AsaasPaymentService asaas) =>
{
    // Answers 200 with the processing outcome whatever it reports, paid or not.
    var r = asaas.ProcessarWebhook(payload);
    return new { pago = r.IsPaid, referencia_externa = r.ExternalReference, status = r.Status, mensagem = r.Message };
});

// J24 Relatórios
api.MapGet("/relatorios/vendas", (string? inicio, string? fim, string? modo, ReportingService relatorios) => relatorios.GerarResumoVendas(inicio!, fim!, modo ?? "operacional"));
// The null-forgiving ! only silences the compiler: when inicio or fim is absent, null reaches the
// service. This route and the other report routes default modo to "operacional".
api.MapGet("/relatorios/motoboys", (string? inicio, string? fim, string? modo, ReportingService relatorios) => relatorios.GerarRelatorioMotoboys(inicio!, fim!, modo ?? "operacional"));
api.MapGet("/relatorios/taxa-servico", (string? inicio, string? fim, string? modo, ReportingService relatorios) => relatorios.GerarRelatorioTaxaServico(inicio!, fim!, modo ?? "operacional"));
api.MapGet("/relatorios/produtos", (string? inicio, string? fim, string? modo, ReportingService relatorios) => relatorios.GerarRelatorioProdutos(inicio!, fim!, modo ?? "operacional"));

// J25 Usuários
api.MapPost("/auth/login", (LoginRequest req, HttpContext ctx, UserService usuarios) =>
{
    // The client's remote address, or null when it is unknown, is passed along. A failed login
    // answers 401 with the same result body.
    var r = usuarios.Autenticar(req, ctx.Connection.RemoteIpAddress?.ToString());
    return r.Sucesso ? Results.Ok(r) : Results.Json(r, statusCode: 401);
});
api.MapPost("/auth/primeiro-acesso", (TrocarSenhaPrimeiroAcessoRequest req, HttpRequest http, UserService usuarios) =>
{
    // The token's user id must equal UsuarioId, so the first-access password is changed by the
    // logged user for its own account.
    if (UsuarioLogado(http, usuarios)?.Id != req.UsuarioId) return Results.Json(new { mensagem = "Login do próprio usuário necessário." }, statusCode: 401);
    // A null id or password arrives at the service as an empty string.
    var r = usuarios.AlterarSenhaPrimeiroAcesso(req.UsuarioId ?? "", req.NovaSenha ?? "", req.NovoPin);
    return Responder(r.Sucesso, r.UsuarioAtualizado, r.Mensagem);
});
api.MapGet("/auth/me", (HttpRequest http, UserService usuarios) =>
    UsuarioLogado(http, usuarios) is { } u ? Results.Ok(u) : Results.Json(new { mensagem = "Sessão inválida ou expirada." }, statusCode: 401));
api.MapPost("/auth/supervisor", (LoginRequest req, UserService usuarios) =>
{
    // Checks the supervisor credentials from the body and needs no session; a denial answers 401
    // with the result.
    var r = usuarios.ValidarSupervisor(req.Pin, req.Senha);
    return r.Autorizado ? Results.Ok(r) : Results.Json(r, statusCode: 401);
});
// ExigirAdmin runs first, and its non-null denial short-circuits the ??, so the list is read only
// for administrators.
api.MapGet("/usuarios", (HttpRequest http, UserService usuarios) => ExigirAdmin(http, usuarios) ?? Results.Ok(usuarios.ListarTodos()));
// This list needs no login.
api.MapGet("/usuarios/publico", (UserService usuarios) => usuarios.ListarPublico());
api.MapGet("/usuarios/{id}", (string id, HttpRequest http, UserService usuarios) =>
    ExigirAdmin(http, usuarios) ?? (usuarios.ObterPorId(id) is { } u ? Results.Ok(u) : Falha("Usuário não encontrado.")));
// A null from CriarUsuario is reported as a duplicate login and answers 400.
api.MapPost("/usuarios", (CriarUsuarioRequest req, HttpRequest http, UserService usuarios) =>
    ExigirAdmin(http, usuarios) ?? (usuarios.CriarUsuario(req) is { } u ? Results.Ok(u) : Falha("Login já cadastrado para outro usuário.")));
api.MapPut("/usuarios/{id}", (string id, AtualizarUsuarioRequest req, HttpRequest http, UserService usuarios) =>
    ExigirAdmin(http, usuarios) ?? (usuarios.AtualizarUsuario(id, req) is { } u ? Results.Ok(u) : Falha("Usuário não encontrado.")));
// Deletion only inactivates the user, who is then re-read and returned.
api.MapDelete("/usuarios/{id}", (string id, HttpRequest http, UserService usuarios) =>
    ExigirAdmin(http, usuarios) ?? Responder(usuarios.InativarUsuario(id), usuarios.ObterPorId(id), "Usuário não encontrado."));

// J26 Integração de estoque
api.MapGet("/estoque/feed", (StockIntegrationService estoque) => estoque.ObterFeedVendasPendentes());
// status is optional and is null when absent.
api.MapGet("/estoque/eventos", (string? status, StockIntegrationService estoque) => estoque.ObterHistoricoEventos(status));
api.MapPost("/estoque/ack", (StockAckRequest req, StockIntegrationService estoque) =>
{
    // On success, the whole result is returned; on failure, its Mensagem is the error text.
    var r = estoque.ConfirmarBaixaEstoque(req);
    return Responder(r.Sucesso, r, r.Mensagem);
});

// J27 Dispositivos
api.MapGet("/dispositivos/portas", (DeviceManagerService dispositivos) => dispositivos.ObterPortasSeriaisDisponiveis());
api.MapGet("/dispositivos/balanca/peso", async (DeviceManagerService dispositivos) => await dispositivos.LerPesoBalancaAsync());
api.MapPost("/dispositivos/impressoras/teste", async (ImpressoraConfigDto impressora, DeviceManagerService dispositivos) =>
{
    // The same message is sent as the body on success and as the error text on failure.
    var r = await dispositivos.TestarImpressoraAsync(impressora);
    return Responder(r.Sucesso, new { mensagem = r.Mensagem }, r.Mensagem);
});

// J28 Licença
api.MapGet("/licenca", (LicenseManager licenca) =>
{
    // The license status is computed for the CNPJ and company name in the current configuration.
    var config = vault.CarregarConfiguracao();
    return licenca.ObterStatusLicenca(config.Cnpj, config.RazaoSocial);
});
api.MapPost("/licenca/ativar", async (ActivateCloudRequest req, LicenseManager licenca) =>
{
    // The CloudUrl from the request is forwarded as is and may be null.
    var r = await licenca.AtivarViaCloudAsync(req.Email, req.Senha, req.CloudUrl);
    return Responder(r.Success, r.License, r.Message);
});

// J29 Endpoints da Vellaza Cloud
api.MapGet("/sistema/endpoint", (ServerEndpointVault endpoints) => endpoints.CarregarConfiguracao());
api.MapPut("/sistema/endpoint", (SetEndpointRequest req, HttpRequest http, ServerEndpointVault endpoints, UserService usuarios) =>
{
    // Returns the 401 or 403 from ExigirAdmin before touching the vault.
    if (ExigirAdmin(http, usuarios) is { } negado) return negado;
    // A missing Ambiente is stored as "PROVISORIO_TESTES", and the response re-reads the saved
    // configuration.
    endpoints.SalvarConfiguracao(new ServerEndpointConfig(req.CloudApiUrl, req.UpdateServerUrl, req.Ambiente ?? "PROVISORIO_TESTES"));
    return Results.Ok(endpoints.CarregarConfiguracao());
});
api.MapPost("/sistema/endpoint/importar", async (HttpRequest http, ServerEndpointVault endpoints, UserService usuarios) =>
{
    if (ExigirAdmin(http, usuarios) is { } negado) return negado;
    // The raw request body stream is handed over instead of a bound model.
    var r = await endpoints.ImportarArquivoAsync(http.Body);
    return Responder(r.Sucesso, r.Config, r.Mensagem);
});
api.MapDelete("/sistema/endpoint", (HttpRequest http, ServerEndpointVault endpoints, UserService usuarios) =>
{
    if (ExigirAdmin(http, usuarios) is { } negado) return negado;
    // After clearing, the route returns the configuration that now loads.
    endpoints.LimparConfiguracaoCustomizada();
    return Results.Ok(endpoints.CarregarConfiguracao());
});

// J30 Atualizações
api.MapGet("/sistema/update/status", (UpdateService update) => update.ObterStatus());
// Checking for updates needs no login; only applying one requires an administrator.
api.MapPost("/sistema/update/check", async (UpdateService update) => await update.ChecarAtualizacaoAsync());
api.MapPost("/sistema/update/aplicar", async (UpdateApplyRequest req, HttpRequest http, UpdateService update, UserService usuarios) =>
{
    if (ExigirAdmin(http, usuarios) is { } negado) return negado;
    // Both the download URL and the expected SHA-256 come from the client request.
    var r = await update.BaixarEAplicarAtualizacaoAsync(req.DownloadUrl, req.Sha256);
    return Responder(r.Success, new { mensagem = r.Message }, r.Message);
});
api.MapPost("/sistema/update/patch", async (HttpRequest http, UpdateService update, UserService usuarios) =>
{
    if (ExigirAdmin(http, usuarios) is { } negado) return negado;
    // The body is passed as a stream under the fixed file name "patch.zip".
    var r = await update.AplicarPatchManualAsync(http.Body, "patch.zip");
    return Responder(r.Success, new { mensagem = r.Message }, r.Message);
});

// J31 Pareamento na rede local
api.MapGet("/pairing", (HttpRequest http, NetworkDiscoveryService descoberta, UserService usuarios) => UsuarioLogado(http, usuarios) == null
    ? Results.Json(new { mensagem = "Login necessário." }, statusCode: 401)
    : Results.Ok(descoberta.ObterPairingInfo(vault.CarregarConfiguracao().NomeFantasia)));

// Starts the host, and the hosted workers with it, then blocks until shutdown.
app.Run();
