using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vellaza.PDVServer.Models;
using Vellaza.PDVServer.Security;

namespace Vellaza.PDVServer.Services;

/// <summary>
/// Serviço de Descoberta de Rede Mobile (Discovery / Pairing QR) do Vellaza PDV.
/// Expõe os IPs locais ativos, o Pairing Secret compartilhado e escuta broadcasts
/// UDP (porta 5056) para responder automaticamente a discoveries de celulares locais.
/// </summary>
public class NetworkDiscoveryService : IDisposable
{
    private readonly int _httpPort;
    private readonly string _pairingSecret;
    private UdpClient? _udpListener;
    private CancellationTokenSource? _cts;
    private Task? _listenerTask;
    private readonly int _udpDiscoveryPort = 5056;

    public NetworkDiscoveryService(int httpPort = 5055)
    {
        _httpPort = httpPort;
        // Pairing Secret determinístico e estável baseado no fingerprint do hardware do servidor
        _pairingSecret = HardwareFingerprint.ObterHardwareId().Substring(0, Math.Min(12, HardwareFingerprint.ObterHardwareId().Length));
    }

    public void Start(string nomeLoja)
    {
        // A second Start is ignored, so the store name of the first call is used until disposal.
        if (_listenerTask != null) return;

        _cts = new CancellationTokenSource();
        _listenerTask = Task.Run(() => RunUdpListenerAsync(nomeLoja, _cts.Token));
    }

    private async Task RunUdpListenerAsync(string nomeLoja, CancellationToken ct)
    {
        try
        {
            _udpListener = new UdpClient();
            // ReuseAddress must be set before Bind to take effect; it lets the port be bound while
            // another socket also uses it.
            _udpListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udpListener.Client.Bind(new IPEndPoint(IPAddress.Any, _udpDiscoveryPort));
            _udpListener.EnableBroadcast = true;

            Console.WriteLine($"[NetworkDiscovery] Ouvinte UDP ativo na porta {_udpDiscoveryPort} para auto-descoberta mobile.");

            while (!ct.IsCancellationRequested)
            {
                // The token makes ReceiveAsync throw OperationCanceledException on cancellation.
                // That exception is the normal exit path.
                var result = await _udpListener.ReceiveAsync(ct);
                string message = Encoding.UTF8.GetString(result.Buffer);

                // Se o celular enviar algo como "VELLAZA_DISCOVER_PDV" ou "VELLAZA_PING"
                if (message.Contains("VELLAZA_DISCOVER_PDV") || message.Contains("VELLAZA_PING"))
                {
                    // A resposta à descoberta na rede não leva o segredo de pareamento nem o ID de hardware (o pareamento é pelo QR de /pairing)
                    var beacon = ObterBeacon(nomeLoja) with { HardwareId = "", PairingToken = "", PairingUri = "" };
                    string json = JsonSerializer.Serialize(beacon);
                    byte[] response = Encoding.UTF8.GetBytes(json);
                    
                    // The reply goes unicast to the sender's endpoint, not as a broadcast.
                    await _udpListener.SendAsync(response, response.Length, result.RemoteEndPoint);
                }
            }
        }
        catch (OperationCanceledException) { } // Encerramento normal
        catch (Exception ex)
        {
            // Any other error ends the listener for good; nothing restarts it, and _listenerTask
            // stays set, so Start will not retry.
            Console.WriteLine($"[NetworkDiscovery] Aviso no serviço UDP Discovery: {ex.Message}");
        }
    }

    public List<string> ObterIpsLocais()
    {
        var ips = new List<string>();
        try
        {
            // Varre todas as interfaces de rede ativas e operacionais
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in interfaces)
            {
                if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    var props = ni.GetIPProperties();
                    foreach (var addr in props.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork) // IPv4
                        {
                            string ipStr = addr.Address.ToString();
                            // Duplicates are skipped here, but the DNS fallback below adds
                            // addresses without that check.
                            if (!ipStr.StartsWith("127.") && !ips.Contains(ipStr))
                            {
                                ips.Add(ipStr);
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // Fallback: Escreve IP padrão da máquina local por DNS
            try
            {
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var addr in hostEntry.AddressList)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetwork && !addr.ToString().StartsWith("127."))
                    {
                        ips.Add(addr.ToString());
                    }
                }
            }
            catch { }
        }

        // The list is never empty, so the pairing URI always carries at least one address.
        if (ips.Count == 0) ips.Add("127.0.0.1"); // Fallback estrito para servidor local isolado
        return ips;
    }

    public ServerBeaconDto ObterBeacon(string nomeLoja)
    {
        var ips = ObterIpsLocais();
        string hostname = Environment.MachineName;
        
        // Monta a URI Customizada de pairing: vellaza://pair?name=X&server=Y&ips=A.B.C.D&port=5055&token=Z
        string ipsStr = string.Join(",", ips);
        // The token carries the pairing secret, so this URI must not leave the QR pairing flow;
        // the UDP reply blanks it.
        string pairingUri = $"vellaza://pair?name={Uri.EscapeDataString(nomeLoja)}&server={Uri.EscapeDataString(hostname)}&ips={ipsStr}&port={_httpPort}&token={_pairingSecret}";

        return new ServerBeaconDto(
            App: "VellazaPDV",
            Versao: "2.5.0",
            NomeServidor: hostname,
            NomeLoja: nomeLoja,
            PortaHttp: _httpPort,
            EnderecosIpv4: ips,
            HardwareId: HardwareFingerprint.ObterHardwareId(),
            PairingToken: _pairingSecret,
            PairingUri: pairingUri,
            Timestamp: DateTime.UtcNow.ToString("o")
        );
    }

    public PairingInfoDto ObterPairingInfo(string nomeLoja)
    {
        var b = ObterBeacon(nomeLoja);
        return new PairingInfoDto(b.NomeLoja, b.PortaHttp, b.EnderecosIpv4, b.PairingUri, null);
    }

    public void Dispose()
    {
        // Closing the socket after cancelling also releases a ReceiveAsync that is blocked on it.
        _cts?.Cancel();
        _udpListener?.Close();
        _udpListener?.Dispose();
        _cts?.Dispose();
    }
}
