// Stand-in de impressora térmica de rede (ESC/POS sobre TCP, porta 9100): guarda cada ticket recebido como texto
// ISO-8859-1 numa pasta, anotando o comando de corte (GS V), e escreve uma linha por ticket.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Vellaza.Stubs;

public static class ImpressoraRede
{
    private static readonly byte[] Corte = [0x1D, 0x56];

    public static void Iniciar(int porta, string pastaTickets, CancellationToken ct)
    {
        Directory.CreateDirectory(pastaTickets);
        var listener = new TcpListener(IPAddress.Loopback, porta);
        listener.Start();
        ct.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            var numero = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var cliente = await listener.AcceptTcpClientAsync(ct);
                    using var ms = new MemoryStream();
                    await cliente.GetStream().CopyToAsync(ms, ct);
                    Guardar(++numero, ms.ToArray(), pastaTickets);
                }
                catch (Exception) when (ct.IsCancellationRequested) { }
            }
        });
    }

    private static void Guardar(int numero, byte[] dados, string pasta)
    {
        // Bytes after the first GS V cut are dropped and other ESC/POS codes are saved as Latin-1
        // characters, whereas a real printer interprets them and keeps printing after a cut.
        var posCorte = dados.AsSpan().IndexOf(Corte);
        var texto = Encoding.Latin1.GetString(dados, 0, posCorte >= 0 ? posCorte : dados.Length).TrimEnd('\n');
        var arquivo = Path.Combine(pasta, $"ticket_{DateTime.Now:yyyyMMdd_HHmmss}_{numero:D4}.txt");
        File.WriteAllText(arquivo, texto + (posCorte >= 0 ? "\n[CORTE DE PAPEL]\n" : "\n"));
        Console.WriteLine($"[ImpressoraRede] Ticket #{numero}: {dados.Length} bytes, {(posCorte >= 0 ? "com" : "sem")} corte → {arquivo}");
    }
}
