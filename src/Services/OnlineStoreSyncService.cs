/*
 * Serves an online storefront for a point-of-sale server: it reports store info and the delivery
 * menu, prices delivery by neighbourhood, turns web orders into counter sales and stores product
 * photos on disk. Availability depends on in-memory heartbeat state, where RegistrarHeartbeatPdv
 * writes the timestamp and offline flag and IsPdvOnline reads them. That result switches the
 * unavailability notice and online payment in ObterInfoLojaOnline, and CriarPedidoOnlineAsync uses
 * it to reject online payment. CriarPedidoOnlineAsync runs its checks in a fixed order, then
 * creates the sale, then optionally a PIX charge. Photo methods share one directory, where each
 * file is named by product id plus extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Services
{
    public class OnlineStoreSyncService
    {
        private readonly StoreConfigVault _vault;
        private readonly CatalogService _catalogService;
        private readonly OrderSaleService _saleService;
        private readonly AsaasPaymentService _asaasService;
        /// <summary>
        /// Folder where photos are stored as "{produtoId}.{ext}", and the save, read and
        /// extension-lookup methods all search it with the pattern "{produtoId}.*".
        /// </summary>
        private readonly string _photosDir;

        // Estado do Heartbeat do PDV local
        private bool _forcarPdvOffline = false;
        /// <summary>
        /// Starts at construction time, so the PDV counts as online for up to 90 seconds before any
        /// heartbeat arrives.
        /// </summary>
        private DateTime _ultimoHeartbeatPdv = DateTime.UtcNow;

        public OnlineStoreSyncService(StoreConfigVault vault, CatalogService catalogService, OrderSaleService saleService, AsaasPaymentService asaasService, string? dataDirectory = null)
        {
            _vault = vault;
            _catalogService = catalogService;
            _saleService = saleService;
            _asaasService = asaasService;

            // Resolve local da pasta de fotos com fallback automático
            string baseDir = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
            _photosDir = Path.Combine(baseDir, "photos");
            // Creating the folder here keeps the later Directory.GetFiles calls from failing on a
            // missing directory.
            if (!Directory.Exists(_photosDir))
            {
                Directory.CreateDirectory(_photosDir);
            }
        }

        public void RegistrarHeartbeatPdv(bool online = true)
        {
            _ultimoHeartbeatPdv = DateTime.UtcNow;
            // The timestamp is refreshed either way, but online=false forces offline until a later
            // call passes true.
            _forcarPdvOffline = !online;
        }

        public bool IsPdvOnline()
        {
            if (_forcarPdvOffline) return false;
            var diff = (DateTime.UtcNow - _ultimoHeartbeatPdv).TotalSeconds;
            // A heartbeat 90 seconds old still counts as online, and one 91 seconds old does not.
            return diff <= 90;
        }

        public OnlineStoreInfoDto ObterInfoLojaOnline()
        {
            var config = _vault.CarregarConfiguracao();
            bool pdvOnline = IsPdvOnline();
            
            // Usa as taxas configuradas ou uma tabela padrão por bairro
            var taxas = config.TaxasPorBairro ?? new List<TaxaEntregaBairroDto>
            {
                new TaxaEntregaBairroDto("Centro", 6.00m, 30, true),
                new TaxaEntregaBairroDto("Pontal", 7.00m, 35, true),
                new TaxaEntregaBairroDto("Caborê", 8.00m, 40, true),
                new TaxaEntregaBairroDto("Jabaquara", 10.00m, 45, true),
                new TaxaEntregaBairroDto("Portal das Artes", 12.00m, 50, true)
            };

            string? motivo = null;
            // The warning text is only filled in when the PDV is offline, and it stays null
            // otherwise.
            if (!pdvOnline)
            {
                motivo = "A loja pode estar temporariamente indisponível ou em intervalo de atendimento. Por favor, entre em contato via WhatsApp ou telefone antes de enviar o pedido.";
            }

            return new OnlineStoreInfoDto(
                NomeFantasia: config.NomeFantasia,
                RazaoSocial: config.RazaoSocial,
                Telefone: config.Telefone,
                LojaSlug: config.LojaSlug,
                LinkCompartilhavel: config.LinkLojaOnline,
                HorarioFuncionamento: config.HorarioFuncionamento,
                RegrasEntregaTexto: config.RegrasEntregaTexto,
                PedidoMinimo: config.PedidoMinimo,
                TaxaEntregaPadrao: config.TaxaEntregaPadrao,
                TaxasPorBairro: taxas,
                PdvOnline: pdvOnline,
                AvisoIndisponivel: motivo,
                PermitirPagamentoOnline: pdvOnline && config.AsaasAtivo
            );
        }

        public List<ProdutoDto> ObterCardapioLojaOnline()
        {
            // Obtém produtos disponíveis para delivery
            var todosProdutos = _catalogService.ListarProdutos();
            var deliveryItems = todosProdutos.Where(p => p.DisponivelDelivery).ToList();

            // Aponta a foto para o endpoint da API quando existir no diretório local
            return deliveryItems.Select(p =>
            {
                // Each product triggers its own directory lookup for a matching photo file.
                var extensao = ObterExtensaoFoto(p.Id);
                string linkFoto = !string.IsNullOrEmpty(extensao)
                    ? $"/api/v1/catalog/products/{p.Id}/photo"
                    : p.FotoUrl;

                // If a local photo exists, the URL points to the API photo route, and otherwise
                // the catalog's own FotoUrl is kept.
                return p with { FotoUrl = linkFoto };
            }).ToList();
        }

        public decimal CalcularTaxaEntregaBairro(string bairro)
        {
            var config = _vault.CarregarConfiguracao();
            // Going through ObterInfoLojaOnline means the built-in default table also applies here
            // when no table is configured.
            var taxas = ObterInfoLojaOnline().TaxasPorBairro; // a mesma tabela exibida em /loja/info

            if (taxas != null && taxas.Count > 0)
            {
                // Matching ignores case and trims the input, and only active entries qualify, so "
                // centro" with the default table gives 6.00.
                var taxaEncontrada = taxas.FirstOrDefault(b => b.Ativo && b.Bairro.Equals(bairro.Trim(), StringComparison.OrdinalIgnoreCase));
                if (taxaEncontrada != null)
                {
                    return taxaEncontrada.Taxa;
                }
            }

            // When no active neighbourhood matches, the configured default delivery fee is
            // charged.
            return config.TaxaEntregaPadrao;
        }

        public async Task<(bool, VendaFinalizadaDto?, AsaasCobrancaResponse?, string?)> CriarPedidoOnlineAsync(NovoPedidoOnlineRequest req)
        {
            var config = _vault.CarregarConfiguracao();
            bool pdvOnline = IsPdvOnline();

            // 1. Regra: Se estiver offline, rejeita formas online
            bool isPagamentoOnline = req.FormaPagamento.StartsWith("ASAAS", StringComparison.OrdinalIgnoreCase);
            // The offline check comes before the Asaas check, so an offline PDV always gives the
            // offline message for ASAAS payment forms.
            if (!pdvOnline && isPagamentoOnline)
            {
                return (false, null, null, "A loja está operando em modo de conferência offline no momento. Pagamentos online instantâneos foram desativados preventivamente para sua segurança. Por favor, escolha 'Pagar na Entrega' ou entre em contato com o restaurante.");
            }

            if (isPagamentoOnline && !config.AsaasAtivo)
            {
                return (false, null, null, "Pagamento online não está habilitado nesta loja. Por favor, escolha 'Pagar na Entrega' ou entre em contato com o restaurante.");
            }

            // 2. Regra Exclusividade Presencial vs Delivery
            var (valido, nomeInvalido) = _catalogService.ValidarItensParaDelivery(req.Itens);
            if (!valido)
            {
                return (false, null, null, $"O item '{nomeInvalido}' é exclusivo para consumo presencial e não pode ser enviado por delivery.");
            }

            // 3. Regra Pedido Mínimo
            var itensCalculados = req.Itens.Select(x =>
            {
                // A sent PrecoTotal above zero is kept, and otherwise unit price times quantity is
                // used, so 4.99 with quantity 3 gives 14.97 and with quantity 0 gives 4.99.
                var precoTot = x.PrecoTotal > 0 ? x.PrecoTotal : decimal.Round(x.PrecoUnitario * (x.Quantidade > 0 ? x.Quantidade : 1), 2);
                // Missing item ids get the first 8 hex characters of a new GUID.
                var idItemGerado = string.IsNullOrWhiteSpace(x.IdItem) ? Guid.NewGuid().ToString("N")[0..8] : x.IdItem;
                var tipoItem = string.IsNullOrWhiteSpace(x.Tipo) ? "normal" : x.Tipo;
                return x with { IdItem = idItemGerado, Tipo = tipoItem, PrecoTotal = precoTot };
            }).ToList();

            decimal subtotal = itensCalculados.Sum(x => x.PrecoTotal);
            // The minimum order is checked against the item subtotal alone, before the delivery
            // fee is added.
            if (subtotal < config.PedidoMinimo)
            {
                return (false, null, null, $"O valor mínimo para entrega é de R$ {config.PedidoMinimo:F2}. Subtotal atual: R$ {subtotal:F2}.");
            }

            // 4. Cálculos de Taxas e Identificação
            var taxaEntrega = CalcularTaxaEntregaBairro(req.Bairro);
            var identificador = $"Delivery Online #{req.NomeCliente} ({req.Bairro})";

            var vendaReq = new CriarVendaBalcaoRequest(
                identificador,
                itensCalculados,
                isPagamentoOnline ? "PIX" : req.FormaPagamento,
                null,
                0,
                taxaEntrega,
                null,
                req.NomeCliente,
                config.EmissaoFiscalAutomatica
            );

            // The sale is created before the charge, so the charge can refer to the new sale's Id.
            var venda = await _saleService.CriarVendaBalcaoAsync(vendaReq);

            // 5. Processar Cobrança Asaas caso seja pagamento online
            AsaasCobrancaResponse? cobrancaPix = null;
            if (isPagamentoOnline && config.AsaasAtivo)
            {
                // The charge is for the sale's TotalLiquido, not the item subtotal computed above.
                cobrancaPix = await _asaasService.CriarCobrancaPixAsync(venda.Id, venda.TotalLiquido, req.NomeCliente);
            }

            // On success the error slot is null, and the charge slot is null when payment is not
            // online.
            return (true, venda, cobrancaPix, null);
        }

        public async Task<bool> SalvarFotoProdutoAsync(string produtoId, string imagemBase64, string formato = "webp")
        {
            try
            {
                // Decodificar base64
                var bytes = Convert.FromBase64String(imagemBase64.Contains(",") ? imagemBase64.Split(',')[1] : imagemBase64);
                // "PNG" and ".png" both become "png", so the file name never gets a double dot.
                var ext = formato.ToLower().TrimStart('.');
                var filePath = Path.Combine(_photosDir, $"{produtoId}.{ext}");

                // Limpa fotos antigas deste ID no diretório
                var antigas = Directory.GetFiles(_photosDir, $"{produtoId}.*");
                foreach (var file in antigas)
                {
                    File.Delete(file);
                }

                await File.WriteAllBytesAsync(filePath, bytes);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public (byte[]? bytes, string contentType) ObterFotoProduto(string produtoId)
        {
            var arquivos = Directory.GetFiles(_photosDir, $"{produtoId}.*");
            foreach (var arquivo in arquivos)
            {
                var ext = Path.GetExtension(arquivo).ToLower();
                // Unknown extensions are served as image/webp.
                string ct = ext switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".webp" => "image/webp",
                    _ => "image/webp"
                };
                // Only the first matching file is read, and on a successful save only one file for
                // the id remains.
                return (File.ReadAllBytes(arquivo), ct);
            }

            // No file found gives null bytes with a webp content type.
            return (null, "image/webp");
        }

        private string ObterExtensaoFoto(string produtoId)
        {
            var arquivos = Directory.GetFiles(_photosDir, $"{produtoId}.*");
            if (arquivos.Length == 0) return string.Empty;
            // Returns the extension with its leading dot, for example ".png", or an empty string
            // when there is no photo.
            return Path.GetExtension(arquivos[0]);
        }
    }
}
