/*
 * Defines the JSON request and response records for login, first-access password change, user
 * updates and supervisor authorization, using System.Text.Json. Each property is mapped to a
 * snake_case JSON name through JsonPropertyName on the generated property. When a JSON property is
 * absent, deserialization falls back to the constructor parameter's default value.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// NovoPin is optional, so a body that carries only a user and a new password still binds, with
/// NovoPin left null.
/// </summary>
public record TrocarSenhaPrimeiroAcessoRequest(
    [property: JsonPropertyName("usuario_id")] string? UsuarioId,
    [property: JsonPropertyName("nova_senha")] string? NovaSenha,
    [property: JsonPropertyName("novo_pin")] string? NovoPin = null
);

/// <summary>
/// A missing field takes the default shown: for example, omitting "perfil" and "ativo" yields
/// "CAIXA", true and a 5.0 percent discount cap. PrecisaMudarSenha is a nullable bool, so an absent
/// value stays distinguishable from an explicit false.
/// </summary>
public record AtualizarUsuarioRequest(
    [property: JsonPropertyName("nome")] string? Nome,
    [property: JsonPropertyName("login")] string? Login,
    [property: JsonPropertyName("telefone")] string? Telefone = null,
    [property: JsonPropertyName("perfil")] string? Perfil = "CAIXA",
    [property: JsonPropertyName("novo_pin")] string? NovoPin = null,
    [property: JsonPropertyName("nova_senha")] string? NovaSenha = null,
    [property: JsonPropertyName("precisa_mudar_senha")] bool? PrecisaMudarSenha = null,
    [property: JsonPropertyName("desconto_maximo_percentual")] decimal DescontoMaximoPercentual = 5.0m,
    [property: JsonPropertyName("pode_cancelar_itens")] bool PodeCancelarItens = false,
    [property: JsonPropertyName("pode_sangria_suprimento")] bool PodeSangriaSuprimento = false,
    [property: JsonPropertyName("ativo")] bool Ativo = true,
    [property: JsonPropertyName("permissoes")] List<string>? Permissoes = null
);

/// <summary>
/// Every parameter has a default, so an empty JSON object binds with all five fields null.
/// </summary>
public record LoginRequest(
    [property: JsonPropertyName("usuario_id")] string? UsuarioId = null,
    [property: JsonPropertyName("login")] string? Login = null,
    [property: JsonPropertyName("pin")] string? Pin = null,
    [property: JsonPropertyName("senha")] string? Senha = null,
    [property: JsonPropertyName("dispositivo")] string? Dispositivo = null
);

/// <summary>
/// Only Sucesso and Mensagem must be supplied; unless the caller sets them, the response reports
/// not blocked, zero seconds and five remaining attempts.
/// </summary>
public record LoginResponseDto(
    [property: JsonPropertyName("sucesso")] bool Sucesso,
    [property: JsonPropertyName("mensagem")] string Mensagem,
    [property: JsonPropertyName("token")] string? Token = null,
    [property: JsonPropertyName("usuario")] UsuarioDto? Usuario = null,
    [property: JsonPropertyName("precisa_mudar_senha")] bool PrecisaMudarSenha = false,
    [property: JsonPropertyName("bloqueado")] bool Bloqueado = false,
    [property: JsonPropertyName("segundos_restantes")] int SegundosRestantes = 0,
    [property: JsonPropertyName("tentativas_restantes")] int TentativasRestantes = 5
);

/// <summary>
/// None of the parameters has a default, so code building a denial must still pass the three
/// supervisor fields, even if as null.
/// </summary>
public record SupervisorAuthResponseDto(
    [property: JsonPropertyName("autorizado")] bool Autorizado,
    [property: JsonPropertyName("mensagem")] string Mensagem,
    [property: JsonPropertyName("supervisor_nome")] string? SupervisorNome,
    [property: JsonPropertyName("supervisor_id")] string? SupervisorId,
    [property: JsonPropertyName("supervisor_perfil")] string? SupervisorPerfil
);
