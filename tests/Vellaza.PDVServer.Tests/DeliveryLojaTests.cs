/*
 * Tests delivery orders, couriers, the online store and the Asaas payment webhook against one
 * shared server. Before every test, store setup is completed and a heartbeat marks the PDV online.
 * Orders are created with a fixed customer paying cash. Fees and times depend on the neighbourhood
 * sent, and courier status follows the status of the orders assigned to them.
 */
using System.Net;
using System.Text.Json.Nodes;
using static Vellaza.PDVServer.Tests.Http;

namespace Vellaza.PDVServer.Tests;

/// <summary>J20 pedidos de delivery, J21 entregadores, J22 loja online, J23 webhook Asaas.</summary>
public class DeliveryLojaTests(ServidorPdv servidor) : IClassFixture<ServidorPdv>, IAsyncLifetime
{
    private readonly HttpClient _api = servidor.Api;

    /// <summary>
    /// xUnit creates a new instance per test, so this runs before each one. The online heartbeat
    /// undoes the offline state left by the rejected-order test.
    /// </summary>
    public async Task InitializeAsync()
    {
        await servidor.ConcluirSetup();
        await _api.Ok(Post, "/api/v1/loja/heartbeat", new { online = true });
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Creates a cash order asking for change for 100.00, with items 54.00 + 2 × 7.50 = 69.00. The
    /// courier id is optional.
    /// </summary>
    private Task<JsonNode> NovoPedido(string bairro, string? entregador = null) => _api.Ok(Post, "/api/v1/delivery/pedidos", new
    {
        cliente_nome = "Marta", cliente_telefone = "(24) 98888-0000", forma_pagamento = "DINHEIRO", troco_para = 100m, entregador_id = entregador,
        endereco = new { logradouro = "Rua do Comércio", numero = "12", bairro, referencia = "Casa azul" },
        itens = new[] { Item("PROD-PIZZA-FAMILIA", "Pizza Grande Família", 1, 54m), Item("PROD-BEB-03", "Guaraná Antarctica", 2, 7.50m) }
    });

    /// <summary>
    /// Sets an order status and can hand the order to a courier at the same time, as the ROTA steps
    /// do.
    /// </summary>
    private Task<JsonNode> Status(string pedido, string status, string? entregador = null) =>
        _api.Ok(Put, $"/api/v1/delivery/pedidos/{pedido}/status", new { status, entregador_id = entregador });

    /// <summary>
    /// Picks the courier by id from the full list and returns its status. First throws if the id is
    /// absent.
    /// </summary>
    private async Task<string> StatusEntregador(string id) =>
        Texto((await _api.Ok(Get, "/api/v1/delivery/entregadores")).AsArray().First(e => Texto(e!["id"]) == id)!["status"]);

    [Fact]
    public async Task J20_pedido_de_delivery_com_taxa_do_bairro_status_cancelamento_e_cupom()
    {
        var pedido = await NovoPedido("Pontal");
        var id = Texto(pedido["id"]);
        // Pontal gives a 7.00 fee and 35 minutes. 69.00 + 7.00 = 76.00, so the change to bring for
        // 100.00 is 24.00.
        Assert.Equal(69m, Valor(pedido["subtotal"]));
        Assert.Equal(7m, Valor(pedido["taxa_entrega"]));
        Assert.Equal(35, pedido["tempo_estimado_min"]!.GetValue<int>());
        Assert.Equal(24m, Valor(pedido["troco_levar"]));

        Assert.Contains((await _api.Ok(Get, "/api/v1/delivery/pedidos?status=RECEBIDO")).AsArray(), p => Texto(p!["id"]) == id);
        Assert.Equal("PREPARO", Texto((await Status(id, "PREPARO"))["status"]));
        // The dispatch coupon must carry the order code and the change. Commas are turned into
        // dots before the text is matched.
        var cupom = Texto(await _api.Ok(Get, $"/api/v1/delivery/pedidos/{id}/cupom"));
        Assert.Contains($"EXPEDIÇÃO DELIVERY #{Texto(pedido["codigo"])}", cupom);
        Assert.Contains("LEVAR TROCO: R$ 24", cupom.Replace(',', '.'));

        // Cancelling stores the reason on the order, and a status change for an unknown order
        // answers 404.
        var cancelado = await _api.Ok(Post, $"/api/v1/delivery/pedidos/{id}/cancelar", new { motivo = "Cliente desistiu" });
        Assert.Equal("CANCELADO", Texto(cancelado["status"]));
        Assert.Equal("Cliente desistiu", Texto((await _api.Ok(Get, $"/api/v1/delivery/pedidos/{id}"))["motivo_cancelamento"]));
        await _api.Falha(Put, "/api/v1/delivery/pedidos/DEL-NAO-EXISTE/status", new { status = "ROTA" }, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task J21_cadastro_de_entregadores()
    {
        // Editing with recebe_por_entrega false must zero the per-delivery fee, even though 4.00
        // is sent again.
        var novo = await _api.Ok(Post, "/api/v1/delivery/entregadores", new { nome = "Léo", telefone = "2497777", veiculo = "BICICLETA", recebe_por_entrega = true, taxa_por_entrega = 4m });
        var id = Texto(novo["id"]);
        var editado = await _api.Ok(Put, $"/api/v1/delivery/entregadores/{id}", new { nome = "Léo Santos", telefone = "2497777", veiculo = "MOTO", placa = "ABC1D23", recebe_por_entrega = false, taxa_por_entrega = 4m });
        Assert.Equal("Léo Santos", Texto(editado["nome"]));
        Assert.Equal(0m, Valor(editado["taxa_por_entrega"]));
        Assert.Contains((await _api.Ok(Get, "/api/v1/delivery/entregadores")).AsArray(), e => Texto(e!["id"]) == id);

        await _api.Ok(Delete, $"/api/v1/delivery/entregadores/{id}");
        Assert.DoesNotContain((await _api.Ok(Get, "/api/v1/delivery/entregadores")).AsArray(), e => Texto(e!["id"]) == id);
        await _api.Falha(Delete, "/api/v1/delivery/entregadores/courier-nao-existe", esperado: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Taxa_por_bairro_ou_padrao_e_entregador_em_rota_ate_entregar_ou_cancelar()
    {
        // Lowercase centro matches the Centro fee of 6.00 and 30 minutes. An unlisted
        // neighbourhood falls back to the config's default fee and 45 minutes.
        var centro = await _api.Ok(Post, "/api/v1/delivery/taxa", new { bairro = "centro" });
        Assert.Equal(6m, Valor(centro["taxa_entrega"]));
        Assert.Equal(30, centro["tempo_estimado_min"]!.GetValue<int>());
        var desconhecido = await _api.Ok(Post, "/api/v1/delivery/taxa", new { bairro = "Trindade" });
        Assert.Equal(Valor((await _api.Ok(Get, "/api/v1/config"))["taxa_entrega_padrao"]), Valor(desconhecido["taxa_entrega"]));
        Assert.Equal(45, desconhecido["tempo_estimado_min"]!.GetValue<int>());

        var entregador = Texto((await _api.Ok(Post, "/api/v1/delivery/entregadores", new { nome = "Ivo", telefone = "2491111" }))["id"]);
        var entregue = Texto((await NovoPedido("Centro"))["id"]);
        // ROTA with a courier puts the courier EM_ROTA. ENTREGUE stamps entregue_em and frees the
        // courier.
        await Status(entregue, "ROTA", entregador);
        Assert.Equal("EM_ROTA", await StatusEntregador(entregador));
        var final = await Status(entregue, "ENTREGUE");
        Assert.NotNull(final["entregue_em"]);
        await Status(entregue, "ENTREGUE");   // reenvio do status não conta outra entrega
        Assert.Equal("DISPONIVEL", await StatusEntregador(entregador));

        // A second order taken on route and then cancelled frees the courier without counting a
        // delivery, so entregas_hoje ends at 1.
        var cancelado = Texto((await NovoPedido("Caborê"))["id"]);
        await Status(cancelado, "ROTA", entregador);
        Assert.Equal("EM_ROTA", await StatusEntregador(entregador));
        await Status(cancelado, "CANCELADO");
        Assert.Equal("DISPONIVEL", await StatusEntregador(entregador));
        Assert.Equal(1, (await _api.Ok(Get, "/api/v1/delivery/entregadores")).AsArray().First(e => Texto(e!["id"]) == entregador)!["entregas_hoje"]!.GetValue<int>());
    }

    /// <summary>
    /// Builds an online-store order for Jabaquara with the given payment type and items.
    /// </summary>
    private static object PedidoOnline(string forma, params object[] itens) => new
    {
        nome_cliente = "Nina", telefone_cliente = "2496666", endereco = "Rua da Lapa", numero = "7", bairro = "Jabaquara", itens, forma_pagamento = forma
    };

    [Fact]
    public async Task J22_loja_online_info_cardapio_taxa_e_pedido_pago_com_pix_asaas()
    {
        var info = await _api.Ok(Get, "/api/v1/loja/info");
        Assert.True(info["pdv_online"]!.GetValue<bool>());
        Assert.True(info["permitir_pagamento_online"]!.GetValue<bool>());
        var cardapio = (await _api.Ok(Get, "/api/v1/loja/cardapio")).AsArray();
        Assert.Contains(cardapio, p => Texto(p!["id"]) == "PROD-BURGER-01");
        Assert.DoesNotContain(cardapio, p => Texto(p!["id"]) == "PROD-BEB-02"); // chopp: só presencial
        Assert.Equal(10m, Valor((await _api.Ok(Post, "/api/v1/loja/taxa", new { bairro = "Jabaquara" }))["taxa_entrega"]));

        // 36.90 + 7.50 = 44.40, plus the 10.00 Jabaquara fee, gives 54.40. ASAAS_PIX is stored as
        // PIX on the sale, and a PENDING charge for the same amount comes back.
        var r = await _api.Ok(Post, "/api/v1/loja/pedidos", PedidoOnline("ASAAS_PIX", Item("PROD-BURGER-01", "Burger Smash", 1, 36.90m), Item("PROD-BEB-01", "Coca-Cola Zero", 1, 7.50m)));

        Assert.Equal(54.40m, Valor(r["venda"]!["total_liquido"]));
        Assert.Equal("PIX", Texto(r["venda"]!["forma_pagamento"]));
        Assert.Equal("PENDING", Texto(r["cobranca"]!["status"]));
        Assert.Equal(54.40m, Valor(r["cobranca"]!["valor_bruto"]));
        Assert.StartsWith("000201", Texto(r["cobranca"]!["pix_copia_e_cola"]));
    }

    [Fact]
    public async Task Pedido_online_recusa_minimo_item_so_presencial_e_pix_com_pdv_offline()
    {
        // Two guaranás at 15.00 fall under the minimum order, and chopp is refused as in-person
        // only.
        Assert.Contains("valor mínimo", await _api.Falha(Post, "/api/v1/loja/pedidos", PedidoOnline("DINHEIRO", Item("PROD-BEB-03", "Guaraná", 2, 7.50m))));
        Assert.Contains("exclusivo para consumo presencial", await _api.Falha(Post, "/api/v1/loja/pedidos", PedidoOnline("DINHEIRO", Item("PROD-BEB-02", "Chopp Pilsen", 3, 14m))));

        // With the PDV reported offline, an ASAAS_PIX order is refused, but a cash order is
        // accepted with no charge attached.
        Assert.False((await _api.Ok(Post, "/api/v1/loja/heartbeat", new { online = false }))["pdv_online"]!.GetValue<bool>());
        Assert.Contains("offline", await _api.Falha(Post, "/api/v1/loja/pedidos", PedidoOnline("ASAAS_PIX", Item("PROD-PRATO-01", "Picanha", 1, 68.90m))));
        var naEntrega = await _api.Ok(Post, "/api/v1/loja/pedidos", PedidoOnline("DINHEIRO", Item("PROD-PRATO-01", "Picanha", 1, 68.90m)));
        Assert.Null(naEntrega["cobranca"]);
    }

    [Fact]
    public async Task J23_webhook_asaas_confirma_pagamento_recebido()
    {
        // PAYMENT_RECEIVED is reported as paid, with the externalReference echoed back.
        // PAYMENT_CREATED with PENDING is not paid and keeps its status.
        var pago = await _api.Ok(Post, "/api/v1/asaas/webhook", new { @event = "PAYMENT_RECEIVED", payment = new { id = "pay_1", customer = "cus_1", value = 54.4m, status = "RECEIVED", externalReference = "VND-123" } });
        Assert.True(pago["pago"]!.GetValue<bool>());
        Assert.Equal("VND-123", Texto(pago["referencia_externa"]));

        var criado = await _api.Ok(Post, "/api/v1/asaas/webhook", new { @event = "PAYMENT_CREATED", payment = new { id = "pay_2", customer = "cus_1", value = 10m, status = "PENDING", externalReference = "VND-124" } });
        Assert.False(criado["pago"]!.GetValue<bool>());
        Assert.Equal("PENDING", Texto(criado["status"]));
    }
}
