namespace Vellaza.PDVServer.Models;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

/// <summary>
/// Entidade interna usada pelo UsuarioService. 
/// NUNCA é exposta externamente — sempre convertida para UsuarioDto antes de retornar.
/// </summary>
public record UsuarioEntidade(
    [property: JsonPropertyName("id")]
    string Id,
    [property: JsonPropertyName("nome")]
    string Nome,
    [property: JsonPropertyName("login")]
    string Login,
    [property: JsonPropertyName("telefone")]
    string Telefone,
    [property: JsonPropertyName("perfil")]
    string Perfil,
    [property: JsonPropertyName("tipo_conta")]
    string TipoConta,
    [property: JsonPropertyName("precisa_mudar_senha")]
    bool PrecisaMudarSenha,
    [property: JsonPropertyName("ativo")]
    bool Ativo,
    [property: JsonPropertyName("desconto_maximo_percentual")]
    decimal DescontoMaximoPercentual,
    [property: JsonPropertyName("pode_cancelar_itens")]
    bool PodeCancelarItens,
    [property: JsonPropertyName("pode_sangria_suprimento")]
    bool PodeSangriaSuprimento,
    [property: JsonPropertyName("permissoes")]
    List<string> Permissoes,
    [property: JsonPropertyName("pin_hash")]
    string PinHash,
    [property: JsonPropertyName("senha_hash")]
    string SenhaHash,
    [property: JsonPropertyName("salt")]
    string Salt,
    [property: JsonPropertyName("criado_em")]
    string CriadoEm,
    [property: JsonPropertyName("ultimo_acesso")]
    string? UltimoAcesso = null
)
{
    /// <summary>Converte para DTO público (omite campos de segurança).</summary>
    public UsuarioDto ToDto() => new(
        Id: Id,
        Nome: Nome,
        Login: Login,
        Telefone: Telefone,
        Perfil: Perfil,
        TipoConta: TipoConta ?? "LOCAL",
        PrecisaMudarSenha: PrecisaMudarSenha,
        Ativo: Ativo,
        DescontoMaximoPercentual: DescontoMaximoPercentual,
        PodeCancelarItens: PodeCancelarItens,
        PodeSangriaSuprimento: PodeSangriaSuprimento,
        Permissoes: Permissoes,
        CriadoEm: CriadoEm,
        UltimoAcesso: UltimoAcesso
    );
}

/// <summary>Input para criação de usuário com mais opções de segurança</summary>
public record CriarUsuarioRequest(
    [property: JsonPropertyName("nome")]
    string Nome,
    [property: JsonPropertyName("login")]
    string Login,
    [property: JsonPropertyName("telefone")]
    string? Telefone = null,
    [property: JsonPropertyName("perfil")]
    string Perfil = "CAIXA",
    [property: JsonPropertyName("tipo_conta")]
    string TipoConta = "LOCAL",
    [property: JsonPropertyName("pin")]
    string? Pin = null,
    [property: JsonPropertyName("senha")]
    string? Senha = null,
    [property: JsonPropertyName("precisa_mudar_senha")]
    bool? PrecisaMudarSenha = true,
    [property: JsonPropertyName("desconto_maximo_percentual")]
    decimal DescontoMaximoPercentual = 5.0m,
    [property: JsonPropertyName("pode_cancelar_itens")]
    bool PodeCancelarItens = false,
    [property: JsonPropertyName("pode_sangria_suprimento")]
    bool PodeSangriaSuprimento = false,
    [property: JsonPropertyName("permissoes")]
    List<string>? Permissoes = null
);
