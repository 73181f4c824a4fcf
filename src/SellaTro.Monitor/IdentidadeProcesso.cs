/*
 * Defines plain data records that describe one inspected process, along with the Win32
 * declarations used to fill them. The process details are its path, command line, start time,
 * elevation, a chain of process links, a file signature verdict, listening ports and flagged
 * signals. ApiIdentidade gathers constants, structure layouts and P/Invoke signatures for kernel32
 * process queries, the Toolhelp process snapshot, iphlpapi owner-PID TCP and UDP tables, and
 * wintrust file or catalog signature checks. The records carry no behaviour, and every array and
 * string field in them starts empty rather than null.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SellaTro.Monitor
{
    /// <summary>
    /// Element type of IdentidadeProcesso.Cadeia.
    /// </summary>
    public sealed class EloProcesso
    {
        public int Pid;
        public string Nome = "";
        public string Caminho = "";
        public bool Encerrado;
    }

    public sealed class AssinaturaArquivo
    {
        /// <summary>
        /// Stays "desconhecida" until something assigns a verdict, so an untouched instance reads
        /// as unknown rather than unsigned.
        /// </summary>
        public string Estado = "desconhecida";
        public string Assinante = "";
        public string Emissor = "";
    }

    /// <summary>
    /// Element type of IdentidadeProcesso.Escutas and of the per-PID lists in SnapshotPortas.
    /// </summary>
    public sealed class PortaEscuta
    {
        public string Protocolo = "";
        public string Endereco = "";
        public int Porta;
    }

    public sealed class SinalProcesso
    {
        public string Codigo = "";
        public string Severidade = "info";
        public string Texto = "";
    }

    public sealed class IdentidadeProcesso
    {
        public int Pid;
        public string Nome = "";
        public string Caminho = "";
        public string LinhaComando = "";
        public DateTime InicioUtc;
        /// <summary>
        /// Both flags default to false, so a false Elevado alone cannot tell a value that was never
        /// read from one that was read.
        /// </summary>
        public bool ElevacaoConhecida;
        public bool Elevado;
        public EloProcesso[] Cadeia = new EloProcesso[0];
        public AssinaturaArquivo Assinatura = new AssinaturaArquivo();
        public PortaEscuta[] Escutas = new PortaEscuta[0];
        public SinalProcesso[] Sinais = new SinalProcesso[0];
        public string Erro = "";
        /// <summary>
        /// InicioUtc and LidoUtc default to DateTime.MinValue when never set.
        /// </summary>
        public DateTime LidoUtc;
    }

    /// <summary>
    /// Win32 constants, structure layouts and P/Invoke signatures; the caller owns every handle or
    /// context these functions return and must release it.
    /// </summary>
    internal static class ApiIdentidade
    {
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        public const uint TOKEN_QUERY = 0x0008;
        /// <summary>
        /// TokenElevation class for GetTokenInformation, whose out int receives the single DWORD of
        /// TOKEN_ELEVATION directly.
        /// </summary>
        public const int TokenElevation = 20;
        /// <summary>
        /// Process information class for NtQueryInformationProcess, which returns an NTSTATUS and
        /// does not set the last Win32 error.
        /// </summary>
        public const int ProcessCommandLineInformation = 60;
        public const uint TH32CS_SNAPPROCESS = 0x00000002;
        public const int TcpTableOwnerPidListener = 3;
        public const int UDP_TABLE_OWNER_PID = 1;
        public const int AF_INET = 2;   // AF_INET
        public const int AF_INET6 = 23; // AF_INET6
        /// <summary>
        /// The table functions return this code with the required size written into tamanho, so
        /// callers retry with a larger buffer.
        /// </summary>
        public const int ErroBufferInsuficiente = 122;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int NO_ERROR = 0;
        public const string BCRYPT_SHA256_ALGORITHM = "SHA256";
        public const string BCRYPT_SHA1_ALGORITHM = "SHA1";
        /// <summary>
        /// Values for WintrustData; dwUnionChoice picks whether pUniao points to a WintrustFileInfo
        /// or a WintrustCatalogInfo.
        /// </summary>
        public const uint WtdUiNone = 2;
        public const uint WtdRevokeNone = 0;
        public const uint WtdChoiceFile = 1;
        public const uint WtdChoiceCatalog = 2;
        public const uint WtdStateActionIgnore = 0;
        public const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
        public const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
        public static readonly Guid AcaoGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// PROCESSENTRY32W layout; dwSize must be set to the marshalled size before
        /// Process32FirstW, and szExeFile holds at most 260 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct EntradaProcesso
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        /// <summary>
        /// CATALOG_INFO layout; cbStruct must be filled in before CryptCATCatalogInfoFromContext.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct InfoCatalogo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string wszCatalogFile;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WintrustCatalogInfo
        {
            public uint cbStruct, dwCatalogVersion;
            public IntPtr pcwszCatalogFilePath, pcwszMemberTag, pcwszMemberFilePath;
            public IntPtr hMemberFile, pbCalculatedFileHash;
            public uint cbCalculatedFileHash;
            public IntPtr pcCatalogContext, hCatAdmin;
        }

        /// <summary>
        /// WINTRUST_DATA layout through pSignatureSettings; cbStruct must hold its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WintrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData, pSIPClientData;
            public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pUniao;
            public uint dwStateAction;
            public IntPtr hWVTStateData, pwszURLReference;
            public uint dwProvFlags, dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WintrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath, hFile, pgKnownSubject;
        }

        /// <summary>
        /// Returns IntPtr.Zero on failure; a non-zero handle must be closed with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint acesso, bool herdar, int pid);
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr h);
        /// <summary>
        /// tamanho is the buffer capacity in characters on entry and the length written on return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageNameW(IntPtr processo, uint flags,
            StringBuilder nome, ref uint tamanho);
        /// <summary>
        /// Times arrive as FILETIME values packed into long, convertible with
        /// DateTime.FromFileTimeUtc.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetProcessTimes(IntPtr processo, out long criacao, out long saida,
            out long kernel, out long usuario);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processo, uint acesso, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(IntPtr token, int classe, out int elevacao,
            int tamanho, out int retornado);
        [DllImport("ntdll.dll")]
        public static extern int NtQueryInformationProcess(IntPtr processo, int classe,
            IntPtr buffer, int tamanho, out int retornado);
        /// <summary>
        /// Failure is reported as INVALID_HANDLE_VALUE (-1), not zero.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool Process32FirstW(IntPtr snapshot, ref EntradaProcesso entrada);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool Process32NextW(IntPtr snapshot, ref EntradaProcesso entrada);
        /// <summary>
        /// Returns the Win32 error code directly instead of through SetLastError.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        public static extern int GetExtendedTcpTable(IntPtr tabela, ref int tamanho, bool ordenar,
            int af, int classe, int reservado);
        [DllImport("iphlpapi.dll")]
        public static extern int GetExtendedUdpTable(IntPtr tabela, ref int tamanho, bool ordenar,
            int af, int classe, int reservado);
        /// <summary>
        /// Returns 0 when the subject is trusted and a nonzero status code otherwise.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        public static extern int WinVerifyTrust(IntPtr hwnd, ref Guid acao, ref WintrustData dados);
        [DllImport("wintrust.dll", SetLastError = true)]
        public static extern bool CryptCATAdminAcquireContext2(out IntPtr hCatAdmin,
            IntPtr pgSubsystem, [MarshalAs(UnmanagedType.LPWStr)] string algoritmo,
            IntPtr politica, uint flags);
        /// <summary>
        /// tamanhoHash is the byte capacity of hash on entry and the number of bytes written on
        /// return.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        public static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, IntPtr hArquivo,
            ref uint tamanhoHash, byte[] hash, uint flags);
        /// <summary>
        /// Start with hCatalogoAnterior set to IntPtr.Zero; returns IntPtr.Zero when no catalog
        /// holds the hash, and a returned context is released with
        /// CryptCATAdminReleaseCatalogContext before the admin context.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        public static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] hash,
            uint tamanhoHash, uint flags, ref IntPtr hCatalogoAnterior);
        [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatalogo,
            ref InfoCatalogo info, uint flags);
        [DllImport("wintrust.dll", SetLastError = true)]
        public static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin,
            IntPtr hCatalogo, uint flags);
        [DllImport("wintrust.dll", SetLastError = true)]
        public static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint flags);
    }
}
