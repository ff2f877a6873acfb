// Stand-ins dos servidores que o Vellaza PDV Server chama e que não existem nesta máquina:
// SEFAZ (autorização NFC-e), Vellaza Cloud (licença), servidor de atualizações e impressora de rede ESC/POS.
// Tudo escuta só em 127.0.0.1. Uso: dotnet run --project stubs/Vellaza.Stubs [-- --porta 5060 --porta-impressora 9100 --versao 1.1.0 --tickets tickets]
namespace Vellaza.Stubs;

public static class StandIns
{
    public static async Task Main(string[] args)
    {
        var app = await IniciarAsync(args);
        await app.WaitForShutdownAsync();
    }

    public static async Task<WebApplication> IniciarAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var porta = builder.Configuration.GetValue("porta", 5060);
        var portaImpressora = builder.Configuration.GetValue("porta-impressora", 9100);
        var versao = builder.Configuration["versao"] ?? "1.1.0";
        var pastaTickets = Path.GetFullPath(builder.Configuration["tickets"] ?? "tickets");

        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{porta}");
        SefazAutorizacao.Mapear(app);
        LicencaCloud.Mapear(app);
        ServidorUpdate.Mapear(app, versao);
        await app.StartAsync();
        ImpressoraRede.Iniciar(portaImpressora, pastaTickets, app.Lifetime.ApplicationStopping);

        Console.WriteLine($"[StandIns] SEFAZ, licença e update em http://127.0.0.1:{porta} (versão oferecida {versao})");
        Console.WriteLine($"[StandIns] Impressora ESC/POS em 127.0.0.1:{portaImpressora}, tickets em {pastaTickets}");
        return app;
    }
}
