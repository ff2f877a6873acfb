/*
 * Keeps the cloud API and update-server URLs in a JSON file encrypted with AES-GCM, and falls back
 * to a built-in production config when that file is absent or unreadable. The key is the SHA-256
 * of a constant seed, so every install derives the same key and a file saved on one machine opens
 * on another. Loading, saving, importing and clearing all go through the single _cachedConfig
 * field, so after the first load, reads never touch disk until a writer replaces the cache. Both
 * URLs always come out trimmed of trailing slashes, and an empty update URL takes the cloud URL.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Vellaza.PDVServer.Security;

/// <summary>
/// Envelope stored as JSON in vellaza_endpoint.enc. It holds the nonce, GCM tag and ciphertext,
/// each as Base64, plus AtualizadoEm as a UTC round-trip timestamp; Versao is written as 1.
/// </summary>
public record EncryptedEndpointFile(
    int Versao,
    string NonceB64,
    string TagB64,
    string PayloadB64,
    string AtualizadoEm);

/// <summary>
/// Same envelope with an added HardwareIdHash field. StoreConfigVault writes it and fills the hash
/// with the uppercase hex SHA-256 of the hardware id.
/// </summary>
public record EncryptedVaultFile(
    int Versao,
    string NonceB64,
    string TagB64,
    string PayloadB64,
    string HardwareIdHash,
    string AtualizadoEm);

public class ServerEndpointVault
{
    private const int KeySizeBytes = 32;
    /// <summary>
    /// AesGcm only accepts a 12-byte nonce, and 16 bytes is the largest tag it supports. A nonce
    /// must not repeat under one key, so each save draws a fresh random one.
    /// </summary>
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;
    private const string EndpointMasterSeed = "CHANGE_ME_ENDPOINT_MASTER_SEED";

    private readonly string _endpointFilePath;
    private readonly byte[] _derivedKey;
    private readonly ServerEndpointConfig _defaultConfig;
    /// <summary>
    /// Null until the first load or write; after that, every reader gets this instance.
    /// </summary>
    private ServerEndpointConfig? _cachedConfig;

    /// <summary>
    /// Without a root directory, the file sits beside the application binaries. A blank fallbackUrl
    /// yields the placeholder cloud URL; otherwise every trailing slash is removed, so a value
    /// ending in "//" loses both.
    /// </summary>
    public ServerEndpointVault(string? rootDirectory = null, string? fallbackUrl = null)
    {
        var root = rootDirectory ?? AppContext.BaseDirectory;
        _endpointFilePath = Path.Combine(root, "vellaza_endpoint.enc");
        _derivedKey = DerivarChave();

        var fallback = !string.IsNullOrWhiteSpace(fallbackUrl) ? fallbackUrl.TrimEnd('/') : "https://cloud.example";
        // CriadoEm is stamped once, at construction, so the default keeps the same timestamp for
        // the vault's whole lifetime.
        _defaultConfig = new ServerEndpointConfig(
            CloudApiUrl: fallback,
            UpdateServerUrl: fallback,
            Ambiente: "PRODUCAO",
            CriadoEm: DateTime.UtcNow.ToString("o"),
            Notas: "Configuração padrão oficial Vellaza Cloud"
        );
    }

    public string CaminhoArquivo => _endpointFilePath;

    /// <summary>
    /// True whenever the file exists now, even if it would fail to decrypt.
    /// </summary>
    public bool TemArquivoCustomizado()
    {
        return File.Exists(_endpointFilePath);
    }

    /// <summary>
    /// Checks run in this order: cache, missing file, empty JSON, decryption, then content. Every
    /// failure ends at the default config, and whatever is returned is cached, so a bad file is not
    /// retried until the cache is replaced.
    /// </summary>
    public ServerEndpointConfig CarregarConfiguracao()
    {
        if (_cachedConfig != null)
        {
            return _cachedConfig;
        }

        if (!File.Exists(_endpointFilePath))
        {
            _cachedConfig = _defaultConfig;
            return _cachedConfig;
        }

        try
        {
            var json = File.ReadAllText(_endpointFilePath, Encoding.UTF8);
            // Uses default, case-sensitive options, so property names must match those that
            // SalvarConfiguracao writes.
            var encFile = JsonSerializer.Deserialize<EncryptedEndpointFile>(json);

            if (encFile == null)
            {
                Console.WriteLine("[ServerEndpointVault] Aviso: Arquivo vellaza_endpoint.enc vazio. Usando fallback.");
                _cachedConfig = _defaultConfig;
                return _cachedConfig;
            }

            var nonce = Convert.FromBase64String(encFile.NonceB64);
            var tag = Convert.FromBase64String(encFile.TagB64);
            var payloadCiphertext = Convert.FromBase64String(encFile.PayloadB64);
            // GCM ciphertext has the same length as its plaintext, so the output buffer is sized
            // from it.
            var plaintext = new byte[payloadCiphertext.Length];

            using (var aesGcm = new AesGcm(_derivedKey, TagSizeBytes))
            {
                // Throws CryptographicException when the tag does not match, meaning the file was
                // altered or encrypted under another key.
                aesGcm.Decrypt(nonce, payloadCiphertext, tag, plaintext);
            }

            var jsonDecrypted = Encoding.UTF8.GetString(plaintext);
            var config = JsonSerializer.Deserialize<ServerEndpointConfig>(jsonDecrypted);

            // A config that decrypts but has a blank CloudApiUrl skips this block and falls
            // through to the default below without any log line.
            if (config != null && !string.IsNullOrWhiteSpace(config.CloudApiUrl))
            {
                // For example, a CloudApiUrl ending in "/api//" becomes ".../api", and a blank
                // UpdateServerUrl is replaced by that same trimmed CloudApiUrl.
                _cachedConfig = config with
                {
                    CloudApiUrl = config.CloudApiUrl.TrimEnd('/'),
                    UpdateServerUrl = (string.IsNullOrWhiteSpace(config.UpdateServerUrl) ? config.CloudApiUrl : config.UpdateServerUrl).TrimEnd('/')
                };
                Console.WriteLine($"[ServerEndpointVault] Endpoint criptografado carregado com sucesso! Cloud: {_cachedConfig.CloudApiUrl} | Update: {_cachedConfig.UpdateServerUrl} | Ambiente: {_cachedConfig.Ambiente}");
                return _cachedConfig;
            }
        }
        catch (CryptographicException ex)
        {
            Console.WriteLine($"[ServerEndpointVault] ALERTA DE SEGURANÇA: Falha na validação do arquivo vellaza_endpoint.enc: {ex.Message}. Revertendo para padrão.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ServerEndpointVault] Erro ao ler vellaza_endpoint.enc: {ex.Message}. Revertendo para padrão.");
        }

        _cachedConfig = _defaultConfig;
        return _cachedConfig;
    }

    /// <summary>
    /// Normalizes the URLs the same way the loader does, and keeps an existing CriadoEm, stamping
    /// UTC now only when it is null.
    /// </summary>
    public void SalvarConfiguracao(ServerEndpointConfig config)
    {
        var sanitized = config with
        {
            CloudApiUrl = config.CloudApiUrl.TrimEnd('/'),
            UpdateServerUrl = (string.IsNullOrWhiteSpace(config.UpdateServerUrl) ? config.CloudApiUrl : config.UpdateServerUrl).TrimEnd('/'),
            CriadoEm = config.CriadoEm ?? DateTime.UtcNow.ToString("o")
        };

        var jsonPlain = JsonSerializer.Serialize(sanitized, new JsonSerializerOptions { WriteIndented = false });
        var plainBytes = Encoding.UTF8.GetBytes(jsonPlain);

        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var tag = new byte[TagSizeBytes];
        var ciphertext = new byte[plainBytes.Length];

        using (var aesGcm = new AesGcm(_derivedKey, TagSizeBytes))
        {
            aesGcm.Encrypt(nonce, plainBytes, ciphertext, tag);
        }

        var encFile = new EncryptedEndpointFile(
            Versao: 1,
            NonceB64: Convert.ToBase64String(nonce),
            TagB64: Convert.ToBase64String(tag),
            PayloadB64: Convert.ToBase64String(ciphertext),
            AtualizadoEm: DateTime.UtcNow.ToString("o")
        );

        var jsonFile = JsonSerializer.Serialize(encFile, new JsonSerializerOptions { WriteIndented = true });
        // The cache is updated only after this write returns, so if writing throws, the previously
        // cached config stays in place.
        File.WriteAllText(_endpointFilePath, jsonFile, Encoding.UTF8);

        _cachedConfig = sanitized;
        Console.WriteLine($"[ServerEndpointVault] Arquivo vellaza_endpoint.enc salvo com sucesso em {_endpointFilePath}");
    }

    /// <summary>
    /// Validates an uploaded envelope by decrypting it with this vault's key before anything is
    /// written. On success, the uploaded text is stored verbatim, so its nonce and tag stay valid
    /// for later loads. The StreamReader disposes the caller's stream when done. Returns a success
    /// flag, a user-facing message, and either the normalized config or null.
    /// </summary>
    public async Task<(bool Sucesso, string Mensagem, ServerEndpointConfig? Config)> ImportarArquivoAsync(Stream stream)
    {
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var content = await reader.ReadToEndAsync();

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Property matching is case-insensitive here, unlike in CarregarConfiguracao.
            var encFile = JsonSerializer.Deserialize<EncryptedEndpointFile>(content, options);

            // An empty payload is rejected early; a missing nonce or tag surfaces later as an
            // exception caught below.
            if (encFile == null || string.IsNullOrWhiteSpace(encFile.PayloadB64))
            {
                return (false, "Arquivo de endpoint inválido ou corrompido.", null);
            }

            var nonce = Convert.FromBase64String(encFile.NonceB64);
            var tag = Convert.FromBase64String(encFile.TagB64);
            var payload = Convert.FromBase64String(encFile.PayloadB64);
            var plaintext = new byte[payload.Length];

            using (var aesGcm = new AesGcm(_derivedKey, TagSizeBytes))
            {
                aesGcm.Decrypt(nonce, payload, tag, plaintext);
            }

            var jsonDecrypted = Encoding.UTF8.GetString(plaintext);
            var config = JsonSerializer.Deserialize<ServerEndpointConfig>(jsonDecrypted, options);

            if (config == null || string.IsNullOrWhiteSpace(config.CloudApiUrl))
            {
                return (false, "O payload descriptografado não contém endpoints válidos.", null);
            }

            var directory = Path.GetDirectoryName(_endpointFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await File.WriteAllTextAsync(_endpointFilePath, content, Encoding.UTF8);
            _cachedConfig = config = config with
            {
                CloudApiUrl = config.CloudApiUrl.TrimEnd('/'),
                UpdateServerUrl = (string.IsNullOrWhiteSpace(config.UpdateServerUrl) ? config.CloudApiUrl : config.UpdateServerUrl).TrimEnd('/')
            };
            
            return (true, $"Endpoint atualizado para: {config.CloudApiUrl} (Ambiente: {config.Ambiente})", config);
        }
        catch (CryptographicException)
        {
            return (false, "Falha de autenticação criptográfica: a chave do arquivo não confere com o sistema Vellaza.", null);
        }
        catch (Exception ex)
        {
            return (false, $"Erro ao importar arquivo: {ex.Message}", null);
        }
    }

    /// <summary>
    /// After deletion the cache points at the default, so the next load returns it without checking
    /// disk.
    /// </summary>
    public void LimparConfiguracaoCustomizada()
    {
        if (File.Exists(_endpointFilePath))
        {
            File.Delete(_endpointFilePath);
        }
        _cachedConfig = _defaultConfig;
    }

    /// <summary>
    /// SHA-256 yields exactly 32 bytes, which is the AES-256 key size. Because the method is
    /// static, the same key can be derived without an instance.
    /// </summary>
    public static byte[] DerivarChave()
    {
        var seedBytes = Encoding.UTF8.GetBytes(EndpointMasterSeed);
        return SHA256.HashData(seedBytes);
    }
}
