// Stand-in do servidor de atualizações: /api/v1/update/check como o UpdateService o chama, e o pacote zip que ele
// oferece, com o SHA-256 calculado dos bytes servidos.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Vellaza.Stubs;

public static class ServidorUpdate
{
    public static void Mapear(WebApplication app, string versao)
    {
        var pacote = MontarPacote(versao);
        var sha256 = Convert.ToHexString(SHA256.HashData(pacote)).ToLowerInvariant();
        var caminhoPacote = $"/api/v1/update/pacotes/vellaza-pdv-server-{versao}.zip";

        app.MapGet("/api/v1/update/check", (string? current_version) =>
        {
            Console.WriteLine($"[ServidorUpdate] Checagem da versão {current_version}: oferecida {versao}");
            return Results.Json(new
            {
                versao_disponivel = versao,
                obrigatoria = false,
                changelog = $"Vellaza PDV Server {versao} (instalada: {current_version})",
                download_url = caminhoPacote,
                sha256
            });
        });
        app.MapGet(caminhoPacote, () => Results.File(pacote, "application/zip"));
    }

    private static byte[] MontarPacote(string versao)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            using var s = zip.CreateEntry("versao.txt").Open();
            s.Write(Encoding.UTF8.GetBytes(versao));
        }
        return ms.ToArray();
    }
}
