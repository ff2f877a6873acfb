/*
 * Runs fiscal and kitchen-printing flows against the test servers in StandInsDeTeste. One test
 * sells at the counter with NFC-e and inspects the stored nfeProc. Another opens a table, posts a
 * round and checks that one ticket is printed per production sector. ServidorSemSefaz points SEFAZ
 * at a closed port, and ContingenciaTests uses it to check that the same sale is issued in offline
 * contingency with a matching QR code.
 */
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Vellaza.PDVServer.Services;
using static Vellaza.PDVServer.Tests.Http;

namespace Vellaza.PDVServer.Tests;

/// <summary>NFC-e autorizada pela SEFAZ stand-in e tickets de produção recebidos pela impressora stand-in.</summary>
public class StandInsTests(ServidorPdv servidor) : IClassFixture<ServidorPdv>, IAsyncLifetime
{
    private readonly HttpClient _api = servidor.Api;
    private static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";

    /// <summary>
    /// xUnit builds a new instance of this class for each test, so ConcluirSetup runs before every
    /// test here.
    /// </summary>
    public Task InitializeAsync() => servidor.ConcluirSetup();
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Also reused by ContingenciaTests. The total is 2 × 36.90 + 1 × 5 = 78.80, the vNF checked in
    /// the QR code.
    /// </summary>
    public static object VendaComNfce => new
    {
        identificador = "Balcão NFC-e", forma_pagamento = "CREDITO", emitir_nfce = true,
        itens = new[] { Item("PROD-BURGER-01", "Burger Smash Bacon Vellaza", 2, 36.90m), Item("PROD-BEB-05", "Água Mineral com Gás 500ml", 1, 5m) }
    };

    [Fact]
    public async Task Venda_com_nfce_e_autorizada_pela_sefaz_com_protocolo_e_nfeProc()
    {
        var venda = await _api.Ok(HttpMethod.Post, "/api/v1/vendas/balcao", VendaComNfce);

        Assert.Equal("AUTORIZADA", venda["fiscal_status"]!.GetValue<string>());
        Assert.True(venda["fiscal_emitido"]!.GetValue<bool>());
        var chave = venda["fiscal_chave_acesso"]!.GetValue<string>();
        var protocolo = venda["fiscal_protocolo"]!.GetValue<string>();
        // The access key must have exactly 44 digits, and the protocol must be 15 digits starting
        // with 1.
        Assert.Matches(@"^\d{44}$", chave);
        Assert.Matches(@"^1\d{14}$", protocolo);

        var nfeProc = servidor.Services.GetRequiredService<FiscalEmissionService>().ObterXmlProc(chave)!;
        var raiz = XDocument.Parse(nfeProc).Root!;
        Assert.Equal(Nfe + "nfeProc", raiz.Name);
        Assert.Equal("4.00", raiz.Attribute("versao")!.Value);
        // The root must hold exactly two children, NFe followed by protNFe, in that order.
        Assert.Equal([Nfe + "NFe", Nfe + "protNFe"], raiz.Elements().Select(e => e.Name));
        Assert.Contains($"<chNFe>{chave}</chNFe>", nfeProc);
        Assert.Contains($"<nProt>{protocolo}</nProt>", nfeProc);
        Assert.Contains("<cStat>100</cStat>", nfeProc);
    }

