using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Services;

namespace Vellaza.PDVServer.Tests;

/// <summary>Regras de CatalogService.ValidarTributacaoProduto (J5): NCM, CFOP, ST/CEST, regime e cBenef por UF.</summary>
public class RegrasFiscaisProdutoTests
{
    /// <summary>
    /// Shared by all cases and built on an empty temp directory, so no stored catalog affects the
    /// result.
    /// </summary>
    private static readonly CatalogService Catalogo = new(Directory.CreateTempSubdirectory("vellaza_catalogo_").FullName);

    /// <summary>
    /// The last two rows differ only in the state, so the cBenef rule depends on the state.
    /// </summary>
    [Theory]
    [InlineData("21069090", "5102", "102", null, null, 1, "SP", "VALIDO")]
    [InlineData("2106909", "5102", "102", null, null, 1, "SP", "ERRO_IMPEDIMENTAL")]      // NCM com 7 dígitos
    [InlineData("21069090", "510", "102", null, null, 1, "SP", "ERRO_IMPEDIMENTAL")]      // CFOP com 3 dígitos
    [InlineData("22021000", "5405", "500", null, null, 1, "SP", "ERRO_IMPEDIMENTAL")]     // ST sem CEST
    [InlineData("22021000", "5405", "500", "0300700", null, 1, "SP", "VALIDO")]           // ST com CEST
    [InlineData("21069090", "5102", "102", null, null, 3, "SP", "ERRO_IMPEDIMENTAL")]     // Regime normal sem CST
    [InlineData("21069090", "5102", "102", null, "00", 3, "SP", "ALERTA")]                // CST 00 sem alíquota
    [InlineData("21069090", "5102", "102", null, "00", 1, "SP", "ALERTA")]                // CST no Simples
    [InlineData("21069090", "5102", "400", null, null, 1, "RJ", "ALERTA")]                // Isenção no RJ sem cBenef
    [InlineData("21069090", "5102", "400", null, null, 1, "SP", "VALIDO")]
    public void Classifica_o_produto_pelas_regras_fiscais(string ncm, string cfop, string csosn, string? cest, string? cst, int crt, string uf, string esperado)
    {
        // Only the fiscal attributes vary; id, name, category and price stay fixed.
        var produto = new ProdutoDto("P1", "Produto", "geral", 10m, Fiscal: new FiscalAttributesDto(ncm, cest, null, cfop, csosn, cst));

        var resultado = Catalogo.ValidarTributacaoProduto(produto, crt, uf);

        Assert.Equal(esperado, resultado.Status);
        // Only ERRO_IMPEDIMENTAL may carry errors; ALERTA and VALIDO must leave Erros empty.
        Assert.Equal(esperado == "ERRO_IMPEDIMENTAL", resultado.Erros.Count > 0);
    }
}
