// Stand-in da Vellaza Cloud (licenciamento): /api/v1/license/activate e /heartbeat como o LicenseManager os chama.
// Um servidor de licença stand-in sempre recusa: nenhuma ativação ou renovação é concedida aqui.
using System.Text.Json.Nodes;

namespace Vellaza.Stubs;

public static class LicencaCloud
{
    public static void Mapear(WebApplication app)
    {
        app.MapPost("/api/v1/license/activate", (JsonObject corpo) =>
        {
            var email = corpo["email"]?.GetValue<string>() ?? "(sem e-mail)";
            Console.WriteLine($"[LicencaCloud] Ativação recusada para {email} (hardware {corpo["hardware_id"]})");
            return Results.Json(new { mensagem = $"A conta {email} não possui assinatura ativa para ativar este terminal." }, statusCode: 403);
        });

        app.MapPost("/api/v1/license/heartbeat", (JsonObject corpo) =>
        {
            Console.WriteLine($"[LicencaCloud] Heartbeat recusado para o tenant {corpo["tenant_id"]}");
            return Results.Json(new { mensagem = $"O tenant {corpo["tenant_id"]} não possui licença ativa." }, statusCode: 403);
        });
    }
}