    [Fact]
    public async Task Rodada_imprime_um_ticket_por_setor_na_impressora_de_rede()
    {
        // "Mesa Tickets " is 13 characters, so cutting at 20 keeps 7 hex digits. The unique table
        // name lets Tickets pick out only this round's prints.
        var mesa = $"Mesa Tickets {Guid.NewGuid():N}"[..20];
        await _api.Ok(HttpMethod.Post, "/api/v1/mesas", new { id = "T1", numero = "T1", nome = mesa, capacidade = 4 });
        var comanda = (await _api.Ok(HttpMethod.Post, "/api/v1/mesas/T1/abrir", new { clienteNome = "Rui", pessoas = 3, garcom = "Carlos" }))["comanda_id"]!.GetValue<string>();

        await _api.Ok(HttpMethod.Post, $"/api/v1/comandas/{comanda}/rodadas", new
        {
            garcom = "Carlos",
            itens = new[] { Item("PROD-BURGER-01", "Burger Smash Bacon Vellaza", 2, 36.90m), Item("PROD-BEB-02", "Chopp Pilsen 500ml", 2, 14m), Item("SOB-1", "Torta de Limão", 1, 15m) }
        });

        // Waits for three tickets carrying the table name, one per sector in the round: kitchen,
        // bar and desserts.
        var tickets = await StandInsDeTeste.Tickets(mesa, 3);
        Assert.Equal(3, tickets.Count);
        // The kitchen ticket must not mention the beer, which shows the items are split by sector
        // rather than repeated.
        Assert.Contains(tickets, t => t.Contains("PRODUCAO: COZINHA") && t.Contains("2x       Burger Smash Bacon Vellaza") && !t.Contains("Chopp"));
        Assert.Contains(tickets, t => t.Contains("PRODUCAO: BAR") && t.Contains("Chopp Pilsen 500ml"));
        Assert.Contains(tickets, t => t.Contains("PRODUCAO: SOBREMESAS") && t.Contains("Torta de Limão"));
        Assert.All(tickets, t => Assert.Contains("Garcom: Carlos", t));
    }
}

public class ServidorSemSefaz : ServidorPdv
{
    /// <summary>
    /// Uses the port from PortaFechada, so every SEFAZ authorization call fails to connect.
    /// </summary>
    public ServidorSemSefaz() => SefazUrl = $"http://127.0.0.1:{PortaFechada()}/ws/NFeAutorizacao4.asmx";
}

/// <summary>Com a SEFAZ fora do ar a NFC-e sai em contingência offline.</summary>
public class ContingenciaTests(ServidorSemSefaz servidor) : IClassFixture<ServidorSemSefaz>
{
    [Fact]
    public async Task Sem_sefaz_a_nfce_e_emitida_em_contingencia()
    {
        // This class has no IAsyncLifetime, so the setup is finished inside the test.
        await servidor.ConcluirSetup();

        var venda = await servidor.Api.Ok(HttpMethod.Post, "/api/v1/vendas/balcao", StandInsTests.VendaComNfce);

        Assert.Equal("CONTINGENCIA", venda["fiscal_status"]!.GetValue<string>());
        Assert.StartsWith("CONTINGENCIA-LOCAL-", venda["fiscal_protocolo"]!.GetValue<string>());
        var chave = venda["fiscal_chave_acesso"]!.GetValue<string>();
        Assert.Equal('9', chave[34]); // tpEmis 9 = contingência offline NFC-e
        var nfeProc = servidor.Services.GetRequiredService<FiscalEmissionService>().ObterXmlProc(chave)!;
        Assert.Contains("<tpEmis>9</tpEmis>", nfeProc);
        Assert.Contains($"<chNFe>{chave}</chNFe>", nfeProc);

        // QR Code offline: chave|2|tpAmb|dia|vNF|digVal|idCsc|hash, o mesmo no XML
        var qr = venda["fiscal_qr_code"]!.GetValue<string>();
        // Takes the text after "?p=" and splits it on '|' into the QR fields.
        var p = qr.Split("?p=")[1].Split('|');
        var digest = XDocument.Parse(nfeProc).Descendants().First(e => e.Name.LocalName == "DigestValue").Value;
        var dhEmi = XDocument.Parse(nfeProc).Descendants().First(e => e.Name.LocalName == "dhEmi").Value;
        // The day is characters 8–9 of dhEmi's yyyy-MM-dd prefix. digVal is the lowercase hex of
        // the DigestValue's UTF-8 bytes. Only the first seven fields are compared, so the hash is
        // not recomputed.
        Assert.Equal([chave, "2", "2", dhEmi[8..10], "78.80", Convert.ToHexStringLower(System.Text.Encoding.UTF8.GetBytes(digest)), "1"], p[..7]);
        // The XML must embed exactly the same QR string that the sale response returned.
        Assert.Contains($"<qrCode>{qr}</qrCode>", nfeProc);
    }
}
