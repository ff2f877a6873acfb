using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Informações de licença do PDV.
/// </summary>
public record LicenseInfo(
    /// <summary>CNPJ da empresa licenciada</summary>
    [property: JsonPropertyName("cnpj")] string Cnpj,

    /// <summary>Razão social da empresa</summary>
    [property: JsonPropertyName("razao_social")] string RazaoSocial,

    [property: JsonPropertyName("hardware_id")] string HardwareId,
    [property: JsonPropertyName("data_emissao")] string DataEmissao,
    [property: JsonPropertyName("data_expiracao")] string DataExpiracao,
    [property: JsonPropertyName("modulos")] List<string> Modulos,
    [property: JsonPropertyName("assinatura_rsa_b64")] string AssinaturaRsaB64,
    [property: JsonPropertyName("valida")] bool Valida,
    [property: JsonPropertyName("dias_restantes")] int DiasRestantes,
    [property: JsonPropertyName("modo_desenvolvedor")] bool ModoDesenvolvedor,
    [property: JsonPropertyName("mensagem")] string Mensagem,

    // Campos de assinatura/plano credenciado
    [property: JsonPropertyName("tipo_plano")] string TipoPlano = "TRIAL_7_DIAS",
    [property: JsonPropertyName("status")] string Status = "TRIAL",
    [property: JsonPropertyName("emissao_fiscal_permitida")] bool EmissaoFiscalPermitida = false,
    [property: JsonPropertyName("lease_expira_em")] string? LeaseExpiraEm = null,
    [property: JsonPropertyName("ultimo_heartbeat")] string? UltimoHeartbeat = null,
    [property: JsonPropertyName("requer_ativacao_primeiro_acesso")] bool RequerAtivacaoPrimeiroAcesso = false,
    [property: JsonPropertyName("mensagem_bloqueio")] string? MensagemBloqueio = null,

    // Tenant ID
    [property: JsonPropertyName("tenant_id")] string? TenantId = null,
    [property: JsonPropertyName("emissao_fiscal_permitida_remote")] bool EmissaoFiscalPermitidaRemote = false
);


/// <summary>Corpo da requisição de ativação via Cloud (login do cliente)</summary>
public record ActivateCloudRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("senha")] string Senha,
    [property: JsonPropertyName("cloud_url")] string? CloudUrl = null   // null → usa a URL padrão
);

/// <summary>
/// DTO para sincronização de vendas do estoque local.
/// </summary>
public record StockSaleFeedItemDto(
    [property: JsonPropertyName("produto_id")] string ProdutoId,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("quantidade")] decimal Quantidade,
    [property: JsonPropertyName("unidade")] string Unidade,
    [property: JsonPropertyName("peso_liquido_kg")] decimal? PesoLiquidoKg,
    [property: JsonPropertyName("preco_unitario")] decimal PrecoUnitario,
    [property: JsonPropertyName("ncm")] string Ncm
);
