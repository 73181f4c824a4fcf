/*
 * Derives a short salted fingerprint of the IPv4 gateway's hardware address, as seen through one
 * named network adapter. Calcular finds the adapter, walks its IPv4 gateways and asks MacNoCache
 * to look each one up in the Windows ARP table through GetIpNetTable. The first usable MAC goes to
 * Hash, which salts it and keeps half of a SHA-256 digest as hex. The handled failure paths all
 * return an empty string instead of throwing.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SellaTro.Rede
{
    public static class AssinaturaRede
    {
        /// <summary>
        /// Prepended to the lowercase hex MAC before hashing, so changing it changes every
        /// fingerprint.
        /// </summary>
        public const string Sal = "SellaTro.Origem.v1|";
        /// <summary>
        /// Output length in hex characters: 32 characters come from the first 16 bytes of the
        /// 32-byte digest.
        /// </summary>
        public const int TamanhoHex = 32;

        [DllImport("iphlpapi.dll", EntryPoint = "GetIpNetTable")]
        private static extern int GetIpNetTable(IntPtr tabela, ref int tamanho, bool ordenar);

        private const int TamanhoMac = 6;
        /// <summary>
        /// Each ARP row is 24 bytes: adapter index at 0, MAC length at 4, MAC bytes at 8, IPv4
        /// address at 16 and entry type at 20.
        /// </summary>
        private const int TamanhoLinhaArp = 24;
        private const int DeslocTamanhoMac = 4;
        private const int DeslocMac = 8;
        private const int DeslocEndereco = 16;
        private const int DeslocTipo = 20;
        /// <summary>
        /// The table starts with a 4-byte row count, so the first row begins at offset 4.
        /// </summary>
        private const int DeslocLinhas = 4;
        private const int TipoInvalido = 2;
        private const int Sucesso = 0;
        /// <summary>
        /// When this is returned, the call has written the size it needs into tamanho.
        /// </summary>
        private const int ErroBufferPequeno = 122;
        private const int MaxTentativas = 3;

        public static string Calcular(string aliasPlaca)
        {
            if (string.IsNullOrEmpty(aliasPlaca)) return string.Empty;

            try
            {
                NetworkInterface placa = null;
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                    if (string.Equals(n.Name, aliasPlaca, StringComparison.OrdinalIgnoreCase)) { placa = n; break; }

                // Only an adapter that is up can have a live ARP entry for its gateway.
                if (placa == null || placa.OperationalStatus != OperationalStatus.Up)
                    return string.Empty;

                IPInterfaceProperties props = placa.GetIPProperties();
                IPv4InterfaceProperties propsV4 = props.GetIPv4Properties();
                if (propsV4 == null) return string.Empty;

                foreach (GatewayIPAddressInformation gw in props.GatewayAddresses)
                {
                    // The ARP table holds only IPv4 neighbours, so IPv6 gateways are skipped.
                    if (gw.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    byte[] mac = MacNoCache(propsV4.Index, gw.Address);
                    if (mac != null)
                        return Hash(mac);
                }

                return string.Empty;
            }
            catch (NetworkInformationException)
            {
                return string.Empty;
            }
        }

        public static string Hash(byte[] mac)
        {
            if (mac == null || mac.Length == 0) return string.Empty;

            StringBuilder hexMac = new StringBuilder(mac.Length * 2);
            // Two lowercase digits per byte, e.g. bytes 0A 1B become "0a1b".
            foreach (byte b in mac) hexMac.Append(b.ToString("x2"));

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Sal + hexMac.ToString()));
                StringBuilder saida = new StringBuilder(TamanhoHex);
                for (int i = 0; i < TamanhoHex / 2; i++)
                    saida.Append(hash[i].ToString("x2"));
                return saida.ToString();
            }
        }

        private static byte[] MacNoCache(int indicePlaca, IPAddress gateway)
        {
            // BitConverter and Marshal.ReadInt32 both use machine byte order, so this value and
            // the row field compare the same four bytes.
            int enderecoGateway = BitConverter.ToInt32(gateway.GetAddressBytes(), 0);

            int tamanho = 0;
            for (int tentativa = 0; tentativa < MaxTentativas; tentativa++)
            {
                IntPtr buffer = IntPtr.Zero;
                try
                {
                    // The first attempt passes a null buffer and size 0 only to learn the required
                    // size. After that, continue reaches finally, which frees the old buffer, and
                    // the next attempt allocates the updated size. If the table keeps growing, it
                    // gives up after three attempts.
                    if (tamanho > 0) buffer = Marshal.AllocHGlobal(tamanho);
                    int resultado = GetIpNetTable(buffer, ref tamanho, false);
                    if (resultado == ErroBufferPequeno) continue;
                    if (resultado != Sucesso || buffer == IntPtr.Zero) return null;

                    int numLinhas = Marshal.ReadInt32(buffer);
                    for (int i = 0; i < numLinhas; i++)
                    {
                        int baseLinha = DeslocLinhas + i * TamanhoLinhaArp;
                        // Stops before reading past the allocated bytes if the reported count
                        // exceeds the buffer.
                        if (baseLinha + TamanhoLinhaArp > tamanho) break;

                        if (Marshal.ReadInt32(buffer, baseLinha) != indicePlaca) continue;
                        if (Marshal.ReadInt32(buffer, baseLinha + DeslocEndereco) != enderecoGateway) continue;
                        if (Marshal.ReadInt32(buffer, baseLinha + DeslocTipo) == TipoInvalido) continue;
                        if (Marshal.ReadInt32(buffer, baseLinha + DeslocTamanhoMac) != TamanhoMac) continue;

                        byte[] mac = new byte[TamanhoMac];
                        bool todoZero = true;
                        for (int b = 0; b < TamanhoMac; b++)
                        {
                            mac[b] = Marshal.ReadByte(buffer, baseLinha + DeslocMac + b);
                            if (mac[b] != 0) todoZero = false;
                        }
                        // An all-zero MAC counts as unresolved. The first matching row decides the
                        // result, so later rows are not tried.
                        return todoZero ? null : mac;
                    }
                    return null;
                }
                finally
                {
                    if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                }
            }
            return null;
        }
    }
}
