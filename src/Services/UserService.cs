/*
 * Keeps the user accounts in memory, mirrors them to a users.json file under the data directory,
 * and handles sign-in, session tokens and supervisor approval. The constructor loads the file, or
 * seeds four default accounts when the file is empty or holds no users, and every create, update,
 * deactivate or password change rewrites the whole file. Sign-in goes through Autenticar: a
 * per-IP-and-login failure counter may block attempts, then the PIN or password is hashed with the
 * user's salt and compared. On success an in-memory token is issued, which ValidarToken later
 * resolves back to the user.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Services;

public class UserService
{
    /// <summary>
    /// Full path of users.json, fixed in the constructor and used by every load and save.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Accounts keyed by Id; this dictionary is the source that PersistirEmDisco serializes, so any
    /// change must be written here before persisting.
    /// </summary>
    private readonly ConcurrentDictionary<string, UsuarioEntidade> _usuarios = new();
    /// <summary>
    /// Token to (user Id, expiry) map, kept only in memory; nothing in this class writes it to
    /// disk, so a restart drops every session.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string UsuarioId, DateTime Expiracao)> _sessoesAtivas = new();
    /// <summary>
    /// Serializes file writes so two concurrent saves cannot interleave.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Failure state for one "ip:login" key: consecutive failures, an optional lock-until instant
    /// (UTC) and the time of the last failure, which decides whether the count continues.
    /// </summary>
    public record BruteForceTracker(int TentativasFalhas, DateTime? BloqueadoAte, DateTime UltimaTentativa);
    private readonly ConcurrentDictionary<string, BruteForceTracker> _bruteForceControle = new();

    /// <summary>
    /// Loading runs inside the constructor, so a corrupt users.json makes construction throw.
    /// </summary>
    public UserService(string dataDir)
    {
        _filePath = Path.Combine(dataDir, "users.json");
        CarregarOuInicializarSeed();
    }

    /// <summary>
    /// Three outcomes: a non-empty list replaces the in-memory accounts and returns early; a read
    /// or parse error is logged and rethrown; an empty file, whitespace, a null result or an empty
    /// list falls through to the default seed.
    /// </summary>
    private void CarregarOuInicializarSeed()
    {
        try
        {
            var raw = AtomicFileWriter.ReadAllTextSafe(_filePath);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var loaded = JsonSerializer.Deserialize<List<UsuarioEntidade>>(raw);
                if (loaded != null && loaded.Count > 0)
                {
                    // Entries are assigned by Id, so if the file repeats an Id the last one wins.
                    _usuarios.Clear();
                    foreach (var u in loaded)
                    {
                        _usuarios[u.Id] = u;
                    }

                    // Garante que o gerente seja sempre carregado/criado mesmo em instâncias já existentes
                    if (!_usuarios.Values.Any(u => u.Perfil == "GERENTE"))
                    {
                        // A fresh salt is shared by this account's PIN and password hashes.
                        var salt = Guid.NewGuid().ToString("N");
                        var gerente = new UsuarioEntidade(
                            Id: "usr-gerente-01",
                            Nome: "Gerente Operacional",
                            Login: "gerente",
                            Telefone: "(11) 98888-2222",
                            Perfil: "GERENTE",
                            TipoConta: "LOCAL",
                            PrecisaMudarSenha: true,
                            Ativo: true,
                            DescontoMaximoPercentual: 5.0m,
                            PodeCancelarItens: true,
                            PodeSangriaSuprimento: true,
                            Permissoes: new List<string>
                            {
                                "admin.gerencia",
                                "caixa.operar",
                                "mesas.pedir",
                                "fiscal.gerenciar",
                                "estorno.autorizar",
                                "caixa.fechamento"
                            },
                            PinHash: HashPinOuSenha("3333", salt),
                            SenhaHash: HashPinOuSenha("gerente123", salt),
                            Salt: salt,
                            CriadoEm: DateTime.UtcNow.ToString("o"),
                            UltimoAcesso: null
                        );
                        _usuarios[gerente.Id] = gerente;
                        // Written back at once so the added manager survives a restart even if
                        // nothing else changes.
                        PersistirEmDisco();
                    }

                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UserService] Erro ao carregar users.json: {ex.Message}.");
            throw;
        }

        // Reached only when nothing usable was loaded; the seed overwrites the file.
        CriarSeedPadrao();
    }

    private void CriarSeedPadrao()
    {
        // Clears first so the seed is the only content before it is persisted.
        _usuarios.Clear();
        // Each seeded account gets its own random salt (32 hex chars from a GUID), so identical
        // secrets still produce different hashes.
        var salt = Guid.NewGuid().ToString("N");

        // 1. Admin Geral
        var admin = new UsuarioEntidade(
            Id: "usr-admin-01",
            Nome: "Administrador Geral",
            Login: "admin",
            Telefone: "(11) 99999-0000",
            Perfil: "ADMIN",
            TipoConta: "VELLAZA_ADMIN",
            PrecisaMudarSenha: true,
            Ativo: true,
            DescontoMaximoPercentual: 100.0m,
            PodeCancelarItens: true,
            PodeSangriaSuprimento: true,
            Permissoes: new List<string>
            {
                "*",
                "admin.tudo",
                "caixa.operar",
                "mesas.pedir",
                "fiscal.gerenciar",
                "fiscal.download_xml"
            },
            PinHash: HashPinOuSenha("123456", salt),
            SenhaHash: HashPinOuSenha("123456", salt), // Senha inicial: 123456
            Salt: salt,
            CriadoEm: DateTime.UtcNow.ToString("o"),
            UltimoAcesso: null
        );
        _usuarios[admin.Id] = admin;

        // 2. Caixa Padrão
        var cSalt = Guid.NewGuid().ToString("N");
        // Cash operator account: may cancel nothing but may do cash withdrawals and top-ups, with
        // a 10% discount cap.
        var caixa = new UsuarioEntidade(
            Id: "usr-caixa-01",
            Nome: "Operador de Caixa",
            Login: "caixa",
            Telefone: "(11) 98888-1111",
            Perfil: "CAIXA",
            TipoConta: "LOCAL",
            PrecisaMudarSenha: true, // Senha padrão: trocada no primeiro acesso
            Ativo: true,
            DescontoMaximoPercentual: 10.0m,
            PodeCancelarItens: false,
            PodeSangriaSuprimento: true,
            Permissoes: new List<string>
            {
                "caixa.operar",
                "balcao.vender",
                "mesas.receber",
                "delivery.operar",
                "comandas.operar"
            },
            PinHash: HashPinOuSenha("1111", cSalt),
            SenhaHash: HashPinOuSenha("caixa123", cSalt),
            Salt: cSalt,
            CriadoEm: DateTime.UtcNow.ToString("o"),
            UltimoAcesso: null
        );
        _usuarios[caixa.Id] = caixa;

        // 3. Garçom Padrão
        var gSalt = Guid.NewGuid().ToString("N");
        var garcom = new UsuarioEntidade(
            Id: "usr-garcom-01",
            Nome: "Garçom Carlos",
            Login: "garcom",
            Telefone: "(11) 97777-2222",
            Perfil: "GARCOM",
            TipoConta: "LOCAL",
            PrecisaMudarSenha: true,
            Ativo: true,
            DescontoMaximoPercentual: 0.0m,
            PodeCancelarItens: false,
            PodeSangriaSuprimento: false,
            Permissoes: new List<string>
            {
                "mesas.visualizar",
                "mesas.pedir",
                "comandas.lancar",
                "mobile.acesso"
            },
            PinHash: HashPinOuSenha("2222", gSalt),
            SenhaHash: HashPinOuSenha("garcom123", gSalt),
            Salt: gSalt,
            CriadoEm: DateTime.UtcNow.ToString("o"),
            UltimoAcesso: null
        );
        _usuarios[garcom.Id] = garcom;

        // 4. Conta Contador Fiscal (Exemplo vinculado a contador externo)
        var cntSalt = Guid.NewGuid().ToString("N");
        // No PIN hash, so this account can only sign in with its password.
        var contador = new UsuarioEntidade(
            Id: "usr-contador-01",
            Nome: "Contador Fiscal",
            Login: "contador",
            Telefone: "(11) 96666-3333",
            Perfil: "CONTADOR",
            TipoConta: "VELLAZA_CONVITE",
            PrecisaMudarSenha: true,
            Ativo: true,
            DescontoMaximoPercentual: 0.0m,
            PodeCancelarItens: false,
            PodeSangriaSuprimento: false,
            Permissoes: new List<string>
            {
                "fiscal.visualizar",
                "fiscal.relatorios",
                "fiscal.download_xml"
            },
            PinHash: null,
            SenhaHash: HashPinOuSenha("contador123", cntSalt),
            Salt: cntSalt,
            CriadoEm: DateTime.UtcNow.ToString("o"),
            UltimoAcesso: null
        );
        _usuarios[contador.Id] = contador;

        // One write for all four accounts after the dictionary is filled.
        PersistirEmDisco();
    }

    /// <summary>
    /// Serializes a snapshot of all accounts as indented JSON and hands it to the atomic writer;
    /// errors are logged and rethrown to the caller.
    /// </summary>
    private void PersistirEmDisco()
    {
        lock (_lock)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(_usuarios.Values.ToList(), options);
                AtomicFileWriter.WriteAllTextAtomic(_filePath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UserService] Erro ao persistir users.json: {ex.Message}");
                throw;
            }
        }
    }

    /// <summary>
    /// Hashes "secret:salt:constant" as UTF-8 with SHA-256 and returns 64 uppercase hex characters;
    /// the same function is used for PINs and passwords, so checks only re-hash and compare
    /// strings.
    /// </summary>
    public static string HashPinOuSenha(string segredo, string salt)
    {
        var input = $"{segredo}:{salt}:VELLAZA_RBAC_2026";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Sorts ADMIN first, CAIXA second and every other profile third, then by name; with
    /// apenasAtivos false, inactive users are included.
    /// </summary>
    public List<UsuarioDto> ListarTodos(bool apenasAtivos = false)
    {
        return _usuarios.Values
            .Where(u => !apenasAtivos || u.Ativo)
            .OrderBy(u => u.Perfil == "ADMIN" ? 0 : (u.Perfil == "CAIXA" ? 1 : 2))
            .ThenBy(u => u.Nome)
            .Select(u => u.ToDto())
            .ToList();
    }

    /// <summary>
    /// Always active users only, with one more sort tier: ADMIN 0, CAIXA 1, GARCOM 2, others 3,
    /// then by name.
    /// </summary>
    public List<UsuarioDto> ListarPublico()
    {
        return _usuarios.Values
            .Where(u => u.Ativo)
            .OrderBy(u => u.Perfil == "ADMIN" ? 0 : (u.Perfil == "CAIXA" ? 1 : (u.Perfil == "GARCOM" ? 2 : 3)))
            .ThenBy(u => u.Nome)
            .Select(u => u.ToDto())
            .ToList();
    }

    public UsuarioDto? ObterPorId(string id)
    {
        // Returns null for an unknown Id rather than throwing.
        return _usuarios.TryGetValue(id, out var u) ? u.ToDto() : null;
    }

    public UsuarioDto? CriarUsuario(CriarUsuarioRequest req)
    {
        // The duplicate check is case-insensitive on the trimmed login, so "Caixa " clashes with a
        // stored "caixa"; a clash returns null.
        if (_usuarios.Values.Any(x => x.Login.Equals(req.Login.Trim(), StringComparison.OrdinalIgnoreCase))) return null;
        var salt = Guid.NewGuid().ToString("N");
        // Id is "usr-" plus the first 8 hex chars of a new GUID, e.g. "usr-3f9a1c2b".
        var id = $"usr-{Guid.NewGuid().ToString("N")[..8]}";

        // An explicit permission list wins; otherwise the defaults for the requested profile are
        // used.
        var perms = req.Permissoes ?? ObterPermissoesPadraoPorPerfil(req.Perfil);
        var mudarSenha = req.PrecisaMudarSenha ?? true;

        // Login is stored lowercased and Perfil uppercased, which is what the case-sensitive
        // profile checks elsewhere rely on; a blank PIN or password leaves that hash null, so that
        // credential cannot be used to sign in.
        var novo = new UsuarioEntidade(
            Id: id,
            Nome: req.Nome.Trim(),
            Login: req.Login.Trim().ToLowerInvariant(),
            Telefone: req.Telefone?.Trim(),
            Perfil: req.Perfil.ToUpperInvariant(),
            TipoConta: string.IsNullOrWhiteSpace(req.TipoConta) ? "LOCAL" : req.TipoConta,
            PrecisaMudarSenha: mudarSenha,
            Ativo: true,
            DescontoMaximoPercentual: req.DescontoMaximoPercentual,
            PodeCancelarItens: req.PodeCancelarItens,
            PodeSangriaSuprimento: req.PodeSangriaSuprimento,
            Permissoes: perms,
            PinHash: !string.IsNullOrWhiteSpace(req.Pin) ? HashPinOuSenha(req.Pin.Trim(), salt) : null,
            SenhaHash: !string.IsNullOrWhiteSpace(req.Senha) ? HashPinOuSenha(req.Senha.Trim(), salt) : null,
            Salt: salt,
            CriadoEm: DateTime.UtcNow.ToString("o"),
            UltimoAcesso: null
        );

        _usuarios[novo.Id] = novo;
        PersistirEmDisco();
        return novo.ToDto();
    }

    /// <summary>
    /// Returns null for an unknown Id; otherwise replaces the whole record, keeping only salt,
    /// creation time, last access and any hash not being changed.
    /// </summary>
    public UsuarioDto? AtualizarUsuario(string id, AtualizarUsuarioRequest req)
    {
        if (!_usuarios.TryGetValue(id, out var u)) return null;

        var novoPinHash = u.PinHash;
        if (!string.IsNullOrWhiteSpace(req.NovoPin))
        {
            // New secrets reuse the existing salt, so the stored Salt stays valid for both hashes.
            novoPinHash = HashPinOuSenha(req.NovoPin.Trim(), u.Salt);
        }

        var novoSenhaHash = u.SenhaHash;
        if (!string.IsNullOrWhiteSpace(req.NovaSenha))
        {
            novoSenhaHash = HashPinOuSenha(req.NovaSenha.Trim(), u.Salt);
        }

        // Permissions resolve in order: the request's list, then the new profile's defaults if
        // Perfil changed (case-insensitively), else the current list.
        var perms = req.Permissoes ?? (!req.Perfil.Equals(u.Perfil, StringComparison.OrdinalIgnoreCase) ? ObterPermissoesPadraoPorPerfil(req.Perfil) : u.Permissoes);

        var atualizado = u with
        {
            Nome = req.Nome.Trim(),
            Login = req.Login.Trim().ToLowerInvariant(),
            Telefone = req.Telefone?.Trim() ?? u.Telefone,
            Perfil = req.Perfil.ToUpperInvariant(),
            PrecisaMudarSenha = req.PrecisaMudarSenha ?? u.PrecisaMudarSenha,
            Ativo = req.Ativo,
            DescontoMaximoPercentual = req.DescontoMaximoPercentual,
            PodeCancelarItens = req.PodeCancelarItens,
            PodeSangriaSuprimento = req.PodeSangriaSuprimento,
            Permissoes = perms,
            PinHash = novoPinHash,
            SenhaHash = novoSenhaHash
        };

        _usuarios[id] = atualizado;
        PersistirEmDisco();
        // Sessions are dropped only when a hash actually changed; re-entering the same PIN yields
        // the same hash and keeps existing tokens.
        if (novoSenhaHash != u.SenhaHash || novoPinHash != u.PinHash) RevogarSessoes(id);
        return atualizado.ToDto();
    }

    /// <summary>
    /// Only flips Ativo; tokens stay in the session map but ValidarToken rejects and removes them
    /// on their next use.
    /// </summary>
    public bool InativarUsuario(string id)
    {
        if (!_usuarios.TryGetValue(id, out var u)) return false;

        var inativo = u with { Ativo = false };
        _usuarios[id] = inativo;
        PersistirEmDisco();
        return true;
    }

    public LoginResponseDto Autenticar(LoginRequest req, string? clientIp = null)
    {
        var ip = string.IsNullOrWhiteSpace(clientIp) ? "127.0.0.1" : clientIp.Trim();
        var loginKey = (!string.IsNullOrWhiteSpace(req.UsuarioId) ? req.UsuarioId : req.Login ?? "anonimo").Trim().ToLowerInvariant();
        var trackerKey = $"{ip}:{loginKey}";

        // 1. Verificar Bloqueio por Brute-Force
        if (_bruteForceControle.TryGetValue(trackerKey, out var tracker))
        {
            // While locked, no credential is checked; remaining time rounds up, so 42.3 s left
            // reports 43.
            if (tracker.BloqueadoAte.HasValue && tracker.BloqueadoAte.Value > DateTime.UtcNow)
            {
                var totalSegundos = (int)Math.Ceiling((tracker.BloqueadoAte.Value - DateTime.UtcNow).TotalSeconds);
                return new LoginResponseDto(
                    Sucesso: false,
                    Mensagem: $"Terminal bloqueado por excesso de tentativas. Aguarde {totalSegundos}s para tentar novamente.",
                    Token: null,
                    Usuario: null,
                    PrecisaMudarSenha: false,
                    Bloqueado: true,
                    SegundosRestantes: totalSegundos,
                    TentativasRestantes: 0
                );
            }
            else if (tracker.BloqueadoAte.HasValue && tracker.BloqueadoAte.Value <= DateTime.UtcNow)
            {
                // Janela expirou, zera
                _bruteForceControle.TryRemove(trackerKey, out _);
            }
        }

        UsuarioEntidade? u = null;
        if (!string.IsNullOrWhiteSpace(req.UsuarioId))
        {
            // Lookup by Id is an exact key match, while lookup by login ignores case.
            _usuarios.TryGetValue(req.UsuarioId, out u);
        }
        else if (!string.IsNullOrWhiteSpace(req.Login))
        {
            u = _usuarios.Values.FirstOrDefault(x => x.Login.Equals(req.Login.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // An unknown or inactive user counts as a failed attempt against the same key.
        if (u == null || !u.Ativo)
        {
            return RegistrarFalhaLogin(trackerKey, "Usuário não encontrado ou inativo.");
        }

        // Verifica credenciais (PIN de 4-6 dígitos ou Senha)
        bool credencialValida = false;

        // The PIN is tried first; the password is checked only if no PIN matched, so a request may
        // carry both.
        if (!string.IsNullOrWhiteSpace(req.Pin))
        {
            var pinFornecido = req.Pin.Trim();
            if (!string.IsNullOrWhiteSpace(u.PinHash))
            {
                var hash = HashPinOuSenha(pinFornecido, u.Salt);
                if (hash == u.PinHash) credencialValida = true;
            }
        }

        if (!credencialValida && !string.IsNullOrWhiteSpace(req.Senha))
        {
            var senhaFornecida = req.Senha.Trim();
            if (!string.IsNullOrWhiteSpace(u.SenhaHash))
            {
                var hash = HashPinOuSenha(senhaFornecida, u.Salt);
                if (hash == u.SenhaHash) credencialValida = true;
            }
        }

        // Any mismatch, or a user with no hash for the credential sent, ends here.
        if (!credencialValida)
        {
            return RegistrarFalhaLogin(trackerKey, "Senha ou PIN incorreto.");
        }

        // Sucesso absoluto: Limpa brute-force
        _bruteForceControle.TryRemove(trackerKey, out _);

        // Atualiza último acesso
        var updatedUser = u with { UltimoAcesso = DateTime.UtcNow.ToString("o") };
        _usuarios[u.Id] = updatedUser;
        // Only the last-access update is lost if this save fails.
        try { PersistirEmDisco(); } catch { } // Só o último acesso: o login segue mesmo sem gravar

        // Gera token de sessão (30 dias de validade)
        var token = $"vellaza_token_{Guid.NewGuid().ToString("N")}_{DateTime.UtcNow.Ticks}";
        // The token is the only session record; it expires 30 days from now and is checked in
        // ValidarToken.
        _sessoesAtivas[token] = (u.Id, DateTime.UtcNow.AddDays(30));

        return new LoginResponseDto(
            Sucesso: true,
            Mensagem: $"Bem-vindo, {u.Nome}!",
            Token: token,
            Usuario: updatedUser.ToDto(),
            PrecisaMudarSenha: updatedUser.PrecisaMudarSenha,
            Bloqueado: false,
            SegundosRestantes: 0,
            TentativasRestantes: 5
        );
    }

    /// <summary>
    /// Continues the count only if the previous failure was under 10 minutes ago, else starts at 1;
    /// e.g. four failures within 10 minutes make this the fifth, which locks the key for 60 s.
    /// </summary>
    private LoginResponseDto RegistrarFalhaLogin(string trackerKey, string motivo)
    {
        var tentativas = 1;
        if (_bruteForceControle.TryGetValue(trackerKey, out var tracker))
        {
            if ((DateTime.UtcNow - tracker.UltimaTentativa) < TimeSpan.FromMinutes(10))
            {
                tentativas = tracker.TentativasFalhas + 1;
            }
        }

        if (tentativas >= 5)
        {
            var bloqueioSegundos = 60; // 1 minuto de bloqueio severo
            var bloqueadoAte = DateTime.UtcNow.AddSeconds(bloqueioSegundos);
            // The lock keeps the count at 5 or more; Autenticar clears the entry once the lock
            // passes.
            _bruteForceControle[trackerKey] = new BruteForceTracker(tentativas, bloqueadoAte, DateTime.UtcNow);

            return new LoginResponseDto(
                Sucesso: false,
                Mensagem: $"Limite de tentativas excedido. Terminal bloqueado por {bloqueioSegundos}s para prevenir acessos indevidos.",
                Token: null,
                Usuario: null,
                PrecisaMudarSenha: false,
                Bloqueado: true,
                SegundosRestantes: bloqueioSegundos,
                TentativasRestantes: 0
            );
        }

        _bruteForceControle[trackerKey] = new BruteForceTracker(tentativas, null, DateTime.UtcNow);
        // With one try left the message uses the singular form; with 2 to 4 it uses the plural.
        var restantes = 5 - tentativas;

        return new LoginResponseDto(
            Sucesso: false,
            Mensagem: $"{motivo} ({restantes} tentativa{(restantes > 1 ? "s" : "")} restante{(restantes > 1 ? "s" : "")}).",
            Token: null,
            Usuario: null,
            PrecisaMudarSenha: false,
            Bloqueado: false,
            SegundosRestantes: 0,
            TentativasRestantes: restantes
        );
    }

    /// <summary>
    /// Requires at least 4 characters after trimming; the PIN changes only if a new one is given,
    /// and the change-password flag is cleared.
    /// </summary>
    public (bool Sucesso, string Mensagem, UsuarioDto? UsuarioAtualizado) AlterarSenhaPrimeiroAcesso(string usuarioId, string novaSenha, string? novoPin = null)
    {
        if (!_usuarios.TryGetValue(usuarioId, out var u))
            return (false, "Usuário não encontrado.", null);

        if (string.IsNullOrWhiteSpace(novaSenha) || novaSenha.Trim().Length < 4)
            return (false, "A nova senha deve possuir pelo menos 4 caracteres.", null);

        var hashSenha = HashPinOuSenha(novaSenha.Trim(), u.Salt);
        var hashPin = !string.IsNullOrWhiteSpace(novoPin) ? HashPinOuSenha(novoPin.Trim(), u.Salt) : u.PinHash;

        var atualizado = u with
        {
            SenhaHash = hashSenha,
            PinHash = hashPin,
            PrecisaMudarSenha = false,
            UltimoAcesso = DateTime.UtcNow.ToString("o")
        };

        _usuarios[usuarioId] = atualizado;
        PersistirEmDisco();
        // Removes every token for this user, including the one used to reach this call, so the
        // client must sign in again.
        RevogarSessoes(usuarioId);

        return (true, "Senha alterada com sucesso! Bem-vindo ao sistema.", atualizado.ToDto());
    }

    /// <summary>
    /// Enumerating a ConcurrentDictionary while removing from it is allowed and does not throw.
    /// </summary>
    private void RevogarSessoes(string usuarioId)
    {
        foreach (var sessao in _sessoesAtivas.Where(s => s.Value.UsuarioId == usuarioId))
            _sessoesAtivas.TryRemove(sessao.Key, out _);
    }

    /// <summary>
    /// A PIN is preferred over a password when both are given; the single value is tried as both
    /// PIN and password against each active ADMIN or GERENTE.
    /// </summary>
    public SupervisorAuthResponseDto ValidarSupervisor(string? pin, string? senha = null)
    {
        var pinOuSenha = !string.IsNullOrWhiteSpace(pin) ? pin.Trim() : (!string.IsNullOrWhiteSpace(senha) ? senha.Trim() : null);

        if (string.IsNullOrWhiteSpace(pinOuSenha))
        {
            return new SupervisorAuthResponseDto(false, "PIN ou senha de supervisor não informado.", null, null, null);
        }

        var supervisores = _usuarios.Values
            .Where(u => u.Ativo && (u.Perfil == "ADMIN" || u.Perfil == "GERENTE"))
            .ToList();

        // The first supervisor whose hash matches wins, in dictionary enumeration order.
        foreach (var sup in supervisores)
        {
            // Verifica hash PIN
            if (!string.IsNullOrWhiteSpace(sup.PinHash))
            {
                var hash = HashPinOuSenha(pinOuSenha, sup.Salt);
                if (hash == sup.PinHash)
                {
                    return new SupervisorAuthResponseDto(true, $"Ação autorizada por {sup.Nome}.", sup.Nome, sup.Id, sup.Perfil);
                }
            }

            // Verifica hash Senha
            if (!string.IsNullOrWhiteSpace(sup.SenhaHash))
            {
                var hash = HashPinOuSenha(pinOuSenha, sup.Salt);
                if (hash == sup.SenhaHash)
                {
                    return new SupervisorAuthResponseDto(true, $"Ação autorizada por {sup.Nome}.", sup.Nome, sup.Id, sup.Perfil);
                }
            }
        }

        return new SupervisorAuthResponseDto(false, "PIN ou senha de supervisor inválido.", null, null, null);
    }

    /// <summary>
    /// An unknown token returns null; an expired token, or one whose user is missing or inactive,
    /// is also removed from the session map.
    /// </summary>
    public UsuarioDto? ValidarToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;

        if (_sessoesAtivas.TryGetValue(token, out var sessao))
        {
            if (sessao.Expiracao > DateTime.UtcNow && _usuarios.TryGetValue(sessao.UsuarioId, out var u) && u.Ativo)
            {
                return u.ToDto();
            }
            _sessoesAtivas.TryRemove(token, out _);
        }
        return null;
    }

    /// <summary>
    /// Profile matching ignores case; any unlisted profile gets only "basico".
    /// </summary>
    private static List<string> ObterPermissoesPadraoPorPerfil(string perfil)
    {
        return perfil.ToUpperInvariant() switch
        {
            "ADMIN" => new List<string> { "*", "admin.tudo", "caixa.operar", "mesas.pedir", "fiscal.gerenciar", "fiscal.download_xml", "estorno.autorizar", "caixa.fechamento" },
            "GERENTE" => new List<string> { "admin.gerencia", "caixa.operar", "mesas.pedir", "fiscal.gerenciar", "estorno.autorizar", "caixa.fechamento" },
            "CAIXA" => new List<string> { "caixa.operar", "balcao.vender", "mesas.receber", "delivery.operar", "comandas.operar", "caixa.fechamento" },
            "GARCOM" => new List<string> { "mesas.visualizar", "mesas.pedir", "comandas.lancar", "mobile.acesso" },
            "CONTADOR" => new List<string> { "fiscal.visualizar", "fiscal.relatorios", "fiscal.download_xml" },
            "COZINHA" => new List<string> { "kds.visualizar", "kds.status" },
            _ => new List<string> { "basico" }
        };
    }
}
