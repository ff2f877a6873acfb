using System;
using System.Globalization;
using System.Text;

namespace Vellaza.PDVServer.Services
{
    public static class PixService
    {
        public static string GerarPixCopiaECola(string chavePix, string nomeRecebedor, string cidade, decimal valor, string txid)
        {
            // 1. Sanitizar os valores (ASCII, em MAIÚSCULO, com tamanho máximo)
            string chave = chavePix.Trim(); // Chave pode ter @ ou . ou /
            string nome = SanitizarTexto(nomeRecebedor, 25);
            string cid = SanitizarTexto(cidade, 15);
            // An empty txid becomes "***" so field 62 always has a value.
            string txidLimpo = SanitizarTexto(string.IsNullOrWhiteSpace(txid) ? "***" : txid, 25);
            string valorFormat = valor.ToString("F2", CultureInfo.InvariantCulture);

            // Montagem do Payload EMV
            StringBuilder sb = new StringBuilder();

            // Payload Format Indicator (00)
            sb.Append(FormatarCampo("00", "01"));

            // Merchant Account Information (26)
            string gui = FormatarCampo("00", "br.gov.bcb.pix");
            string key = FormatarCampo("01", chave);
            sb.Append(FormatarCampo("26", gui + key));

            // Merchant Category Code (52)
            sb.Append(FormatarCampo("52", "0000"));

            // Transaction Currency (53) - 986 é BRL
            sb.Append(FormatarCampo("53", "986"));

            // Transaction Amount (54) - Omitir se valor for 0 para permitir o cliente digitar
            if (valor > 0)
            {
                sb.Append(FormatarCampo("54", valorFormat));
            }

            // Country Code (58)
            sb.Append(FormatarCampo("58", "BR"));

            // Merchant Name (59)
            sb.Append(FormatarCampo("59", nome));

            // Merchant City (60)
            sb.Append(FormatarCampo("60", cid));

            // Additional Data Field Template (62)
            string txidCampo = FormatarCampo("05", txidLimpo);
            sb.Append(FormatarCampo("62", txidCampo));

            // CRC16 Placeholder (63)
            sb.Append("6304");

            // Calcular CRC16 sobre a string atual (incluindo o 6304)
            string payload = sb.ToString();
            string crc = CalcularCrc16(payload);

            return payload + crc;
        }

        /// <summary>
        /// The length is the UTF-8 byte count written as two digits, e.g. ("58", "BR") gives
        /// "5802BR". A value over 99 bytes would give three digits.
        /// </summary>
        private static string FormatarCampo(string id, string valor)
        {
            int len = Encoding.UTF8.GetByteCount(valor);
            return $"{id}{len:D2}{valor}";
        }

        /// <summary>
        /// Truncation happens before upper-casing, and a null text throws.
        /// </summary>
        private static string SanitizarTexto(string texto, int maxLen)
        {
            // EMV espera texto básico em ASCII: as letras acentuadas perdem o acento (São → SAO)
            string semAcento = new string(texto.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
            // The ASCII round trip turns any character left outside ASCII into '?'.
            string sanitizado = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(semAcento));
            if (sanitizado.Length > maxLen)
            {
                sanitizado = sanitizado.Substring(0, maxLen);
            }
            return sanitizado.ToUpper();
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and start value 0xFFFF, fed most significant bit first,
        /// with no final XOR.
        /// </summary>
        private static string CalcularCrc16(string texto)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(texto);
            ushort crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                for (int i = 0; i < 8; i++)
                {
                    bool bit = ((b >> (7 - i) & 1) == 1);
                    bool c15 = ((crc >> 15 & 1) == 1);
                    crc <<= 1;
                    if (c15 ^ bit)
                    {
                        crc ^= 0x1021; // Polinômio CCITT-FALSE
                    }
                }
            }
            // "X4" always yields four uppercase hex digits, matching the length 04 already
            // written.
            return (crc & 0xFFFF).ToString("X4");
        }
    }
}
