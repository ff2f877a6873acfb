/*
 * Persists the store's settings as an AES-GCM encrypted JSON envelope in the data directory, using
 * a key derived from a fixed seed joined to the machine's hardware id. Loading creates and saves
 * the defaults when neither the vault file nor its .bak copy exists, and decrypts otherwise. It
 * also refills missing delivery fees or device settings from the defaults, saving again when it
 * does. No cache is kept, so each load reads and decrypts the file again. A tag failure is raised
 * as this namespace's SecurityException instead of falling back to defaults.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Vellaza.PDVServer.Models;

namespace Vellaza.PDVServer.Security;

/// <summary>
/// Cofre seguro tier Enterprise para configurações da loja e conexões SEFAZ.
/// Criptografa o JSON em repouso utilizando AES-256-GCM com chave derivada do HWID.
/// </summary>
public class StoreConfigVault
{
    private const int KeySizeBytes = 32;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    private readonly string _vaultFilePath;
    private readonly byte[] _derivedMasterKey;

    /// <summary>
    /// The directory is created here so that later saves can assume it exists. The key is derived
    /// once per instance, so a changed hardware id only takes effect in new instances.
    /// </summary>
    public StoreConfigVault(string? dataDirectory = null)
    {
        var dir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

        _vaultFilePath = Path.Combine(dir, "vellaza_store_config.vault");
        _derivedMasterKey = DerivarChaveMestre();
    }

    /// <summary>
    /// Each save uses a fresh random nonce, so saving identical settings twice produces different
    /// files.
    /// </summary>
    public void SalvarConfiguracao(StoreConfigDto config)
    {
        var jsonPlain = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = false });
        var plainBytes = Encoding.UTF8.GetBytes(jsonPlain);

        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var tag = new byte[TagSizeBytes];
        var ciphertext = new byte[plainBytes.Length];

        using (var aesGcm = new AesGcm(_derivedMasterKey, TagSizeBytes))
        {
            aesGcm.Encrypt(nonce, plainBytes, ciphertext, tag);
        }

        // HardwareIdHash is stored but never read by the load path; the tie to the machine comes
        // from the key itself. AtualizadoEm uses local time, unlike the UTC stamps in the endpoint
        // vault.
        var encFile = new EncryptedVaultFile(
            Versao: 1,
            NonceB64: Convert.ToBase64String(nonce),
            TagB64: Convert.ToBase64String(tag),
            PayloadB64: Convert.ToBase64String(ciphertext),
            HardwareIdHash: Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(HardwareFingerprint.ObterHardwareId()))),
            AtualizadoEm: DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        );

        var jsonFile = JsonSerializer.Serialize(encFile, new JsonSerializerOptions { WriteIndented = true });
        AtomicFileWriter.WriteAllTextAtomic(_vaultFilePath, jsonFile);
    }

    /// <summary>
    /// Only cryptographic failures are wrapped; Base64, JSON and IO exceptions propagate to the
    /// caller unchanged.
    /// </summary>
    public StoreConfigDto CarregarConfiguracao()
    {
        // Defaults are written only when both the vault file and its .bak sibling are missing, so
        // a lone backup still goes through the read path below.
        if (!File.Exists(_vaultFilePath) && !File.Exists(_vaultFilePath + ".bak"))
        {
            // Inicializar default se não existir
            var padrao = ObterConfiguracaoPadrao();
            SalvarConfiguracao(padrao);
            return padrao;
        }

        try
        {
            var json = AtomicFileWriter.ReadAllTextSafe(_vaultFilePath);
            var encFile = JsonSerializer.Deserialize<EncryptedVaultFile>(json);

            // A JSON literal null ends here, and this InvalidOperationException is not caught by
            // the handler below.
            if (encFile == null) throw new InvalidOperationException("Arquivo do cofre corrompido ou vazio.");

            var nonce = Convert.FromBase64String(encFile.NonceB64);
            var tag = Convert.FromBase64String(encFile.TagB64);
            var ciphertext = Convert.FromBase64String(encFile.PayloadB64);
            var plaintext = new byte[ciphertext.Length];

            using (var aesGcm = new AesGcm(_derivedMasterKey, TagSizeBytes))
            {
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
            }

            var jsonDecrypted = Encoding.UTF8.GetString(plaintext);
            var config = JsonSerializer.Deserialize<StoreConfigDto>(jsonDecrypted);

            if (config != null)
            {
                bool dirty = false;
                // An empty list counts as missing, so a store saved with no neighborhood fees gets
                // the five defaults back on the next load.
                if (config.TaxasPorBairro == null || config.TaxasPorBairro.Count == 0)
                {
                    config = config with { TaxasPorBairro = ObterConfiguracaoPadrao().TaxasPorBairro };
                    dirty = true;
                }

                if (config.Dispositivos == null)
                {
                    config = config with { Dispositivos = ObterConfiguracaoPadrao().Dispositivos };
                    dirty = true;
                }

                // Re-saving only when something was patched keeps ordinary loads from writing; the
                // patched file gets a new nonce.
                if (dirty)
                {
                    SalvarConfiguracao(config);
                }
            }

            // A decrypted payload of JSON null returns the defaults without saving them.
            return config ?? ObterConfiguracaoPadrao();
        }
        catch (CryptographicException ex)
        {
            // Every tag mismatch gets this message, whether the file was edited, written on a
            // machine with a different hardware id, or encrypted with a different seed.
            throw new SecurityException("VIOLAÇÃO DE SEGURANÇA DETECTADA: O arquivo de configurações foi adulterado ou copiado para outra máquina. A tag de autenticação AES-256-GCM falhou.", ex);
        }
    }

    public StoreConfigDto ObterConfiguracaoPadrao()
    {
        // Builds new lists and records on every call, so defaults patched into a loaded config
        // never share list instances with another config.
        return new StoreConfigDto(
            NomeFantasia: "MEU ESTABELECIMENTO",
            RazaoSocial: "MEU RESTAURANTE",
            Cnpj: "",
            RegimeTributario: "ISENTO",
            CnaePrincipal: 1,
            CodigoUfIbge: "35", // SP
            Uf: "SP",
            CodigoMunicipioIbge: "3550308", // SP
            Logradouro: "",
            Numero: "",
            Bairro: "",
            Cep: "",
            Telefone: "",
            CertificatePath: "",
            SenhaCertificado: "",
            EmissaoNfeHabilitada: true,
            NfceHabilitada: true,
            TerminalAutomatico: false,
            TokenExpirySeconds: 1500,
            Csc: "CODIGO-CSC-HOMOLOGACAO",
            IdCsc: "1",
            SerieNfce: 1,
            Ambiente: 2, // Default Homologação
            WhatsAppPhone: null,
            WhatsAppUrl: null,
            EstrategiaFreteDescontoRegional: "maior_valor",
            PercentualDescontoRegional: 10.0M,
            PercentualDescontoRegionalMax: 8.00M,
            NotificationEmail: "financeiro@loja.example",
            NomeFantasiaPublico: "VELLAZA BURGER & PIZZA",
            DeliveryHabilitado: true,
            LojaSlug: "vellaza-burger",
            LinkLojaOnline: "https://pedir.loja.example/loja/vellaza-burger",
            HorarioFuncionamento: "Terça a Domingo: 18:00 às 23:30",
            RegrasEntregaTexto: "Entregamos em até 50 min. Pedido mínimo R$ 30,00. Taxas calculadas por bairro.",
            PedidoMinimo: 30.00M,
            TaxasPorBairro: new List<TaxaEntregaBairroDto>
            {
                new("Centro", 6.00M, 30, true),
                new("Pontal", 7.00M, 35, true),
                new("Caborê", 8.00M, 40, true),
                new("Jabaquara", 10.00M, 45, true),
                new("Portal das Artes", 12.00M, 50, true)
            },
            CloudSaasAtivo: true,
            GatewayTokenAsaas: "asaas_vault_token_sandbox",
            AsaasTaxaPercent: 1.99M,
            AsaasConfigMode: 2,
            LogoUrl: "/api/v1/config/logo",
            LogoLocalPath: null,
            Dispositivos: new DispositivosConfigDto(
                ImpressaoProducaoAutomatica: true,
                Balanca: new BalancaConfigDto(
                    Id: "balanca_principal",
                    Nome: "Balança Checkout Toledo Prix 3",
                    PortaSerial: "COM1",
                    BaudRate: 9600,
                    DataBits: 8,
                    Protocolo: "TOLEDO_PRIX",
                    Ativo: true
                ),
                Impressoras: new List<ImpressoraConfigDto>
                {
                    new("imp_caixa", "Impressora Caixa (Cupom / DANFE)", "SPOOLER_WINDOWS", null, 9100, "POS-80", "CAIXA", 80, true, true, true),
                    new("imp_cozinha", "Impressora Cozinha (Lanches & Pizzas)", "REDE_TCP", "192.168.1.201", 9100, null, "COZINHA", 80, true, false, true),
                    new("imp_bar", "Impressora Bar (Bebidas & Chopp)", "REDE_TCP", "192.168.1.202", 9100, null, "BAR", 80, true, false, true),
                    new("imp_sobremesas", "Impressora Sobremesas (Doces & Sorvetes)", "REDE_TCP", "192.168.1.203", 9100, null, "SOBREMESAS", 80, true, false, true)
                }
            ),
            PedirAdicionalTodasCategorias: true,
            ExigirTamanhoProduto: true,
            ExigirTamanhoPizza: true,
            TaxaServicoHabilitado: true,
            TaxaServicoHabilitadaGeral: false
        );
    }

    /// <summary>
    /// Changing the seed text or the hardware id changes the key; existing vault files then fail
    /// the tag check, and loading throws SecurityException.
    /// </summary>
    private static byte[] DerivarChaveMestre()
    {
        var seed = "CHANGE_ME_VAULT_MASTER_SEED#" + HardwareFingerprint.ObterHardwareId();
        return SHA256.HashData(Encoding.UTF8.GetBytes(seed));
    }
}

/// <summary>
/// Declared in Vellaza.PDVServer.Security, so handlers that catch System.Security.SecurityException
/// do not catch it.
/// </summary>
public class SecurityException : Exception
{
    public SecurityException(string message) : base(message) { }
    public SecurityException(string message, Exception inner) : base(message, inner) { }
}
