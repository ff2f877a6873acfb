using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;

namespace Vellaza.PDVServer.Security
{
    /// <summary>
    /// Sistema de identificação estável de hardware do PDV Desktop para controle de cópias e pirataria.
    /// </summary>
    public static class HardwareFingerprint
    {
        private static string? _cachedHardwareId;

        /// <summary>
        /// Extrai e garante uma assinatura única estável baseada no terminal:
        /// SHA256(MachineGuid Windows + CPU + nome da máquina + domínio + versão do SO + rótulo do volume do sistema)
        /// </summary>
        public static string ObterHardwareId()
        {
            if (!string.IsNullOrEmpty(_cachedHardwareId))
            {
                return _cachedHardwareId;
            }

            StringBuilder sb = new StringBuilder();

            // 1. MachineGuid do sistema no Windows Registry
            try
            {
                // If the registry read fails or the key is missing, this part is left out and the
                // hash differs from runs where it was read.
                if (OperatingSystem.IsWindows())
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        string? machineGuid = key?.GetValue("MachineGuid")?.ToString();
                        if (!string.IsNullOrWhiteSpace(machineGuid))
                        {
                            sb.Append("WIN_GUID:").Append(machineGuid).Append(';');
                        }
                    }
                }
            }
            catch { }

            // 2. Detalhes e hardware locais (resiliente a clonagens básicas de disco/placa)
            sb.Append("CPU_COUNT:").Append(Environment.ProcessorCount).Append(';');
            // Renaming the machine, changing the domain, an OS update that alters the version
            // string, or a different CPU count or volume label each change the resulting ID.
            sb.Append("MACHINE_NAME:").Append(Environment.MachineName).Append(';');
            sb.Append("USER_DOMAIN:").Append(Environment.UserDomainName).Append(';');
            sb.Append("OS_VERSION:").Append(Environment.OSVersion.VersionString).Append(';');

            // 3. Rótulo do volume do drive do sistema
            try
            {
                string? driveRoot = Path.GetPathRoot(Environment.SystemDirectory);
                if (!string.IsNullOrEmpty(driveRoot))
                {
                    DriveInfo drive = new DriveInfo(driveRoot);
                    sb.Append("VOL_LABEL:").Append(drive.VolumeLabel).Append(';');
                }
            }
            catch { }

            // Labels and ';' separators keep neighbouring values from running together into the
            // same input.
            byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            _cachedHardwareId = "HWID-" + Convert.ToHexString(hashBytes);
            return _cachedHardwareId;
        }
    }
}
