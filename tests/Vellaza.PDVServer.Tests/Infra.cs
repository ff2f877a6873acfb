/*
 * Shared test infrastructure. StandInsDeTeste launches the stubs process once per run on free
 * loopback ports and collects printer tickets from a temp folder. ServidorPdv hosts the real
 * application in memory through WebApplicationFactory and feeds it a data directory and the stub
 * URLs; its InitializeAsync must run before Api can be used. Http holds extension methods that
 * send JSON with an optional bearer token, parse the reply and assert its status.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

// SefazTransmitter.UrlSefaz é estático: as classes de teste rodam uma de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vellaza.PDVServer.Tests;

/// <summary>Os stand-ins de stubs/ (SEFAZ, licença, update e impressora), uma vez por execução, em portas livres de 127.0.0.1.</summary>
public static class StandInsDeTeste
{
    /// <summary>
    /// Passed to the stubs as --versao.
    /// </summary>
    public const string VersaoOferecida = "1.2.0";
    /// <summary>
    /// Each port is obtained from the OS and released at once, so the stubs can bind it later.
    /// </summary>
    public static readonly int PortaHttp = ServidorPdv.PortaFechada(), PortaImpressora = ServidorPdv.PortaFechada();
    /// <summary>
    /// The printer stub writes tickets into this folder, and Tickets reads them back.
    /// </summary>
    public static readonly string PastaTickets = Directory.CreateTempSubdirectory("vellaza_tickets_").FullName;
    public static readonly string Url = $"http://127.0.0.1:{PortaHttp}";
    /// <summary>
    /// Lazy runs IniciarAsync at most once, even though every ServidorPdv calls Iniciar; later
    /// callers await the same task.
    /// </summary>
    private static readonly Lazy<Task> Inicio = new(() => Vellaza.Stubs.StandIns.IniciarAsync(
        ["--porta", $"{PortaHttp}", "--porta-impressora", $"{PortaImpressora}", "--versao", VersaoOferecida, "--tickets", PastaTickets]));

    public static Task Iniciar() => Inicio.Value;

    /// <summary>Tickets recebidos pela impressora que mencionam o texto (espera a gravação por até 5 s).</summary>
    public static async Task<List<string>> Tickets(string texto, int esperados)
    {
        List<string> achados = [];
        // Up to 50 reads 100 ms apart, about 5 s, stopping once esperados tickets match. Every
        // pass rereads all files. If fewer turn up, the shorter list is returned, so callers must
        // check the count.
        for (var i = 0; i < 50 && achados.Count < esperados; i++, await Task.Delay(100))
            achados = Directory.GetFiles(PastaTickets).Select(File.ReadAllText).Where(t => t.Contains(texto)).ToList();
        return achados;
    }
}

/// <summary>
/// O servidor como o Program.cs o monta, com diretório de dados próprio e as impressoras apontadas para 127.0.0.1
/// antes de qualquer impressão.
/// </summary>
public class ServidorPdv : WebApplicationFactory<Program>, IAsyncLifetime
{
    /// <summary>
    /// Each instance gets a new temp directory unless init overrides it, as the persistence tests
    /// do.
    /// </summary>
    public string DataDir { get; init; } = Directory.CreateTempSubdirectory("vellaza_teste_").FullName;
    public string CloudUrl { get; init; } = StandInsDeTeste.Url;
    public string SefazUrl { get; init; } = StandInsDeTeste.Url + "/ws/NfeAutorizacao/NFeAutorizacao4.asmx";
    public int PortaImpressora { get; init; } = StandInsDeTeste.PortaImpressora;
    /// <summary>
    /// Set in InitializeAsync and null until then.
    /// </summary>
    public HttpClient Api { get; private set; } = null!;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // These settings are read when CreateClient builds the host, so they must be in place
        // before that.
        builder.UseSetting("DataDirectory", DataDir);
        builder.UseSetting("CloudUrl", CloudUrl);
        builder.UseSetting("SefazUrl", SefazUrl);
        builder.UseSetting("Logging:LogLevel:Default", "Warning");
    }

    public async Task InitializeAsync()
    {
        // Order matters: the stubs come first, then the host started by CreateClient, then the
        // config rewrite that needs a working client.
        await StandInsDeTeste.Iniciar();
        Api = CreateClient();
        await AlterarConfig(config =>
        {
            foreach (var imp in config["dispositivos"]!["impressoras"]!.AsArray())
            {
                imp!["endereco_ip"] = "127.0.0.1";
                imp["porta_tcp"] = PortaImpressora;
            }
            config["inscricao_estadual"] = "123456789";
        });
    }

    /// <summary>Primeiro acesso com 12 mesas e o cardápio de exemplo.</summary>
    public Task<JsonNode> ConcluirSetup() => Api.Ok(HttpMethod.Post, "/api/v1/setup", new
    {
        empresa = new { nome_fantasia = "Vellaza Teste", razao_social = "Vellaza Teste LTDA", cnpj_cpf = "11222333000181", telefone = "(24) 3371-0000", cidade = "Paraty", uf = "RJ" },
        modulos = new { usa_mesas = true, qtd_mesas = 12, usa_delivery = true, usa_balcao = true },
        carregar_dados_exemplo = true
    });

    /// <summary>
    /// A read-modify-write of the whole config. The GET result is changed in place and sent back in
    /// full, so fields the action does not touch go back unchanged. Both calls must return 200.
    /// </summary>
    public async Task AlterarConfig(Action<JsonObject> alterar)
    {
        var config = (JsonObject)await Api.Ok(HttpMethod.Get, "/api/v1/config");
        alterar(config);
        await Api.Ok(HttpMethod.Put, "/api/v1/config", config);
    }

    /// <summary>
    /// Returns the bearer token; GetValue throws if the reply has none.
    /// </summary>
    public async Task<string> Login(string login, string senha) =>
        (await Api.Ok(HttpMethod.Post, "/api/v1/auth/login", new { login, senha }))["token"]!.GetValue<string>();

    /// <summary>
    /// WebApplicationFactory's DisposeAsync returns a ValueTask while IAsyncLifetime expects a
    /// Task, so this explicit member bridges the two.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>
    /// Binding port 0 makes the OS pick a free port; the listener is stopped, so only the number is
    /// kept.
    /// </summary>
    public static int PortaFechada()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }
}

public static class Http
{
    public static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;

    /// <summary>
    /// Both throw when the node is null or holds another type.
    /// </summary>
    public static string Texto(JsonNode? no) => no!.GetValue<string>();
    public static decimal Valor(JsonNode? no) => no!.GetValue<decimal>();

    public static async Task<(HttpStatusCode Status, JsonNode? Corpo)> Pedir(this HttpClient api, HttpMethod metodo, string url, object? corpo = null, string? token = null)
    {
        using var req = new HttpRequestMessage(metodo, url);
        // An HttpContent is sent as it is. Any other object is serialized as JSON by its runtime
        // type, so anonymous objects keep every property.
        if (corpo != null) req.Content = corpo as HttpContent ?? JsonContent.Create(corpo, corpo.GetType());
        if (token != null) req.Headers.Authorization = new("Bearer", token);
        using var resp = await api.SendAsync(req);
        var texto = await resp.Content.ReadAsStringAsync();
        // JSON is parsed only when the media type mentions json and the body is not empty.
        // Anything else, even an empty body, becomes a string node with the raw text, never null.
        var json = resp.Content.Headers.ContentType?.MediaType?.Contains("json") == true && texto.Length > 0 ? JsonNode.Parse(texto) : JsonValue.Create(texto);
        return (resp.StatusCode, json);
    }

    public static async Task<JsonNode> Ok(this HttpClient api, HttpMethod metodo, string url, object? corpo = null, string? token = null)
    {
        var (status, json) = await api.Pedir(metodo, url, corpo, token);
        // Only exactly 200 passes; the failure message shows method, URL, status and body.
        Assert.True(status == HttpStatusCode.OK, $"{metodo} {url} → {(int)status}: {json?.ToJsonString()}");
        return json!;
    }

    public static async Task<string> Falha(this HttpClient api, HttpMethod metodo, string url, object? corpo = null, HttpStatusCode esperado = HttpStatusCode.BadRequest, string? token = null)
    {
        var (status, json) = await api.Pedir(metodo, url, corpo, token);
        Assert.Equal(esperado, status);
        // Indexing mensagem needs a JSON object body, so a non-JSON reply makes this throw.
        return json!["mensagem"]!.GetValue<string>();
    }

    /// <summary>
    /// preco_total is quantidade × preco without rounding, e.g. 0.45 × 89.90 = 40.455. The service
    /// charge applies unless taxaServico is false.
    /// </summary>
    public static object Item(string produtoId, string nome, decimal quantidade, decimal preco, bool taxaServico = true) => new
    {
        id_item = "", tipo = "normal", produto_id = produtoId, nome, quantidade, preco_unitario = preco, preco_total = quantidade * preco, aplica_taxa_servico = taxaServico
    };
}
