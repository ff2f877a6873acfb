/*
 * Records that System.Text.Json binds to and from snake_case or camelCase JSON keys for comanda
 * partial payments, batch comanda emission and user data; optional members default to null when
 * their key is absent.
 */
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

// ---------- Comanda ----------

public record RegistrarPagamentoParcialRequest(
    [property: JsonPropertyName("forma")] string Forma,
    [property: JsonPropertyName("valor")] decimal Valor,
    [property: JsonPropertyName("pago_por")] string? PagoPor = null,
    [property: JsonPropertyName("motivo_cortesia")] string? MotivoCortesia = null
);

/// <summary>
/// Both key spellings bind to separate properties, so a client may send either "comanda_ids" or
/// "comandaIds", and callers should read the list through ObterComandaIds.
/// </summary>
public record LoteEmissaoComandasRequest(
    [property: JsonPropertyName("comanda_ids")] List<string>? ComandaIds = null,
    [property: JsonPropertyName("comandaIds")] List<string>? ComandaIdsCamel = null
)
{
    /// <summary>
    /// Only null counts as missing: {"comanda_ids":[],"comandaIds":["a"]} yields an empty list,
    /// {"comandaIds":["a"]} yields ["a"], and a body with neither key yields a new empty list,
    /// never null.
    /// </summary>
    public List<string> ObterComandaIds()
        => ComandaIds ?? ComandaIdsCamel ?? new List<string>();
}

// ---------- Usuários ----------

public record UsuarioDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("login")] string Login,
    [property: JsonPropertyName("telefone")] string Telefone,
    [property: JsonPropertyName("perfil")] string Perfil,
    [property: JsonPropertyName("tipo_conta")] string TipoConta,
    [property: JsonPropertyName("precisa_mudar_senha")] bool PrecisaMudarSenha,
    [property: JsonPropertyName("ativo")] bool Ativo,
    [property: JsonPropertyName("desconto_maximo_percentual")] decimal DescontoMaximoPercentual,
    [property: JsonPropertyName("pode_cancelar_itens")] bool PodeCancelarItens,
    [property: JsonPropertyName("pode_sangria_suprimento")] bool PodeSangriaSuprimento,
    [property: JsonPropertyName("permissoes")] List<string> Permissoes,
    [property: JsonPropertyName("criado_em")] string CriadoEm,
    [property: JsonPropertyName("ultimo_acesso")] string? UltimoAcesso = null
);
