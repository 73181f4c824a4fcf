using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace SellaTro.Monitor
{
    public sealed class ConsultaDns
    {
        public int Tipo;
        public uint Status;
        public string Nome = "";
        public string[] Enderecos = new string[0];
    }

    public static class DecodificadorDns
    {
        public const int MaxBytesCarga = 2048;
        public const int MaxCharsNome = 253;
        public const int MaxEnderecosPorConsulta = 32;
        private const int TipoA = 1;
        private const int TipoAaaa = 28;
        private const int TamCamposFixos = 16;
        private const int DeslocStatus = 12;
        private const int MaxCharsEndereco = 45;
        private const int PontosIpv4 = 3;
        private const int TamV4 = 4;
        private const int TamV6 = 16;
        private const int DeslocV4Mapeado = 12;
        private const int ZerosAntesDoMapeado = 10;

        public static ConsultaDns Decodificar(byte[] c, int len)
        {
            if (c == null) return null;
            if (len > c.Length) len = c.Length;
            if (len > MaxBytesCarga) len = MaxBytesCarga;

            int chars = 0;
            while (true)
            {
                int k = chars * 2;
                if (k + 1 >= len) return null;
                if (c[k] == 0 && c[k + 1] == 0) break;
                chars++;
                if (chars > MaxCharsNome) return null;
            }
            if (chars == 0) return null;

            int inicioCamposFixos = chars * 2 + 2;
            if (inicioCamposFixos + TamCamposFixos > len) return null;

            ConsultaDns r = new ConsultaDns();
            r.Nome = NormalizarNome(Encoding.Unicode.GetString(c, 0, chars * 2));
            if (r.Nome.Length == 0) return null;

            uint tipo = BitConverter.ToUInt32(c, inicioCamposFixos);
            r.Tipo = (int)tipo;
            r.Status = BitConverter.ToUInt32(c, inicioCamposFixos + DeslocStatus);

            if (tipo != TipoA && tipo != TipoAaaa)
            {
                return r;
            }

            int i = inicioCamposFixos + TamCamposFixos;
            int charsEnderecos = (len - i) / 2;
            if (charsEnderecos <= 0) return r;

            string listaEnderecos = Encoding.Unicode.GetString(c, i, charsEnderecos * 2);
            int fimTexto = listaEnderecos.IndexOf('\0');
            if (fimTexto >= 0) listaEnderecos = listaEnderecos.Substring(0, fimTexto);

            List<string> enderecos = new List<string>();
            int inicio = 0;
            while (enderecos.Count < MaxEnderecosPorConsulta)
            {
                int separador = listaEnderecos.IndexOf(';', inicio);
                if (separador < 0) break;
                string endereco = NormalizarEndereco(listaEnderecos, inicio, separador - inicio);
                if (endereco != null) enderecos.Add(endereco);
                inicio = separador + 1;
            }
            r.Enderecos = enderecos.ToArray();
            return r;
        }

        /// <summary>Devolve o nome em caixa baixa sem ponto final, ou "" se tiver um carácter que não
        /// cabe num nome de domínio — e "" é uma resposta que ninguém chama de domínio.</summary>
        public static string NormalizarNome(string s)
        {
            if (s == null) return "";
            int fim = s.Length;
            while (fim > 0 && s[fim - 1] == '.') fim--;
            if (fim <= 0 || fim > MaxCharsNome) return "";
            for (int i = 0; i < fim; i++)
            {
                if (!CharDeNomeValido(s[i])) return "";
            }
            return (fim == s.Length ? s : s.Substring(0, fim)).ToLowerInvariant();
        }

        private static bool CharDeNomeValido(char ch)
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) return true;
            if (ch == '-' || ch == '_' || ch == '.') return true;
            return ch > 127 && char.IsLetterOrDigit(ch);
        }

        public static string NormalizarEnderecoTexto(string s)
        {
            if (s == null) return "";
            return NormalizarEndereco(s, 0, s.Length) ?? "";
        }

        /// <summary>Confere a forma do texto antes de construir IPAddress: só algarismos hex, ':' e '.',
        /// com ':' ou exatamente três pontos. Um IPv4 mapeado em IPv6 volta como IPv4.</summary>
        private static string NormalizarEndereco(string s, int ini, int n)
        {
            if (n < 2 || n > MaxCharsEndereco) return null;

            bool temDoisPontos = false;
            int pontos = 0;
            for (int i = ini; i < ini + n; i++)
            {
                char ch = s[i];
                if (ch == ':') temDoisPontos = true;
                else if (ch == '.') pontos++;
                else if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'))) return null;
            }
            if (!temDoisPontos && pontos != PontosIpv4) return null;

            IPAddress ip;
            if (!IPAddress.TryParse(s.Substring(ini, n), out ip)) return null;

            byte[] bytes = ip.GetAddressBytes();
            if (bytes.Length == TamV6)
            {
                bool mapeado = bytes[ZerosAntesDoMapeado + 1] == 0xFF && bytes[ZerosAntesDoMapeado] == 0xFF;
                for (int k = 0; k < ZerosAntesDoMapeado && mapeado; k++)
                {
                    if (bytes[k] != 0) mapeado = false;
                }
                if (mapeado)
                {
                    byte[] v4 = new byte[TamV4];
                    Array.Copy(bytes, DeslocV4Mapeado, v4, 0, TamV4);
                    ip = new IPAddress(v4);
                }
            }
            return ip.ToString();
        }
    }

    internal static class ApiEtw
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct WNODE_HEADER
        {
            public uint BufferSize;
            public uint ProviderId;
            public ulong HistoricalContext;
            public long TimeStamp;
            public Guid Guid;
            public uint ClientContext;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EVENT_TRACE_PROPERTIES
        {
            public WNODE_HEADER Wnode;
            public uint BufferSize;
            public uint MinimumBuffers;
            public uint MaximumBuffers;
            public uint MaximumFileSize;
            public uint LogFileMode;
            public uint FlushTimer;
            public uint EnableFlags;
            public int AgeLimit;
            public uint NumberOfBuffers;
            public uint FreeBuffers;
            public uint EventsLost;
            public uint BuffersWritten;
            public uint LogBuffersLost;
            public uint RealTimeBuffersLost;
            public IntPtr LoggerThreadId;
            public uint LogFileNameOffset;
            public uint LoggerNameOffset;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EVENT_TRACE_HEADER
        {
            public ushort Size;
            public ushort FieldTypeFlags;
            public byte Type;
            public byte Level;
            public ushort Version;
            public uint ThreadId;
            public uint ProcessId;
            public long TimeStamp;
            public Guid Guid;
            public uint KernelTime;
            public uint UserTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EVENT_TRACE
        {
            public EVENT_TRACE_HEADER Header;
            public uint InstanceId;
            public uint ParentInstanceId;
            public Guid ParentGuid;
            public IntPtr MofData;
            public uint MofLength;
            public uint ClientContext;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct EVENT_TRACE_LOGFILE
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string LogFileName;
            [MarshalAs(UnmanagedType.LPWStr)] public string LoggerName;
            public long CurrentTime;
            public uint BuffersRead;
            public uint ProcessTraceMode;
            public EVENT_TRACE CurrentEvent;
            public TRACE_LOGFILE_HEADER LogfileHeader;
            public IntPtr BufferCallback;
            public uint BufferSize;
            public uint Filled;
            public uint EventsLost;
            public RetornoEvento EventCallback;
            public uint IsKernelTrace;
            public IntPtr Context;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TRACE_LOGFILE_HEADER
        {
            public uint BufferSize;
            public uint Version;
            public uint ProviderVersion;
            public uint NumberOfProcessors;
            public long EndTime;
            public uint TimerResolution;
            public uint MaximumFileSize;
            public uint LogFileMode;
            public uint BuffersWritten;
            public Guid LogInstanceGuid;
            public IntPtr LoggerName;
            public IntPtr LogFileName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 176)]
            public byte[] TimeZone;
            public long BootTime;
            public long PerfFreq;
            public long StartTime;
            public uint ReservedFlags;
            public uint BuffersLost;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint StartTraceW(out ulong handle, string nome, IntPtr props);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint ControlTraceW(ulong handle, string nome, IntPtr props, uint controle);
        [DllImport("advapi32.dll")]
        public static extern uint EnableTraceEx2(ulong handle, ref Guid provedor, uint controle, byte nivel, ulong qualquer, ulong todas, uint timeout, IntPtr parametros);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ulong OpenTraceW(ref EVENT_TRACE_LOGFILE log);
        [DllImport("advapi32.dll")]
        public static extern uint ProcessTrace(ulong[] handles, uint n, IntPtr inicio, IntPtr fim);
        [DllImport("advapi32.dll")]
        public static extern uint CloseTrace(ulong handle);

        public const uint ERROR_ALREADY_EXISTS = 183;
        public const uint ErroAcessoNegado = 5;
        public const uint ERROR_WMI_INSTANCE_NOT_FOUND = 4201;
        public const uint EVENT_TRACE_CONTROL_STOP = 1;
        public const uint EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1;
        public const byte NivelInformativo = 4;
        public const ulong PalavrasChaveIp = 0x30;
        public const uint PROCESS_TRACE_MODE_REAL_TIME = 0x100;
        public const uint PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000;
        public const uint FlagGuidRastreado = 0x00020000;
        public const uint TamanhoBufferKb = 64;
        public const uint IntervaloFlushS = 1;
        public const int ReservaNomeBytes = 2048;
        public const int DeslocIdProcesso = 12;
        public const int DeslocProvedor = 24;
        public const int DeslocIdEvento = 40;
        public const int DeslocVersaoEvento = 42;
        public const int DeslocTamanhoDados = 86;
        public const int DeslocDados = 96;
        public const ulong PalavrasChaveDns = 0x8000000000000000UL;
        private const uint TipoFiltroIdEvento = 0x80000200;
        private const int VersaoParametrosHabilitar = 2;
        private const int TamFiltroId = 6;
        private const int TamDescritorFiltro = 16;
        private const int TamParametros = 48;
        private const int DeslocParamFiltro = 32;
        private const int DeslocParamContagem = 40;

        private static void Zerar(IntPtr p, int n)
        {
            for (int i = 0; i < n; i++) Marshal.WriteByte(p, i, 0);
        }

        public static uint HabilitarComFiltroDeId(ulong sessao, Guid provedor, byte nivel, ulong palavras, ushort idEvento)
        {
            IntPtr id = Marshal.AllocHGlobal(TamFiltroId);
            IntPtr desc = Marshal.AllocHGlobal(TamDescritorFiltro);
            IntPtr param = Marshal.AllocHGlobal(TamParametros);
            try
            {
                Zerar(id, TamFiltroId);
                Zerar(desc, TamDescritorFiltro);
                Zerar(param, TamParametros);
                Marshal.WriteByte(id, 0, (byte)EVENT_CONTROL_CODE_ENABLE_PROVIDER);
                Marshal.WriteInt16(id, 2, 1);
                Marshal.WriteInt16(id, 4, (short)idEvento);
                Marshal.WriteInt64(desc, 0, id.ToInt64());
                Marshal.WriteInt32(desc, 8, TamFiltroId);
                Marshal.WriteInt32(desc, DeslocIdProcesso, unchecked((int)TipoFiltroIdEvento));
                Marshal.WriteInt32(param, 0, VersaoParametrosHabilitar);
                Marshal.WriteInt64(param, DeslocParamFiltro, desc.ToInt64());
                Marshal.WriteInt32(param, DeslocParamContagem, 1);
                return EnableTraceEx2(sessao, ref provedor, EVENT_CONTROL_CODE_ENABLE_PROVIDER, nivel, palavras, 0, 0, param);
            }
            finally
            {
                Marshal.FreeHGlobal(param);
                Marshal.FreeHGlobal(desc);
                Marshal.FreeHGlobal(id);
            }
        }

        public static readonly Guid KernelNetwork = new Guid("7DD42A49-5329-4832-8DFD-43D979153A88");
        public static readonly Guid DnsClient = new Guid("1C95126E-7EEA-49A9-A3FE-A378B03DDB4D");

        public static readonly long DnsProvedorBaixo = BitConverter.ToInt64(DnsClient.ToByteArray(), 0);
        public static readonly long DnsProvedorAlto = BitConverter.ToInt64(DnsClient.ToByteArray(), 8);

        public delegate void RetornoEvento(IntPtr registro);

        public static IntPtr AlocarProps()
        {
            int tamStruct = Marshal.SizeOf(typeof(EVENT_TRACE_PROPERTIES));
            int total = tamStruct + ReservaNomeBytes;
            IntPtr p = Marshal.AllocHGlobal(total);
            for (int i = 0; i < total; i++) Marshal.WriteByte(p, i, 0);

            EVENT_TRACE_PROPERTIES pr = new EVENT_TRACE_PROPERTIES();
            pr.Wnode.BufferSize = (uint)total;
            pr.Wnode.Flags = FlagGuidRastreado;
            pr.Wnode.ClientContext = 1;
            pr.LogFileMode = PROCESS_TRACE_MODE_REAL_TIME;
            pr.LoggerNameOffset = (uint)tamStruct;
            pr.BufferSize = TamanhoBufferKb;
            pr.FlushTimer = IntervaloFlushS;
            Marshal.StructureToPtr(pr, p, false);
            return p;
        }
    }
}
