/*
 * Keeps a restaurant catalog of categories, products, pizza flavours and pizza borders in memory,
 * backed by one JSON file in a data directory. The constructor either loads that file or seeds a
 * starter catalog and writes it out at once, so every later start takes the load path. Each public
 * mutator changes the lists and rewrites the whole file while holding one shared lock, and readers
 * return copies taken under the same lock. Pricing, delivery checks and fiscal validation read
 * from those lists; the fiscal check reads only the product it is given and returns errors and
 * warnings without changing anything.
 */
using System.Collections.Generic;
using System.Linq;
using Vellaza.PDVServer.Models;
using System;
using System.IO;
using System.Text.Json;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Services
{
    /// <summary>
    /// The four lists are the only source of truth while the process runs; the JSON file is a full
    /// snapshot rewritten after each change, never a partial update.
    /// </summary>
    public class CatalogService
    {
        private readonly string _storagePath;
        private readonly StoreConfigVault _vault;
        /// <summary>
        /// Products are matched by Id ignoring case everywhere in this class, so two Ids that
        /// differ only in case count as the same product.
        /// </summary>
        private readonly List<ProdutoDto> _produtos = new();
        private readonly List<PizzaSaborDto> _saboresPizza = new();
        private readonly List<PizzaBordaDto> _bordasPizza = new();
        private readonly List<CategoriaDto> _categorias = new();
        /// <summary>
        /// Guards all four lists; the constructor, every public reader and writer, and both file
        /// helpers take it, and C# locks are re-entrant, so mutators can call PersistirDados while
        /// already holding it.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Creates the data directory when missing and fixes the storage path before any load or
        /// write, because both file helpers depend on _storagePath.
        /// </summary>
        public CatalogService(string? dataDirectory = null, StoreConfigVault? vault = null)
        {
            _vault = vault!;
            var dataDir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
            
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            _storagePath = Path.Combine(dataDir, "vellaza_catalog.json");
            
            // An existing file always wins: its contents replace the seed data and the vault is
            // not consulted.
            if (File.Exists(_storagePath))
            {
                CarregarDados();
            }
            else
            {
                // With no vault, or a configuration whose first-access step is not done, the clean
                // category set is used instead of the full sample catalog.
                var storeConfig = _vault?.CarregarConfiguracao();
                if (storeConfig != null && storeConfig.PrimeiroAcessoConcluido)
                {
                    InicializarCatalogoPadrao();
                }
                else
                {
                    InicializarCategoriasLimpa();
                }
                // Writing right after seeding means the next start finds the file and loads it
                // rather than seeding again.
                PersistirDados();
            }
        }

        /// <summary>
        /// Returns a new list so callers can add or remove items without touching the internal
        /// list; the CategoriaDto objects themselves are shared.
        /// </summary>
        public List<CategoriaDto> ListarCategorias()
        {
            lock (_lock)
            {
                return _categorias.ToList();
            }
        }

        /// <summary>
        /// Upsert by Id ignoring case: an existing category is replaced in place and keeps its
        /// position, otherwise the new one is appended at the end; the file is rewritten on every
        /// call.
        /// </summary>
        public void SalvarCategoria(CategoriaDto categoria)
        {
            lock (_lock)
            {
                var index = _categorias.FindIndex(c => c.Id.Equals(categoria.Id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                    _categorias[index] = categoria;
                else
                    _categorias.Add(categoria);

                PersistirDados();
            }
        }

        /// <summary>
        /// Same upsert rule as categories; a product whose Id differs only in case overwrites the
        /// stored one instead of adding a duplicate.
        /// </summary>
        public void SalvarProduto(ProdutoDto produto)
        {
            lock (_lock)
            {
                var index = _produtos.FindIndex(p => p.Id.Equals(produto.Id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                    _produtos[index] = produto;
                else
                    _produtos.Add(produto);

                PersistirDados();
            }
        }

        /// <summary>
        /// Resets the catalog for first use: with sample data the full seed replaces everything and
        /// primeiroProduto is ignored; without it the five clean categories are set and the given
        /// product is added only when it has a non-blank name.
        /// </summary>
        public void ConfigurarCatalogoInicial(ProdutoDto? primeiroProduto, bool carregarDadosExemplo = false)
        {
            lock (_lock)
            {
                // InicializarCatalogoPadrao clears and refills categories, products, flavours and
                // borders, so any data saved earlier is discarded either way.
                if (carregarDadosExemplo)
                {
                    InicializarCatalogoPadrao();
                }
                else
                {
                    InicializarCategoriasLimpa();
                    if (primeiroProduto != null && !string.IsNullOrWhiteSpace(primeiroProduto.Nome))
                    {
                        _produtos.Add(primeiroProduto);
                    }
                }
                PersistirDados();
            }
        }

        /// <summary>
        /// Realiza o diagnóstico de integridade fiscal de um produto, verificando regras de NCM, CFOP, CST/CSOSN e específicas por UF.
        /// </summary>
        public ValidacaoFiscalProdutoDto ValidarTributacaoProduto(ProdutoDto produto, int crtEmpresa, string ufEmpresa = "RJ")
        {
            var erros = new List<string>();
            var alertas = new List<string>();

            // A product without fiscal data is checked against this fixed default set, so it is
            // validated rather than rejected for missing attributes.
            var fiscal = produto.Fiscal ?? new FiscalAttributesDto("21069090", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0");

            // 1. Validar NCM (8 dígitos)
            var ncmLimpo = new string((fiscal.Ncm ?? "").Where(char.IsDigit).ToArray());
            // Non-digits are stripped first, so "2106.90.90" becomes an 8-digit code and passes;
            // besides exactly 8 digits, only the literal "00" is accepted.
            if (string.IsNullOrWhiteSpace(ncmLimpo) || (ncmLimpo.Length != 8 && ncmLimpo != "00"))
            {
                erros.Add("NCM inválido ou incompleto (deve conter exatamente 8 dígitos numéricos).");
            }

            // 2. Validar CFOP (4 dígitos)
            var cfopLimpo = new string((fiscal.Cfop ?? "").Where(char.IsDigit).ToArray());
            // After stripping, "5.102" becomes "5102" and passes; an empty or missing CFOP yields
            // an empty string and fails.
            if (string.IsNullOrWhiteSpace(cfopLimpo) || cfopLimpo.Length != 4)
            {
                erros.Add("CFOP inválido (deve conter 4 dígitos numéricos, ex: 5102 ou 5405).");
            }

            // Regra de Substituição Tributária (ST)
            bool isST = (cfopLimpo == "5405" || fiscal.Csosn == "500" || fiscal.CstIcms == "60");
            // The product counts as tax substitution when any one of CFOP 5405, CSOSN 500 or CST
            // 60 is present, and then a CEST of exactly 7 digits after stripping non-digits is
            // required.
            if (isST)
            {
                var cestLimpo = new string((fiscal.Cest ?? "").Where(char.IsDigit).ToArray());
                if (string.IsNullOrWhiteSpace(cestLimpo) || cestLimpo.Length != 7)
                {
                    erros.Add("Produtos com Substituição Tributária (CFOP 5405 / CSOSN 500) exigem o código CEST de 7 dígitos para evitar a Rejeição 806 da SEFAZ.");
                }
            }

            // 3. Validar Regime Tributário vs Tags (CSOSN vs CST)
            if (crtEmpresa == 1 || crtEmpresa == 4) // Simples Nacional e MEI
            {
                // CRT 1 and 4 require a CSOSN; a filled CST is only a warning. Any CRT other than
                // 1, 3 or 4 skips these regime checks entirely.
                if (string.IsNullOrWhiteSpace(fiscal.Csosn))
                {
                    erros.Add($"O regime da empresa {(crtEmpresa == 4 ? "MEI" : "Simples Nacional")} exige a indicação do CSOSN (ex: 102, 500 ou 400).");
                }
                if (!string.IsNullOrWhiteSpace(fiscal.CstIcms))
                {
                    alertas.Add("CST de ICMS preenchido em empresa do Simples/MEI. A SEFAZ ignorará o CST e utilizará o CSOSN.");
                }
            }
            else if (crtEmpresa == 3) // Regime Normal
            {
                // For CRT 3 a missing CST is an error, while CST 00 with a zero or negative ICMS
                // rate only raises a warning.
                if (string.IsNullOrWhiteSpace(fiscal.CstIcms))
                {
                    erros.Add("Empresas do Regime Normal (CRT 3) exigem o preenchimento do CST de ICMS (ex: 00, 20 ou 60).");
                }
                if (fiscal.AliquotaIcms <= 0 && fiscal.CstIcms == "00")
                {
                    alertas.Add("CST 00 (Tributada Integralmente) geralmente exige o preenchimento da alíquota de ICMS.");
                }
            }

            // 4. Regras Avançadas por UF (Ex: PR, RS, RJ, SC exige cBenef para isenções/desoneração ICMS)
            var ufUpper = ufEmpresa.ToUpper();
            // The state check applies only to PR, RS, RJ and SC, compared in upper case, and only
            // for CSOSN 400 or CST 40 or 41; a blank cBenef then adds a warning, never an error.
            if (ufUpper == "PR" || ufUpper == "RS" || ufUpper == "RJ" || ufUpper == "SC")
            {
                if (fiscal.Csosn == "400" || fiscal.CstIcms == "40" || fiscal.CstIcms == "41")
                {
                    if (string.IsNullOrWhiteSpace(fiscal.CBenef))
                    {
                        alertas.Add($"No estado de {ufUpper}, operações com isenção ou desoneração frequentemente exigem o código cBenef de 8 dígitos para evitar a Rejeição 928/930.");
                    }
                }
            }

            // Errors take precedence over warnings: one error and two warnings give
            // ERRO_IMPEDIMENTAL, no errors and one warning give ALERTA, and neither gives VALIDO.
            string status = erros.Count > 0 ? "ERRO_IMPEDIMENTAL" : (alertas.Count > 0 ? "ALERTA" : "VALIDO");

            return new ValidacaoFiscalProdutoDto(
                produto.Id,
                produto.Nome,
                status,
                erros,
                alertas
            );
        }

        public List<ProdutoDto> ListarProdutos(string? categoria = null)
        {
            lock (_lock)
            {
                // Category matching ignores case, so "Bebidas" and "bebidas" select the same
                // products.
                if (string.IsNullOrWhiteSpace(categoria) || categoria.Equals("todos", StringComparison.OrdinalIgnoreCase))
                {
                    return _produtos.Where(p => p.DisponivelLoja).ToList();
                }

                return _produtos
                    .Where(p => p.DisponivelLoja && p.Categoria.Equals(categoria, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        /// <summary>
        /// Returns null when no Id matches; unlike ListarProdutos, it also finds products that are
        /// not available in the store.
        /// </summary>
        public ProdutoDto? ObterPorId(string id) { lock (_lock) return _produtos.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)); }

        public List<PizzaSaborDto> ListarSaboresPizza() { lock (_lock) return _saboresPizza.ToList(); }

        public List<PizzaBordaDto> ListarBordasPizza() { lock (_lock) return _bordasPizza.ToList(); }

        /// <summary>
        /// Flavours and borders come from the current lists, each read under its own lock, while
        /// the doneness, side, drink, accompaniment, extra and removal options are fixed lists
        /// rebuilt on every call; drinks and accompaniments cost 0.00 and the extras carry their
        /// own prices.
        /// </summary>
        public OpcoesCustomizacaoDto ObterOpcoesCustomizacao()
        {
            return new OpcoesCustomizacaoDto(
                ListarSaboresPizza(),
                ListarBordasPizza(),
                new List<string> { "Ao Ponto", "Mal Passada", "Ao Ponto Mais", "Bem Passada" },
                new List<string> { "Arroz Branco + Batatas Fritas", "Legumes Grelhados no Azeite", "Salada Caesar com Parmesão", "Purê de Batatas Aveludado" },
                new List<OpcaoItemSimplesDto>
                {
                    new OpcaoItemSimplesDto("PROD-BEB-01", "Coca-Cola Zero 350ml", 0.00m),
                    new OpcaoItemSimplesDto("PROD-BEB-04", "Coca-Cola Original 350ml", 0.00m),
                    new OpcaoItemSimplesDto("PROD-BEB-03", "Guaraná Antarctica 350ml", 0.00m),
                    new OpcaoItemSimplesDto("PROD-BEB-06", "Suco Natural de Laranja 300ml", 0.00m),
                    new OpcaoItemSimplesDto("PROD-BEB-05", "Água Mineral com Gás 500ml", 0.00m)
                },
                new List<OpcaoItemSimplesDto>
                {
                    new OpcaoItemSimplesDto("PROD-ACOMP-01", "Batata Frita Tradicional 150g", 0.00m),
                    new OpcaoItemSimplesDto("PROD-ACOMP-02", "Batata Rústica com Alecrim 150g", 0.00m),
                    new OpcaoItemSimplesDto("PROD-ACOMP-03", "Onion Rings Empanadas 120g", 0.00m)
                },
                new List<OpcaoItemSimplesDto>
                {
                    new OpcaoItemSimplesDto("ADC-01", "Bacon Crocante Extra", 4.50m),
                    new OpcaoItemSimplesDto("ADC-02", "Queijo Cheddar Extra", 4.00m),
                    new OpcaoItemSimplesDto("ADC-03", "Ovo Frito", 3.00m),
                    new OpcaoItemSimplesDto("ADC-04", "Hambúrguer 160g Extra", 12.00m),
                    new OpcaoItemSimplesDto("ADC-05", "Molho Especial Vellaza", 3.50m),
                    new OpcaoItemSimplesDto("ADC-06", "Cebola Caramelizada", 3.50m),
                    new OpcaoItemSimplesDto("ADC-07", "Maionese Verde da Casa", 3.00m)
                },
                new List<string> { "Sem Cebola", "Sem Maionese", "Sem Picles", "Sem Tomate" }
            );
        }

        /// <summary>
        /// Unknown flavour Ids are dropped silently, and repeated Ids do not count a flavour twice,
        /// because the filter runs over the stored flavours rather than over saborIds.
        /// </summary>
        public decimal CalcularPrecoPizza(List<string> saborIds, string? bordaId, string regraPizza = "maior_valor")
        {
            var saboresSelecionados = ListarSaboresPizza().Where(s => saborIds.Contains(s.Id)).ToList();
            // When no Id matches a stored flavour the price falls back to a fixed 50.00, which
            // also happens with the clean catalog, since it has no flavours.
            if (saboresSelecionados.Count == 0)
                return 50.0m;

            decimal precoBase;
            if (saboresSelecionados.Count == 1)
            {
                precoBase = saboresSelecionados[0].PrecoIndividual;
            }
            else
            {
                // With two or more flavours, "media_ponderada" in any case takes the plain mean of
                // the flavour prices and any other rule takes the highest: SAB-01 at 54.00 with
                // SAB-02 at 62.00 gives 58.00 or 62.00 respectively.
                if (regraPizza.ToLower() == "media_ponderada")
                {
                    precoBase = saboresSelecionados.Average(s => s.PrecoIndividual);
                }
                else
                {
                    precoBase = saboresSelecionados.Max(s => s.PrecoIndividual);
                }
            }

            decimal precoBorda = 0m;
            // A blank or unknown border Id adds nothing; border Ids are matched ignoring case,
            // while flavour Ids use exact matching.
            if (!string.IsNullOrWhiteSpace(bordaId))
            {
                var borda = ListarBordasPizza().FirstOrDefault(b => b.Id.Equals(bordaId, StringComparison.OrdinalIgnoreCase));
                if (borda != null)
                    precoBorda = borda.Preco;
            }

            // Continuing the example with BORDA-01 at 9.00: 62.00 + 9.00 = 71.00 under the
            // highest-price rule, or 58.00 + 9.00 = 67.00 under the mean rule, rounded to 2
            // decimals.
            return Math.Round(precoBase + precoBorda, 2);
        }

        /// <summary>
        /// Stops at the first product that is not available for delivery and returns its name; an
        /// empty item list returns valid.
        /// </summary>
        public (bool IsValido, string? ProdutoBloqueado) ValidarItensParaDelivery(IEnumerable<ItemPedidoDto> itens)
        {
            foreach (var item in itens)
            {
                // Items with no product Id, or with an Id that matches no stored product, are let
                // through rather than blocked.
                if (!string.IsNullOrEmpty(item.ProdutoId))
                {
                    var produto = ObterPorId(item.ProdutoId);
                    if (produto != null && !produto.DisponivelDelivery)
                    {
                        return (false, produto.Nome);
                    }
                }
            }
            return (true, null);
        }

        /// <summary>
        /// Replaces the contents of all four lists with the sample catalog but does not write the
        /// file; both callers persist afterwards.
        /// </summary>
        private void InicializarCatalogoPadrao()
        {
            _categorias.Clear();
            _categorias.Add(new CategoriaDto("pratos", "Pratos & Refeições", "imp_cozinha", true));
            _categorias.Add(new CategoriaDto("pizzas", "Pizzas & Calzones", "imp_cozinha", true));
            _categorias.Add(new CategoriaDto("lanches", "Hambúrgueres & Lanches", "imp_cozinha", true));
            _categorias.Add(new CategoriaDto("combos", "Combos Promocionais", "imp_cozinha", true));
            _categorias.Add(new CategoriaDto("bebidas", "Bebidas & Chopp", "imp_bar", true));
            _categorias.Add(new CategoriaDto("drinks", "Drinks & Coquetéis", "imp_bar", true));
            _categorias.Add(new CategoriaDto("quilo", "Comida a Quilo & Buffet", "imp_cozinha", true));
            _categorias.Add(new CategoriaDto("sobremesas", "Sobremesas & Sorvetes", "imp_sobremesas", true));

            // The product Ids seeded here include PROD-BEB-* and PROD-ACOMP-*, which
            // ObterOpcoesCustomizacao also uses for its drink and accompaniment options.
            _produtos.Clear();
            
            // 0a. Comida a Quilo (Balança)
            _produtos.Add(new ProdutoDto("PROD-QUILO-BUFFET", "Buffet a Quilo (Self-Service)", "quilo", 89.90m, "KG", 89.90m, 0.120m, false, true,
                "Prato Principal", null, null, true,
                new FiscalAttributesDto("21069090", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // 0b. Sorvetes (Balança)
            _produtos.Add(new ProdutoDto("PROD-QUILO-SORVETE", "Sorvete Self-Service por Quilo", "quilo", 95.00m, "KG", 95.00m, 0.035m, false, true,
                "Taça Sobremesa", null, null, true,
                new FiscalAttributesDto("21050010", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // 0c. Carnes Nobres (Balança)
            _produtos.Add(new ProdutoDto("PROD-QUILO-CHURRASCO", "Carnes Nobres & Churrasco por Quilo", "quilo", 129.90m, "KG", 129.90m, 0.120m, true, true,
                "Grelhados", null, null, true,
                new FiscalAttributesDto("02013000", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // 1. Pratos
            _produtos.Add(new ProdutoDto("PROD-PRATO-01", "Picanha na Chapa com Alho Dourado", "pratos", 68.90m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("02013000", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-PRATO-02", "Filé de Frango Grelhado com Ervas", "pratos", 38.90m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("02071400", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-PRATO-03", "Salmão Grelhado ao Molho de Maracujá", "pratos", 74.90m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("03048100", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // 2. Lanches
            _produtos.Add(new ProdutoDto("PROD-BURGER-01", "Burger Smash Bacon Vellaza", "lanches", 36.90m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("21069090", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-BURGER-02", "Burger Duplo Cheddar Melt", "lanches", 42.50m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("21069090", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // 3. Combos Promocionais
            _produtos.Add(new ProdutoDto("PROD-COMBO-01", "Combo Smash Vellaza (Burger + Porção + Refri)", "combos", 46.90m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("21069090", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-COMBO-02", "Combo Duplo Melt (Burger Duplo + Porção + Refri)", "combos", 52.90m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("21069090", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // 4. Pizzas (Categoria)
            _produtos.Add(new ProdutoDto("PROD-PIZZA-FAMILIA", "Pizza Grande Família (8 Fatias - 1 ou 2 Sabores)", "pizzas", 54.00m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("19059090", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-PIZZA-INDIVIDUAL", "Pizza Brotinho Individual (4 Fatias)", "pizzas", 34.00m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("19059090", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // 5. Bebidas Comuns
            _produtos.Add(new ProdutoDto("PROD-BEB-01", "Coca-Cola Zero 350ml", "bebidas", 7.50m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("22021000", null, null, "5405", "500", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-BEB-04", "Coca-Cola Original 350ml", "bebidas", 7.50m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("22021000", null, null, "5405", "500", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-BEB-03", "Guaraná Antarctica 350ml", "bebidas", 7.50m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("22021000", null, null, "5405", "500", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-BEB-05", "Água Mineral com Gás 500ml", "bebidas", 5.00m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("22011000", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-BEB-06", "Suco Natural de Laranja 300ml", "bebidas", 9.50m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("20091200", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // 6. Bebidas Alcoólicas (CSOSN 500)
            _produtos.Add(new ProdutoDto("PROD-BEB-02", "Chopp Pilsen Artesanal 500ml", "bebidas", 14.00m, "UN", null, 0.0m, false, true,
                null, null, null, true, new FiscalAttributesDto("22030000", null, null, "5405", "500", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-DRINK-01", "Caipirinha Clássica de Limão", "drinks", 22.00m, "UN", null, 0.0m, false, true,
                null, null, null, true, new FiscalAttributesDto("22084000", null, null, "5405", "500", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-DRINK-02", "Gin Tônica com Especiarias", "drinks", 28.00m, "UN", null, 0.0m, false, true,
                null, null, null, true, new FiscalAttributesDto("22085000", null, null, "5405", "500", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // 7. Acompanhamentos (Lanches)
            _produtos.Add(new ProdutoDto("PROD-ACOMP-01", "Porção de Batata Frita 150g", "lanches", 16.00m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("20041000", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-ACOMP-02", "Porção de Batata Rústica com Alecrim 150g", "lanches", 18.00m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("20041000", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));
            _produtos.Add(new ProdutoDto("PROD-ACOMP-03", "Porção de Onion Rings Empanadas 120g", "lanches", 19.00m, "UN", null, 0.0m, true, true,
                null, null, null, true, new FiscalAttributesDto("20049000", null, null, "5102", "102", null, 0.0m, "07", 0.0m, "07", 0.0m, "0")));

            // Flavour prices feed CalcularPrecoPizza directly, and these Ids are the ones its
            // saborIds must match exactly.
            _saboresPizza.Clear();
            _saboresPizza.Add(new PizzaSaborDto("SAB-01", "Calabresa Especial com Cebola Roxa", 54.00m, "tradicional", new List<string> { "Calabresa", "Cebola Roxa", "Mussarela", "Orégano" }));
            _saboresPizza.Add(new PizzaSaborDto("SAB-02", "Quatro Queijos Gratinada", 62.00m, "especial", new List<string> { "Mussarela", "Provolone", "Parmesão", "Gorgonzola" }));
            _saboresPizza.Add(new PizzaSaborDto("SAB-03", "Frango com Catupiry Original", 58.00m, "tradicional", new List<string> { "Frango Desfiado", "Catupiry Original", "Milho" }));
            _saboresPizza.Add(new PizzaSaborDto("SAB-04", "Camarão com Alho-Poró & Cream Cheese", 78.00m, "especial", new List<string> { "Camarão", "Alho-Poró", "Cream Cheese", "Parmesão" }));
            _saboresPizza.Add(new PizzaSaborDto("SAB-05", "Margherita com Manjericão Fresco", 52.00m, "tradicional", new List<string> { "Molho Pelati", "Mussarela", "Tomate", "Manjericão" }));
            _saboresPizza.Add(new PizzaSaborDto("SAB-06", "Pepperoni Premium com Mussarela", 64.00m, "especial", new List<string> { "Pepperoni", "Mussarela", "Pimenta Calabresa" }));

            // BORDA-SEM is priced at 0.00, so choosing it gives the same total as passing no
            // border.
            _bordasPizza.Clear();
            _bordasPizza.Add(new PizzaBordaDto("BORDA-SEM", "Sem Borda Recheada", 0.00m));
            _bordasPizza.Add(new PizzaBordaDto("BORDA-01", "Catupiry Original", 9.00m));
            _bordasPizza.Add(new PizzaBordaDto("BORDA-02", "Cheddar Cremoso", 9.00m));
            _bordasPizza.Add(new PizzaBordaDto("BORDA-03", "Chocolate Meio Amargo", 12.00m));
        }

        /// <summary>
        /// Empties all four lists and leaves only five categories, so the store starts with no
        /// products, flavours or borders.
        /// </summary>
        private void InicializarCategoriasLimpa()
        {
            _categorias.Clear();
            _produtos.Clear();
            _saboresPizza.Clear();
            _bordasPizza.Clear();

            _categorias.Add(new CategoriaDto("geral", "Geral", "imp_caixa", true));
            _categorias.Add(new CategoriaDto("lanches", "Lanches & Refeições", "imp_cozinha", true));
            _categorias.Add(new CategoriaDto("bebidas", "Bebidas", "imp_bar", true));
            _categorias.Add(new CategoriaDto("pizzas", "Pizzas", "imp_cozinha", true));
            _categorias.Add(new CategoriaDto("sobremesas", "Sobremesas", "imp_sobremesas", true));
        }

        /// <summary>
        /// A list is replaced only when its key is present and deserializes to a non-null value, so
        /// a missing key keeps whatever the list already held; these are empty when called from the
        /// constructor.
        /// </summary>
        private void CarregarDados()
        {
            lock (_lock)
            {
                try
                {
                    var json = AtomicFileWriter.ReadAllTextSafe(_storagePath);
                    // An empty or whitespace file returns without loading, so all four lists stay
                    // empty, because the constructor seeds only when the file does not exist.
                    if (string.IsNullOrWhiteSpace(json)) return;

                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("categorias", out var catElement))
                    {
                        var cats = JsonSerializer.Deserialize<List<CategoriaDto>>(catElement.GetRawText());
                        // Categories are replaced only when at least one is present, while
                        // products, flavours and borders accept an empty array and end up cleared.
                        if (cats != null && cats.Count > 0)
                        {
                            _categorias.Clear();
                            _categorias.AddRange(cats);
                        }
                    }

                    if (doc.RootElement.TryGetProperty("produtos", out var prodElement))
                    {
                        var prods = JsonSerializer.Deserialize<List<ProdutoDto>>(prodElement.GetRawText());
                        if (prods != null)
                        {
                            _produtos.Clear();
                            _produtos.AddRange(prods);
                        }
                    }

                    if (doc.RootElement.TryGetProperty("sabores_pizza", out var sElement))
                    {
                        var sabores = JsonSerializer.Deserialize<List<PizzaSaborDto>>(sElement.GetRawText());
                        if (sabores != null)
                        {
                            _saboresPizza.Clear();
                            _saboresPizza.AddRange(sabores);
                        }
                    }

                    if (doc.RootElement.TryGetProperty("bordas_pizza", out var bElement))
                    {
                        var bordas = JsonSerializer.Deserialize<List<PizzaBordaDto>>(bElement.GetRawText());
                        if (bordas != null)
                        {
                            _bordasPizza.Clear();
                            _bordasPizza.AddRange(bordas);
                        }
                    }
                }
                catch { throw; }
            }
        }

        /// <summary>
        /// Writes all four lists as one snapshot under the lock, so no mutation can slip in between
        /// serializing two of the lists.
        /// </summary>
        private void PersistirDados()
        {
            lock (_lock)
            {
                try
                {
                    // These property names become the JSON keys that CarregarDados reads back, so
                    // a rename here must be matched there or that list will not load.
                    var payload = new
                    {
                        categorias = _categorias,
                        produtos = _produtos,
                        sabores_pizza = _saboresPizza,
                        bordas_pizza = _bordasPizza
                    };

                    // Indented output keeps the file readable by hand; it is handed to
                    // AtomicFileWriter.WriteAllTextAtomic, the same helper class whose reader
                    // CarregarDados uses.
                    var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
                    AtomicFileWriter.WriteAllTextAtomic(_storagePath, json);
                }
                catch { throw; }
            }
        }
    }
}
