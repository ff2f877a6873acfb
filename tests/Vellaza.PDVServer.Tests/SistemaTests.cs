/*
 * Exercises the PDV server's system endpoints over HTTP through one shared ServidorPdv fixture:
 * devices, license, cloud endpoint configuration, update checks, pairing and boot snapshots. Each
 * test calls the server's API client with the Ok and Falha helpers and asserts on the returned
 * JSON or error text, often checking state again after a failed call. Some tests log in first
 * because certain routes answer Unauthorized without a token. The endpoint test removes the URL it
 * saved before it ends, so the other tests in the class still see the default URL. The snapshot
 * test starts its own server on a fresh data directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using static Vellaza.PDVServer.Tests.Http;

namespace Vellaza.PDVServer.Tests;

/// <summary>J27 dispositivos, J28 licença, J29 endpoints da nuvem, J30 atualizações, J31 pareamento, J32 snapshot diário.</summary>
public class SistemaTests(ServidorPdv servidor) : IClassFixture<ServidorPdv>
{
    private readonly HttpClient _api = servidor.Api;

    [Fact]
    public async Task J27_portas_balanca_e_teste_de_impressora_de_rede()
    {
        // The port list must not be empty. The weight read that follows has no serial device
        // behind it, so it has to fail rather than return a value.
        Assert.NotEmpty((await _api.Ok(Get, "/api/v1/dispositivos/portas")).AsArray());
        var peso = await _api.Ok(Get, "/api/v1/dispositivos/balanca/peso");   // sem porta serial aqui: nenhum peso inventado
        Assert.False(peso["sucesso"]!.GetValue<bool>());
        Assert.Contains("COM1", Texto(peso["mensagem_erro"]));

        // "Impressora " is 11 characters, so cutting at 18 keeps 7 hex digits of the GUID. This
        // gives a unique name, so Tickets(nome, 1) matches only the ticket printed by this test.
        var nome = $"Impressora {Guid.NewGuid():N}"[..18];
        await _api.Ok(Post, "/api/v1/dispositivos/impressoras/teste", new { id = "imp_teste", nome, endereco_ip = "127.0.0.1", porta_tcp = StandInsDeTeste.PortaImpressora, destino = "CAIXA" });
        Assert.Contains("VELLAZA PDV - TESTE ESC/POS", Assert.Single(await StandInsDeTeste.Tickets(nome, 1)));

        // The port from PortaFechada has nothing listening, so the test print has to report a TCP
        // communication error.
        Assert.Contains("Falha de comunicação TCP", await _api.Falha(Post, "/api/v1/dispositivos/impressoras/teste",
            new { id = "imp_off", nome = "Desligada", endereco_ip = "127.0.0.1", porta_tcp = ServidorPdv.PortaFechada() }));
    }

    [Fact]
    public async Task J28_sem_arquivo_de_licenca_fica_pendente_e_a_ativacao_e_recusada_pela_nuvem()
    {
        // With no license file in the data directory, the license is pending activation, not
        // valid, blocks fiscal emission and asks for first-access activation.
        var licenca = await _api.Ok(Get, "/api/v1/licenca");
        Assert.Equal("PENDENTE_ATIVACAO", Texto(licenca["status"]));
        Assert.False(licenca["valida"]!.GetValue<bool>());
        Assert.False(licenca["emissao_fiscal_permitida"]!.GetValue<bool>());
        Assert.True(licenca["requer_ativacao_primeiro_acesso"]!.GetValue<bool>());
        Assert.False(licenca["modo_desenvolvedor"]!.GetValue<bool>());

        // The cloud refuses the activation and the refusal message echoes the submitted email.
        // Afterwards the status must still be pending.
        var recusa = await _api.Falha(Post, "/api/v1/licenca/ativar", new { email = "dono@cantina.example", senha = "segredo" });
        Assert.Contains("dono@cantina.example", recusa);
        Assert.Equal("PENDENTE_ATIVACAO", Texto((await _api.Ok(Get, "/api/v1/licenca"))["status"]));
    }

    [Fact]
    public async Task J29_endpoint_da_nuvem_salvo_importado_e_limpo()
    {
        Assert.Equal(StandInsDeTeste.Url, Texto((await _api.Ok(Get, "/api/v1/sistema/endpoint"))["cloudApiUrl"]));
        // Saving the endpoint without a token is refused with 401 and this exact message.
        Assert.Equal("Login necessário.", await _api.Falha(Put, "/api/v1/sistema/endpoint", new { cloudApiUrl = "http://127.0.0.1:7001/" }, HttpStatusCode.Unauthorized));
        var admin = await servidor.Login("admin", "123456");

        await _api.Ok(Put, "/api/v1/sistema/endpoint", new { cloudApiUrl = "http://127.0.0.1:7001/", ambiente = "HOMOLOGACAO" }, admin);
        var salvo = await _api.Ok(Get, "/api/v1/sistema/endpoint");
        Assert.Equal(("http://127.0.0.1:7001", "http://127.0.0.1:7001"), (Texto(salvo["cloudApiUrl"]), Texto(salvo["updateServerUrl"])));
        // The saved encrypted file is read before the delete, so the same content can be imported
        // back below.
        var arquivo = await File.ReadAllTextAsync(Path.Combine(servidor.DataDir, "vellaza_endpoint.enc"));

        // DELETE answers with the configuration that applies afterwards, which is the default
        // cloud URL again.
        Assert.Equal(StandInsDeTeste.Url, Texto((await _api.Ok(Delete, "/api/v1/sistema/endpoint", token: admin))["cloudApiUrl"]));
        // A JSON body with no fields is rejected as invalid. Importing the real file without a
        // token gets 401, and importing it with a token brings back the saved ambiente.
        Assert.Contains("inválido", await _api.Falha(Post, "/api/v1/sistema/endpoint/importar", new StringContent("{}"), token: admin));
        await _api.Falha(Post, "/api/v1/sistema/endpoint/importar", new StringContent(arquivo), HttpStatusCode.Unauthorized);
        await _api.Ok(Post, "/api/v1/sistema/endpoint/importar", new StringContent(arquivo), admin);
        Assert.Equal("HOMOLOGACAO", Texto((await _api.Ok(Get, "/api/v1/sistema/endpoint"))["ambiente"]));

        // Removes the saved endpoint again so the other tests sharing this class fixture see the
        // default URL.
        await _api.Ok(Delete, "/api/v1/sistema/endpoint", token: admin);
    }

    [Fact]
    public async Task J30_checagem_oferece_a_versao_do_servidor_e_pacote_com_sha256_divergente_e_recusado()
    {
        // The check must offer VersaoOferecida with a 64-character lowercase hex SHA-256. The
        // status endpoint then keeps that result under ultimaChecagem.
        var checagem = await _api.Ok(Post, "/api/v1/sistema/update/check");
        Assert.True(checagem["temAtualizacao"]!.GetValue<bool>());
        Assert.Equal(StandInsDeTeste.VersaoOferecida, Texto(checagem["versaoDisponivel"]));
        Assert.Matches("^[0-9a-f]{64}$", Texto(checagem["sha256"]));
        Assert.Equal(StandInsDeTeste.VersaoOferecida, Texto((await _api.Ok(Get, "/api/v1/sistema/update/status"))["ultimaChecagem"]!["versaoDisponivel"]));

        var admin = await servidor.Login("admin", "123456");
        Assert.Contains("SHA-256 não confere", await _api.Falha(Post, "/api/v1/sistema/update/aplicar", new { sha256 = new string('0', 64) }, token: admin));
        // A rejected apply leaves the update status at step ERRO.
        Assert.Equal("ERRO", Texto((await _api.Ok(Get, "/api/v1/sistema/update/status"))["etapa"]));

        var pacote = $"{StandInsDeTeste.Url}/api/v1/update/pacotes/vellaza-pdv-server-{StandInsDeTeste.VersaoOferecida}.zip";
        // An empty sha256 is refused with its own message, even though a download URL is given.
        Assert.Contains("SHA-256 do pacote não informado", await _api.Falha(Post, "/api/v1/sistema/update/aplicar", new { downloadUrl = pacote, sha256 = "" }, token: admin));
        await _api.Falha(Post, "/api/v1/sistema/update/aplicar", new { downloadUrl = pacote }, HttpStatusCode.Unauthorized);
        await _api.Falha(Post, "/api/v1/sistema/update/patch", new ByteArrayContent([0x50, 0x4B]), HttpStatusCode.Unauthorized);
        // The status is still ERRO, so the two calls without a token did not change the update
        // state.
        Assert.Equal("ERRO", Texto((await _api.Ok(Get, "/api/v1/sistema/update/status"))["etapa"]));
    }

    [Fact]
    public async Task J31_pareamento_por_http_e_descoberta_udp()
    {
        await _api.Falha(Get, "/api/v1/pairing", esperado: HttpStatusCode.Unauthorized);
        var pareamento = await _api.Ok(Get, "/api/v1/pairing", token: await servidor.Login("garcom", "garcom123"));
        // HTTP is expected on the fixed port 5055, and discovery uses UDP port 5056 on loopback.
        Assert.Equal(5055, pareamento["porta_http"]!.GetValue<int>());
        Assert.StartsWith("vellaza://pair?name=", Texto(pareamento["pairing_uri"]));
        Assert.Contains("&token=", Texto(pareamento["pairing_uri"]));

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await udp.SendAsync(Encoding.UTF8.GetBytes("VELLAZA_DISCOVER_PDV"), new IPEndPoint(IPAddress.Loopback, 5056));
        // The 5-second cancellation makes the test fail instead of hanging when no beacon answers.
        var resposta = await udp.ReceiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        var beacon = JsonNode.Parse(resposta.Buffer)!;
        Assert.Equal("VellazaPDV", Texto(beacon["app"]));
        Assert.Equal(5055, beacon["porta_http"]!.GetValue<int>());
        Assert.Equal(("", "", ""), (Texto(beacon["pairing_token"]), Texto(beacon["hardware_id"]), Texto(beacon["pairing_uri"])));   // a rede não recebe o segredo
    }

    [Fact]
    public async Task J32_snapshot_diario_dos_arquivos_de_dados_no_boot()
    {
        // The new server gets its own temporary directory, seeded with a sales file, so the
        // snapshot taken at boot can be located and checked.
        var dir = Directory.CreateTempSubdirectory("vellaza_snapshot_").FullName;
        await File.WriteAllTextAsync(Path.Combine(dir, "vellaza_sales.json"), "[]");

        await using var servidorNovo = new ServidorPdv { DataDir = dir };
        await servidorNovo.InitializeAsync();

        // The copy is expected under backups, in a folder named after the local date in yyyy-MM-dd
        // form, with the same file name and content.
        var copia = Path.Combine(dir, "backups", DateTime.Now.ToString("yyyy-MM-dd"), "vellaza_sales.json");
        Assert.Equal("[]", await File.ReadAllTextAsync(copia));
    }
}
