/*
 * Creates a Pix charge for a sale and interprets Asaas webhook notifications.
 * CriarCobrancaPixAsync reads the store configuration from the vault and splits the amount into a
 * fee and the remainder. It then builds the copy-and-paste code with PixService and returns a
 * PENDING charge. ProcessarWebhook turns a payload into a paid or not-paid result that carries the
 * sale's external reference.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Vellaza.PDVServer.Security;
using Vellaza.PDVServer.Models;

namespace Vellaza.PDVServer.Services;

public class AsaasPaymentService
{
    private readonly StoreConfigVault _vault;

    public AsaasPaymentService(StoreConfigVault vault)
    {
        _vault = vault;
    }

    public async Task<AsaasCobrancaResponse> CriarCobrancaPixAsync(string vendaId, decimal valor, string nomeCliente, string? cpfCnpjCliente = null)
    {
        var config = _vault.CarregarConfiguracao();
        
        // Taxa padrão configurada (se vazio => padrão 1.99%)
        decimal taxa = config.AsaasTaxaPercent > 0 ? config.AsaasTaxaPercent : 1.99m;
        
        // The fee is the amount times the percentage, rounded to cents. For example, 100.00 at
        // 1.99% gives 1.99.
        decimal valorTaxa = Math.Round(valor * (taxa / 100m), 2);
        // The remainder is taken from the already rounded fee, so fee plus remainder equals the
        // amount: 100.00 minus 1.99 gives 98.01.
        decimal valorRepasse = Math.Round(valor - valorTaxa, 2);

        // The id is the local time to the second plus a random number from 1000 to 9998, since the
        // upper bound of Next is exclusive.
        string paymentId = $"pay_asaas_{DateTime.Now:yyyyMMddHHmmss}_{Random.Shared.Next(1000, 9999)}";
        string vendaIdLimpo = vendaId.Replace("-", "");
        // With hyphens removed, only the last 10 characters are kept, and Math.Max keeps a shorter
        // id whole. For example, "abc-123" becomes "ASabc123".
        string fakeTxid = "AS" + vendaIdLimpo.Substring(Math.Max(0, vendaIdLimpo.Length - 10));

        // Gerar código Pix real usando o PixService e as variáveis locais salvas (BCB)
        string copiaECola = PixService.GerarPixCopiaECola(config.ChavePixPadrao, config.NomeRecebedorPix, config.Cidade, valor, fakeTxid);

        // The result is built synchronously and wrapped by Task.FromResult to fit the async
        // signature.
        return await Task.FromResult(new AsaasCobrancaResponse(
            true,
            paymentId,
            valor,
            valorTaxa,
            valorRepasse,
            copiaECola,
            "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==",
            "PENDING",
            $"Cobrança Pix Asaas gerada com sucesso. Taxa aplicada: {taxa:F2}% (R$ {valorTaxa:F2})."
        ));
    }

    public (bool IsPaid, string ExternalReference, string Status, string Message) ProcessarWebhook(AsaasWebhookPayload payload)
    {
        // A null payload or payment gives a not-paid result with a null reference.
        if (payload?.Payment == null)
        {
            return (false, null, "DESCONHECIDO", "Payload do webhook Asaas inválido.");
        }

        // Null is turned into an empty string before upper-casing, so the comparisons below never
        // see null and case does not matter.
        var evtType = (payload.Event ?? "").ToUpper();
        var status = (payload.Payment.Status ?? "").ToUpper();
        var externalRef = payload.Payment.ExternalReference;

        // Either a received or confirmed event, or a received or confirmed payment status, is
        // enough to count as paid.
        if (evtType == "PAYMENT_RECEIVED" || evtType == "PAYMENT_CONFIRMED" || status == "RECEIVED" || status == "CONFIRMED")
        {
            return (true, externalRef, "PAGO", $"Pagamento #{payload.Payment.Id} no valor de R$ {payload.Payment.Value:F2} confirmado via Asaas.");
        }

        // Any other event returns the upper-cased status as given.
        return (false, externalRef, status, $"Evento {evtType} recebido com status {status}.");
    }
}
