/*
 * Collects a per-process record for Windows processes and derives warning signals from it. LerLote
 * and Ler take one process snapshot and one listening-port snapshot into a LoteLeitura. For each
 * PID they then open the process with limited query rights to read its path, start time, elevation
 * and raw command line, and the command line is masked before it is stored. The parent chain is
 * walked through the process snapshot and ports come from the shared port tables. The executable's
 * signature is checked with WinVerifyTrust, embedded first and then through system catalogs, with
 * results cached by path, and CalcularSinais turns the finished record into signals grouped by
 * severity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace SellaTro.Monitor
{
    // Identidade dos processos em execução: nome, caminho, assinatura, linha de comando mascarada,
    // portas em escuta e cadeia de processos pais.
    public static class LeitorIdentidade
    {
        // Limites declarados, nomeados para as avaliações e testes nomearem-nos.
        public const int MaxElosCadeia = 8;
        /// <summary>
        /// Applied by Ler only after CalcularSinais has run, so signals see the full masked line
        /// and only the stored copy is cut.
        /// </summary>
        public const int LimiteLinhaComando = 8192;          // caracteres
        /// <summary>
        /// Counted after duplicate removal in AdicionarLinhas; rows beyond this many for one PID
        /// are dropped.
        /// </summary>
        public const int MaxEscutasPorProcesso = 64;
        public const string MascaraValor = "***";
        /// <summary>
        /// Replaces the whole command line when any masking regex times out, so a partly masked
        /// line is not returned.
        /// </summary>
        public const string LinhaOmitida = "[omitida]";

        // PIDs fixos do snapshot: 0 = Ocioso; 4 = System.
        public const int PidOcioso = 0;
        public const int PidSistema = 4;

        /// <summary>
        /// Upper bound on the byte size reported by the sizing call in LerLinhaComandoBruta; a
        /// larger or non-positive size gives an empty command line without any allocation.
        /// </summary>
        private const int BytesMaxLinhaComando = 131136;
        private const int TamanhoMaximoCaminho = 1024;
        private const int MaxTentativasTabelaIp = 5;
        private const int MaxCatalogosPorArquivo = 8;
        private const int MaxEntradasAssinatura = 2048;
        private const int TimeoutRegexMs = 250;
        /// <summary>
        /// A port snapshot passed to CriarLote is reused while younger than this: one taken 3.2 s
        /// earlier is kept, one taken 5.0 s earlier is replaced.
        /// </summary>
        private const double TtlPortasSegundos = 5.0;

        /// <summary>
        /// Statuses from the sizing call to NtQueryInformationProcess that mean a buffer must be
        /// supplied; any other status means no command line is read.
        /// </summary>
        private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
        private const int StatusBufferOverflow = unchecked((int)0x80000005);
        private const int StatusBufferTooSmall = unchecked((int)0xC0000023);
        /// <summary>
        /// The first three are the codes VerificarArquivo treats as having no embedded signature,
        /// which sends it to the catalog lookup; CryptEFileError is kept out of the invalid
        /// verdict.
        /// </summary>
        private const int TrustENoSignature = unchecked((int)0x800B0100);
        private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
        private const int TrustEProviderUnknown = unchecked((int)0x800B0001);
        private const int CryptEFileError = unchecked((int)0x80092003);

        /// <summary>
        /// Table class for GetExtendedTcpTable; the TCP row sizes passed from TirarSnapshotPortas
        /// and the offsets in AdicionarLinhas are read with this class.
        /// </summary>
        private const int TabelaTcpDonoPidEscuta = 3;
        private const int ErroBufferInsuficiente = 122;

        /// <summary>
        /// Compared case-insensitively with the process name after any .exe suffix is removed, so
        /// "Chrome.exe" matches and "chrome_proxy" does not.
        /// </summary>
        private static readonly string[] Navegadores =
            { "msedge", "chrome", "firefox", "brave", "opera" };

        /// <summary>
        /// Segments that count only on an exact match, so "key" in "api-key" counts but "keyboard"
        /// or "monkey" do not.
        /// </summary>
        private static readonly string[] SegmentosSensiveisExatos = { "key", "pwd", "sig", "auth" };
        /// <summary>
        /// Segments that count when found anywhere inside a segment, e.g. "mysecretvalue" or
        /// "accesstoken".
        /// </summary>
        private static readonly string[] SegmentosSensiveisContidos =
            { "password", "passwd", "secret", "token", "apikey", "credential", "signature",
              "bearer", "passphrase", "authorization" };

        /// <summary>
        /// Masks the value after the word bearer when at least six token characters follow: "Bearer
        /// abc.def123" becomes "Bearer ***", and group 2 keeps the original whitespace.
        /// </summary>
        private static readonly Regex ReBearer = NovoRegex(
            @"\b(bearer)(\s+)[A-Za-z0-9._~+/=\-]{6,}",
            RegexOptions.IgnoreCase);

        private static readonly Regex ReUrlSenha = NovoRegex(
            @"(://[^/:@\s""']+:)[^@/\s""']+@",
            RegexOptions.None);

        /// <summary>
        /// Finds name=value pairs that follow ?, &amp; or ; inside a token, such as both pairs in
        /// "?user=a&amp;access_token=b"; AvaliarQuery decides for each pair.
        /// </summary>
        private static readonly Regex ReQuery = NovoRegex(
            @"(?<=[?&;])([A-Za-z][A-Za-z0-9_.\-]*)=([^&#;\s""']*)",
            RegexOptions.None);

        // Cabeça de token: aspas opcionais, prefixo "-"/"--"/"/", nome e valor opcional após "=" ou ":".
        private static readonly Regex ReCabeca = NovoRegex(
            @"^(?<q>""?)(?<pre>--?|/)?(?<nome>[A-Za-z][A-Za-z0-9_.\-]*)(?:(?<sep>[=:])(?<valor>.*?))?(?<fq>""?)$",
            RegexOptions.Singleline);

        /// <summary>
        /// Splits a name on runs of -, _ or . and at lower-to-upper case changes: "apiKey" gives
        /// "api" and "Key".
        /// </summary>
        private static readonly Regex ReSegmentos = NovoRegex(
            @"[-_.]+|(?<=[a-z0-9])(?=[A-Z])", RegexOptions.None);

        /// <summary>
        /// Matches -headless or --headless only as a whole option, so "--headless=new" matches and
        /// "--headlessly" does not.
        /// </summary>
        private static readonly Regex ReHeadless = NovoRegex(
            @"(?:^|[\s""])--?headless(?:=|\s|""|$)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Same boundaries as ReHeadless, for the remote debugging port and pipe flags.
        /// </summary>
        private static readonly Regex ReDepuracao = NovoRegex(
            @"(?:^|[\s""])--remote-debugging-(?:port|pipe)(?:=|\s|""|$)", RegexOptions.IgnoreCase);

        private static Regex NovoRegex(string padrao, RegexOptions opcoes)
        {
            // Every pattern gets CultureInvariant and the shared timeout, so matching does not
            // depend on the current culture and cannot run without bound.
            return new Regex(padrao, opcoes | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(TimeoutRegexMs));
        }

        /// <summary>
        /// Read once when the class is initialized; later changes to the environment are not seen
        /// by the one-argument CalcularSinais.
        /// </summary>
        private static readonly string[] pastasUsuario = CalcularPastasUsuario();
        /// <summary>
        /// Empty when the folder is unknown; DentroDe then returns false, so only PID 4 counts as a
        /// Windows service.
        /// </summary>
        private static readonly string pastaWindows =
            Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? "";

        // Cache de assinaturas por caminho, válido enquanto data de escrita e tamanho não mudam.
        private static readonly Dictionary<string, EntradaAssinatura> cacheAssinaturas =
            new Dictionary<string, EntradaAssinatura>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards every access to cacheAssinaturas; it is not held during verification, so two
        /// threads may verify the same path and the later store wins.
        /// </summary>
        private static readonly object travaAssinaturas = new object();

        /// <summary>
        /// The cached result together with the last-write UTC time and length it was computed for;
        /// a mismatch in either forces a new verification.
        /// </summary>
        private sealed class EntradaAssinatura
        {
            public DateTime Escrita;
            public long Tamanho;
            public AssinaturaArquivo Assinatura;
        }

        // Uma ficha isolada.
        public static IdentidadeProcesso Ler(int pid)
        {
            // Takes fresh process and port snapshots for this one call; LerLote shares them across
            // many PIDs.
            return Ler(pid, CriarLote(null));
        }

        // Fichas de vários processos compartilhando snapshots.
        public static IdentidadeProcesso[] LerLote(int[] pids)
        {
            // A null array yields an empty result; otherwise there is one record per input PID, in
            // input order, including failed reads.
            if (pids == null) return new IdentidadeProcesso[0];
            LoteLeitura lote = CriarLote(null);
            IdentidadeProcesso[] fichas = new IdentidadeProcesso[pids.Length];
            for (int i = 0; i < pids.Length; i++)
            {
                fichas[i] = Ler(pids[i], lote);
            }
            return fichas;
        }

        public static string MascararLinhaComando(string linha)
        {
            if (string.IsNullOrEmpty(linha)) return "";
            try
            {
                // Bearer values and URL passwords are masked on the whole line first, since a
                // bearer value is a separate whitespace token and a URL password is not an option
                // head, so the per-token pass below would miss both.
                string r = ReBearer.Replace(linha, "${1}${2}" + MascaraValor);
                r = ReUrlSenha.Replace(r, "${1}" + MascaraValor + "@");

                StringBuilder sb = new StringBuilder(r.Length);
                int i = 0;
                bool venceuSensivel = false; // viu o nome sensível e o valor ainda não veio

                while (i < r.Length)
                {
                    if (char.IsWhiteSpace(r[i])) { sb.Append(r[i]); i++; continue; }

                    int inicio = i;
                    bool dentroAspas = false;
                    // Scans one token with command-line quoting: whitespace ends it only outside
                    // double quotes, so a quoted path containing spaces stays one token.
                    while (i < r.Length)
                    {
                        char c = r[i];
                        // A run of backslashes before a quote toggles quoting only when the count
                        // is even: one backslash before a quote escapes it, two do not;
                        // backslashes with no quote after them are ordinary characters.
                        if (c == '\\')
                        {
                            int barras = 0;
                            while (i < r.Length && r[i] == '\\') { barras++; i++; }
                            if (i < r.Length && r[i] == '"')
                            {
                                if (barras % 2 == 0) dentroAspas = !dentroAspas;
                                i++;
                            }
                            continue;
                        }
                        if (c == '"') { dentroAspas = !dentroAspas; i++; continue; }
                        if (!dentroAspas && char.IsWhiteSpace(c)) break;
                        i++;
                    }
                    string token = r.Substring(inicio, i - inicio);

                    // The previous token was a sensitive option with no value, so this token is
                    // replaced whole: "--token abc123" becomes "--token ***". A token starting
                    // with - or / is taken as the next option and masked normally.
                    if (venceuSensivel)
                    {
                        venceuSensivel = false;
                        if (!ParecePrefixoOpcao(token))
                        {
                            sb.Append(MascaraValor);
                            continue;
                        }
                    }

                    bool pede;
                    // pede reports whether this token is a bare sensitive option whose value is
                    // the next token.
                    sb.Append(MascararToken(token, out pede));
                    venceuSensivel = pede;
                }
                return sb.ToString();
            }
            catch (RegexMatchTimeoutException)
            {
                return LinhaOmitida;
            }
        }

        public static SinalProcesso[] CalcularSinais(IdentidadeProcesso ficha)
        {
            return CalcularSinais(ficha, pastasUsuario);
        }

        public static SinalProcesso[] CalcularSinais(IdentidadeProcesso ficha, string[] pastas)
        {
            // The three groups are joined at the end, so the result lists insecurity signals
            // first, then risk, then informational, each group in check order.
            List<SinalProcesso> inseguranca = new List<SinalProcesso>();
            List<SinalProcesso> risco = new List<SinalProcesso>();
            List<SinalProcesso> informativo = new List<SinalProcesso>();
            if (ficha == null) return new SinalProcesso[0];

            string linha = ficha.LinhaComando ?? "";
            string caminho = ficha.Caminho ?? "";
            bool ehNavegador = EhNavegador(ficha.Nome);
            PortaEscuta[] escutas = ficha.Escutas ?? new PortaEscuta[0];
            AssinaturaArquivo assinatura = ficha.Assinatura ?? new AssinaturaArquivo();
            bool tcp = false;
            int i;

            if (ehNavegador && Casa(ReHeadless, linha))
            {
                risco.Add(NovoSinal("navegador-sem-janela", "media",
                    "Navegador rodando sem janela (--headless): ninguém o vê na tela."));
            }

            // The debugging flag is checked on any process, while the TCP fallback below applies
            // only to browsers.
            bool depuracao = Casa(ReDepuracao, linha);
            // For a browser any TCP listening entry counts, whatever its address or port.
            if (ehNavegador)
            {
                for (i = 0; i < escutas.Length; i++)
                {
                    if (escutas[i] != null && escutas[i].Protocolo == "TCP")
                    {
                        tcp = true;
                        break;
                    }
                }
            }

            // At most one porta-depuracao signal is added; the command-line flag takes precedence
            // over the TCP-listening message.
            if (depuracao)
            {
                inseguranca.Add(NovoSinal("porta-depuracao", "alta",
                    "Iniciado com depuração remota (--remote-debugging-port/pipe): outro programa pode controlá-lo."));
            }
            else if (tcp)
            {
                inseguranca.Add(NovoSinal("porta-depuracao", "alta",
                    "Navegador escutando em porta TCP: possível porta de depuração remota."));
            }

            // Requires ElevacaoConhecida, so a process whose token could not be queried is not
            // reported as elevated.
            if (ehNavegador && ficha.ElevacaoConhecida && ficha.Elevado)
            {
                risco.Add(NovoSinal("navegador-elevado", "media",
                    "Navegador rodando elevado (como administrador)."));
            }

            // Any state other than "valida" counts, including absent, invalid and unknown; the
            // path must lie strictly below one of the folders.
            if (caminho.Length > 0 && assinatura.Estado != "valida" && DentroDeAlguma(caminho, pastas))
            {
                inseguranca.Add(NovoSinal("sem-assinatura-pasta-usuario", "alta",
                    "Executável sem assinatura válida em pasta do usuário (assinatura: " + assinatura.Estado + ")."));
            }

            if (!ServicoWindowsMicrosoft(ficha))
            {
                for (i = 0; i < escutas.Length; i++)
                {
                    PortaEscuta e = escutas[i];
                    if (e != null && e.Protocolo == "TCP"
                        && (e.Endereco == "0.0.0.0" || e.Endereco == "::"))
                    {
                        risco.Add(NovoSinal("escuta-externa", "media",
                            "Aceita conexões de outros computadores (escuta em todas as interfaces) e não é serviço do Windows."));
                        break;
                    }
                }
            }

            // Cadeia[0] is the direct parent; MontarCadeia marks it Encerrado when it exited, is
            // missing from the snapshot, or its PID belongs to a newer process.
            if (ficha.Cadeia != null && ficha.Cadeia.Length > 0
                && ficha.Cadeia[0] != null && ficha.Cadeia[0].Encerrado)
            {
                informativo.Add(NovoSinal("pai-encerrado", "info",
                    "O processo que o iniciou já terminou."));
            }

            List<SinalProcesso> tudo = new List<SinalProcesso>(inseguranca);
            tudo.AddRange(risco);
            tudo.AddRange(informativo);
            return tudo.ToArray();
        }

        public static AssinaturaArquivo ObterAssinatura(string caminho)
        {
            // An empty path or a missing file returns a fresh default result and caches nothing.
            if (string.IsNullOrEmpty(caminho)) return new AssinaturaArquivo();
            try
            {
                FileInfo fi = new FileInfo(caminho);
                if (!fi.Exists) return new AssinaturaArquivo();

                // Time and size are read before verification and stored with the result, so a file
                // changed during verification is checked again on the next call.
                DateTime escrita = fi.LastWriteTimeUtc;
                long tamanho = fi.Length;
                lock (travaAssinaturas)
                {
                    EntradaAssinatura em;
                    // A hit, matched by path ignoring case, returns a copy so callers cannot alter
                    // the cached instance.
                    if (cacheAssinaturas.TryGetValue(caminho, out em)
                        && em.Escrita == escrita && em.Tamanho == tamanho)
                    {
                        return CopiarAssinatura(em.Assinatura);
                    }
                }

                AssinaturaArquivo r = VerificarArquivo(caminho);
                // Results in state "desconhecida" are not cached, so a passing failure is retried
                // on the next call.
                if (r.Estado != "desconhecida")
                {
                    lock (travaAssinaturas)
                    {
                        // Inserting while 2048 entries exist empties the whole cache, which then
                        // holds only the new entry.
                        if (cacheAssinaturas.Count >= MaxEntradasAssinatura)
                            cacheAssinaturas.Clear();
                        cacheAssinaturas[caminho] = new EntradaAssinatura
                        {
                            Escrita = escrita,
                            Tamanho = tamanho,
                            Assinatura = CopiarAssinatura(r)
                        };
                    }
                }
                return r;
            }
            catch (Exception)
            {
                return new AssinaturaArquivo();
            }
        }

        /// <summary>
        /// The process snapshot is always new; the port snapshot is taken again unless
        /// portasAnteriores is younger than TtlPortasSegundos.
        /// </summary>
        internal static LoteLeitura CriarLote(SnapshotPortas portasAnteriores)
        {
            LoteLeitura lote = new LoteLeitura();
            lote.Processos = TirarSnapshotProcessos();
            if (portasAnteriores != null
                && (DateTime.UtcNow - portasAnteriores.TomadoUtc).TotalSeconds < TtlPortasSegundos)
            {
                lote.Portas = portasAnteriores;
            }
            else
            {
                lote.Portas = TirarSnapshotPortas();
            }
            return lote;
        }

        /// <summary>
        /// Fills one record step by step; any exception after creation is caught into Erro, so a
        /// record is always returned and fields read before the failure keep their values.
        /// </summary>
        internal static IdentidadeProcesso Ler(int pid, LoteLeitura lote)
        {
            IdentidadeProcesso f = new IdentidadeProcesso();
            f.Pid = pid;
            f.LidoUtc = DateTime.UtcNow;
            try
            {
                if (pid < 0)
                {
                    f.Nome = "PID " + pid;
                    f.Erro = "processo nao encontrado ou ja encerrado";
                    return f;
                }

                EntradaProc self = null;
                if (pid > 0)
                    lote.Processos.TryGetValue(pid, out self);
                f.Nome = NomeProvisorio(pid, self);

                long inicioFilho = 0;
                // PID 0 and PID 4 are not opened, so they get no path, start time, elevation or
                // command line.
                if (pid != 0 && pid != 4)
                {
                    IntPtr h = ApiIdentidade.OpenProcess(
                        (uint)ApiIdentidade.PROCESS_QUERY_LIMITED_INFORMATION,
                        false, pid);
                    // Access denied is told apart from all other failures; the chain and ports
                    // below are still filled from the snapshots.
                    if (h == IntPtr.Zero)
                    {
                        int err = Marshal.GetLastWin32Error();
                        f.Erro = err == ApiIdentidade.ERROR_ACCESS_DENIED
                            ? "acesso negado ao processo"
                            : "processo nao encontrado ou ja encerrado";
                    }
                    else
                    {
                        try
                        {
                            // inicioFilho stays 0 when the start time is unknown, which turns off
                            // the start-time comparison for the first parent in MontarCadeia.
                            LerDoProcesso(h, f, out inicioFilho);
                        }
                        finally
                        {
                            ApiIdentidade.CloseHandle(h);
                        }
                    }
                }

                if (self != null)
                    f.Cadeia = MontarCadeia(self, inicioFilho, lote.Processos);

                List<PortaEscuta> escutas;
                if (lote.Portas.PorPid.TryGetValue(pid, out escutas))
                    f.Escutas = escutas.ToArray();

                if (f.Caminho.Length > 0) f.Assinatura = ObterAssinatura(f.Caminho);

                // Runs after path, signature, chain and ports are set, since every check reads
                // them from the record.
                f.Sinais = CalcularSinais(f);

                if (f.LinhaComando.Length > LimiteLinhaComando)
                    f.LinhaComando = f.LinhaComando.Substring(0, LimiteLinhaComando);
            }
            catch (Exception ex)
            {
                f.Erro = "falha ao ler o processo (" + ex.GetType().Name + ")";
            }
            return f;
        }

        /// <summary>
        /// Name used before the process is opened: fixed names for PID 0 and 4, then the snapshot's
        /// executable name without .exe, else "PID n"; LerDoProcesso replaces it when the full path
        /// is read.
        /// </summary>
        private static string NomeProvisorio(int pid, EntradaProc ent)
        {
            if (pid == PidOcioso) return "Ocioso";
            if (pid == PidSistema) return "System";
            if (ent != null && ent.Exe.Length > 0) return SemExtensaoExe(ent.Exe);
            return "PID " + pid;
        }

        /// <summary>
        /// Removes a trailing .exe in any letter case, e.g. "MsEdge.EXE" becomes "MsEdge".
        /// </summary>
        private static string SemExtensaoExe(string nomeArquivo)
        {
            if (nomeArquivo.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return nomeArquivo.Substring(0, nomeArquivo.Length - 4);
            return nomeArquivo;
        }

        /// <summary>
        /// Each item is read on its own: a failed path, time or token query leaves that field
        /// unchanged and the next is still tried.
        /// </summary>
        private static void LerDoProcesso(IntPtr h, IdentidadeProcesso f, out long inicioFiletime)
        {
            inicioFiletime = 0;

            string caminho = CaminhoDoProcesso(h);
            if (caminho.Length > 0)
            {
                f.Caminho = caminho;
                f.Nome = Path.GetFileNameWithoutExtension(caminho);
            }

            long criacao, saida, kmode, umode;
            // A zero creation time is ignored, leaving inicioFiletime at 0.
            if (ApiIdentidade.GetProcessTimes(h, out criacao, out saida, out kmode, out umode) && criacao > 0)
            {
                inicioFiletime = criacao;
                f.InicioUtc = DateTime.FromFileTimeUtc(criacao);
            }

            IntPtr token;
            if (ApiIdentidade.OpenProcessToken(h, ApiIdentidade.TOKEN_QUERY, out token))
            {
                try
                {
                    int elev;
                    int tam;
                    // Elevation is marked known only when the token query succeeds.
                    if (ApiIdentidade.GetTokenInformation(
                            token, ApiIdentidade.TokenElevation, out elev, sizeof(int), out tam))
                    {
                        f.ElevacaoConhecida = true;
                        f.Elevado = (elev != 0);
                    }
                }
                finally { ApiIdentidade.CloseHandle(token); }
            }

            // The raw command line is masked before it is assigned, so the record only ever holds
            // the masked text.
            f.LinhaComando = MascararLinhaComando(LerLinhaComandoBruta(h));
        }

        private static string CaminhoDoProcesso(IntPtr h)
        {
            StringBuilder sb = new StringBuilder(TamanhoMaximoCaminho);
            // tam passes the buffer capacity in; an empty string is returned when the query fails.
            uint tam = (uint)sb.Capacity;
            if (!ApiIdentidade.QueryFullProcessImageNameW(h, 0, sb, ref tam)) return "";
            return sb.ToString();
        }

        /// <summary>
        /// Two calls: the first, without a buffer, only learns the size; the second fills an
        /// unmanaged buffer of that size, freed in every case.
        /// </summary>
        private static string LerLinhaComandoBruta(IntPtr h)
        {
            int precisa;
            int st = ApiIdentidade.NtQueryInformationProcess(
                h, ApiIdentidade.ProcessCommandLineInformation, IntPtr.Zero, 0, out precisa);
            // Only a buffer-size status leads on; any other result, success included, gives no
            // command line.
            if (st != StatusInfoLengthMismatch
                && st != StatusBufferOverflow
                && st != StatusBufferTooSmall) return "";
            if (precisa <= 0 || precisa > BytesMaxLinhaComando) return "";

            IntPtr buf = Marshal.AllocHGlobal(precisa);
            try
            {
                int ret;
                st = ApiIdentidade.NtQueryInformationProcess(
                    h, ApiIdentidade.ProcessCommandLineInformation, buf, precisa, out ret);
                if (st < 0) return "";

                // The buffer starts with a counted-string header: a 16-bit length in bytes at
                // offset 0 and a pointer to the characters at offset 8 on 64-bit or 4 on 32-bit.
                int longo = Marshal.ReadInt16(buf, 0) & 0xFFFF;
                IntPtr ptrBuf = Marshal.ReadIntPtr(buf, IntPtr.Size == 8 ? 8 : 4);
                long inicio = buf.ToInt64();
                long fim = inicio + precisa;
                long ini = ptrBuf.ToInt64();
                // The length must be nonzero and even, and the characters must lie wholly inside
                // the buffer; e.g. 40 bytes at buf+16 need precisa of at least 56.
                if (longo == 0 || (longo & 1) != 0 || ini < inicio || ini + longo > fim) return "";
                // The length is in bytes of UTF-16 text, so 40 bytes give 20 characters.
                return Marshal.PtrToStringUni(ptrBuf, longo / 2);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Follows parent PIDs through the snapshot, one link per parent, stopping at MaxElosCadeia
        /// links, at a PID of 0 or less, at a PID already visited (the start process included), or
        /// after an ended parent.
        /// </summary>
        private static EloProcesso[] MontarCadeia(
            EntradaProc inicio, long inicioFiletimeFilho, Dictionary<int, EntradaProc> procs)
        {
            List<EloProcesso> cadeia = new List<EloProcesso>();
            HashSet<int> vistos = new HashSet<int>();
            vistos.Add(inicio.Pid);

            EntradaProc atual = inicio;
            // Start time of the process whose parent is being checked; a parent that started later
            // cannot be the real one.
            long cotaAtual = inicioFiletimeFilho;
            while (cadeia.Count < MaxElosCadeia)
            {
                int pai = atual.Ppid;
                if (pai <= 0 || vistos.Contains(pai)) break;
                vistos.Add(pai);

                EloProcesso elo = new EloProcesso();
                elo.Pid = pai;

                EntradaProc entPai;
                bool noSnapshot = procs.TryGetValue(pai, out entPai);
                long inicioPai = 0;
                bool terminou = false;
                string caminho = "";
                // Only parents in the snapshot are opened; one that cannot be opened keeps start
                // time 0 and an empty path but still counts as running.
                if (noSnapshot)
                {
                    IntPtr h = ApiIdentidade.OpenProcess(
                        (uint)ApiIdentidade.PROCESS_QUERY_LIMITED_INFORMATION,
                        false, pai);
                    if (h != IntPtr.Zero)
                    {
                        try
                        {
                            long criacao, saida, kmode, umode;
                            if (ApiIdentidade.GetProcessTimes(h, out criacao, out saida, out kmode, out umode))
                            {
                                inicioPai = criacao;
                                terminou = (saida != 0);
                            }
                            caminho = CaminhoDoProcesso(h);
                        }
                        finally { ApiIdentidade.CloseHandle(h); }
                    }
                }

                // An ended parent is added without name or path and the walk stops; entPai is not
                // touched on this path, which matters when the PID is missing from the snapshot.
                if (PaiEncerrado(noSnapshot, terminou, cotaAtual, inicioPai))
                {
                    elo.Encerrado = true;
                    cadeia.Add(elo);
                    break;
                }

                elo.Nome = SemExtensaoExe(entPai.Exe);
                elo.Caminho = caminho;
                cadeia.Add(elo);
                atual = entPai;
                // The parent's start time becomes the reference one level up; 0 when unknown,
                // which turns the comparison off there.
                cotaAtual = inicioPai;
            }
            return cadeia.ToArray();
        }

        /// <summary>
        /// Ended when missing or exited, or when both times are known and the parent started after
        /// the child, meaning its PID was reused: child 1000 and parent 1500 give true, child 1000
        /// and parent 0 give false.
        /// </summary>
        internal static bool PaiEncerrado(
            bool noSnapshot, bool terminou, long inicioFilho, long inicioPai)
        {
            if (!noSnapshot || terminou) return true;
            return inicioFilho > 0 && inicioPai > 0 && inicioPai > inicioFilho;
        }

        /// <summary>
        /// Builds a PID-to-entry map from a Toolhelp snapshot; any failure returns whatever was
        /// collected, possibly an empty map, and a repeated PID overwrites the earlier entry.
        /// </summary>
        private static Dictionary<int, EntradaProc> TirarSnapshotProcessos()
        {
            Dictionary<int, EntradaProc> procs = new Dictionary<int, EntradaProc>();
            try
            {
                IntPtr snap = ApiIdentidade.CreateToolhelp32Snapshot(ApiIdentidade.TH32CS_SNAPPROCESS, 0);
                if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return procs;
                try
                {
                    ApiIdentidade.EntradaProcesso ent = new ApiIdentidade.EntradaProcesso();
                    ent.dwSize = (uint)Marshal.SizeOf(typeof(ApiIdentidade.EntradaProcesso));
                    bool ok = ApiIdentidade.Process32FirstW(snap, ref ent);
                    while (ok)
                    {
                        EntradaProc e = new EntradaProc();
                        e.Pid = (int)ent.th32ProcessID;
                        e.Ppid = (int)ent.th32ParentProcessID;
                        e.Exe = ent.szExeFile ?? "";
                        procs[e.Pid] = e;
                        ok = ApiIdentidade.Process32NextW(snap, ref ent);
                    }
                }
                finally { ApiIdentidade.CloseHandle(snap); }
            }
            catch (Exception) { }
            return procs;
        }

        /// <summary>
        /// Reads TCP listening tables and UDP tables for IPv4 and IPv6 into one snapshot, dropping
        /// repeats through a shared key set. Errors keep what was read, and TomadoUtc is set in
        /// every case so CriarLote can judge the snapshot's age.
        /// </summary>
        internal static SnapshotPortas TirarSnapshotPortas()
        {
            SnapshotPortas s = new SnapshotPortas();
            try
            {
                HashSet<string> vistos = new HashSet<string>();
                // Row sizes in bytes: 24 for TCP IPv4, 56 for TCP IPv6, 12 for UDP IPv4 and 28 for
                // UDP IPv6.
                LerTabelaPortas(s, vistos, false, ApiIdentidade.AF_INET, 6 * 4);
                LerTabelaPortas(s, vistos, false, ApiIdentidade.AF_INET6, 16 + 4 + 4 + 16 + 4 + 4 + 4 + 4);
                LerTabelaPortas(s, vistos, true, ApiIdentidade.AF_INET, 3 * 4);
                LerTabelaPortas(s, vistos, true, ApiIdentidade.AF_INET6, 16 + 4 + 4 + 4);
            }
            catch (Exception) { }
            s.TomadoUtc = DateTime.UtcNow;
            return s;
        }

        private static int ChamarTabelaIp(bool udp, IntPtr buf, ref int tam, int af)
        {
            if (!udp)
                return ApiIdentidade.GetExtendedTcpTable(
                    buf, ref tam, false, af, TabelaTcpDonoPidEscuta, 0);
            return ApiIdentidade.GetExtendedUdpTable(
                buf, ref tam, false, af, ApiIdentidade.UDP_TABLE_OWNER_PID, 0);
        }

        private static void LerTabelaPortas(
            SnapshotPortas s, HashSet<string> vistos, bool udp, int af, int tamLinha)
        {
            bool v6 = (af == ApiIdentidade.AF_INET6);
            int tam = 0;
            // The bufferless call only sets tam to the size needed; a size of 0 skips the loop and
            // adds nothing.
            ChamarTabelaIp(udp, IntPtr.Zero, ref tam, af);
            for (int tent = 0; tent < MaxTentativasTabelaIp && tam > 0; tent++)
            {
                IntPtr buf = Marshal.AllocHGlobal(tam);
                try
                {
                    int t2 = tam;
                    int ret = ChamarTabelaIp(udp, buf, ref t2, af);
                    if (ret == ApiIdentidade.NO_ERROR)
                    {
                        AdicionarLinhas(s, vistos, buf, t2, udp, v6, tamLinha);
                        break;
                    }
                    if (ret != ErroBufferInsuficiente)
                        break;
                    // The table grew between calls, so the next buffer is the new reported size
                    // plus 4096, e.g. 12000 then 16096; after five attempts the table is left
                    // unread.
                    tam = t2 + 4096;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
        }

        private static void AdicionarLinhas(
            SnapshotPortas s, HashSet<string> vistos, IntPtr buf, int tamBuf,
            bool udp, bool v6, int tamLinha)
        {
            // A 32-bit row count comes first and rows follow at offset 4.
            int n = Marshal.ReadInt32(buf, 0);
            // The check uses 64-bit arithmetic so a large count cannot overflow or read past the
            // buffer; 10 TCP IPv4 rows need 4 + 240 = 244 bytes.
            if (n <= 0 || 4L + (long)n * tamLinha > tamBuf) return;

            // Offsets in a row: TCP IPv4 address 4, port 8, PID 20; UDP IPv4 address 0, port 4,
            // PID 8; TCP IPv6 address 0, port 20, PID 52; UDP IPv6 address 0, port 20, PID 24.
            int offEndereco = (!udp && !v6) ? 4 : 0;
            int offPid = udp ? (v6 ? 24 : 8) : (v6 ? 52 : 20);
            int offPort = v6 ? 20 : (udp ? 4 : 8);
            int tamEnd = v6 ? 16 : 4;
            string proto = udp ? "UDP" : "TCP";

            for (int i = 0; i < n; i++)
            {
                int b = 4 + i * tamLinha;
                int pid = Marshal.ReadInt32(buf, b + offPid);
                int portaRede = Marshal.ReadInt32(buf, b + offPort);
                // The port sits in network byte order in the low 16 bits: stored bytes 0x1F, 0x90
                // read as 0x901F on a little-endian machine and swap to 0x1F90, which is 8080.
                int porta = ((portaRede & 0xFF) << 8) | ((portaRede >> 8) & 0xFF);

                PortaEscuta e = new PortaEscuta();
                e.Protocolo = proto;
                e.Porta = porta;
                byte[] enderecoBruto = new byte[tamEnd];
                Marshal.Copy(new IntPtr(buf.ToInt64() + b + offEndereco), enderecoBruto, 0, tamEnd);
                e.Endereco = new IPAddress(enderecoBruto).ToString();

                string chave = pid + "|" + proto + "|" + e.Endereco + "|" + porta;
                if (!vistos.Add(chave)) continue;

                List<PortaEscuta> lista;
                if (!s.PorPid.TryGetValue(pid, out lista))
                {
                    lista = new List<PortaEscuta>();
                    s.PorPid[pid] = lista;
                }
                // Entries past the cap are dropped, though their keys were already recorded in
                // vistos.
                if (lista.Count >= MaxEscutasPorProcesso) continue;
                lista.Add(e);
            }
        }

        private static AssinaturaArquivo CopiarAssinatura(AssinaturaArquivo a)
        {
            return new AssinaturaArquivo
            {
                Estado = a.Estado,
                Assinante = a.Assinante,
                Emissor = a.Emissor
            };
        }

        // Primeira etapa: assinatura embutida (WinVerifyTrust por arquivo); sem ela, catálogos do sistema.
        private static AssinaturaArquivo VerificarArquivo(string caminho)
        {
            AssinaturaArquivo a = new AssinaturaArquivo();
            int ret = VerificarConfiancaArquivo(caminho);

            // Zero means the embedded signature verified; signer details come from the file
            // itself.
            if (ret == 0)
            {
                a.Estado = "valida";
                PreencherSignatario(caminho, a);
                return a;
            }

            string catalogo;
            // No embedded signature was found, so catalogs are searched: no catalog gives
            // "ausente", and a match takes signer details from the catalog file.
            if (ret == TrustENoSignature || ret == TrustESubjectFormUnknown
                || ret == TrustEProviderUnknown)
            {
                if (VerificarPorCatalogo(caminho, out catalogo))
                {
                    a.Estado = "valida";
                    PreencherSignatario(catalogo, a);
                }
                else
                {
                    a.Estado = "ausente";
                }
                return a;
            }

            // Other results are grouped by their upper 16 bits; the two listed values give
            // "invalida" with signer details still read, except CryptEFileError.
            uint facility = (uint)((ret >> 16) & 0xFFFF);
            if (facility == 0x800Bu || facility == 0x8009u)
            {
                if (ret != CryptEFileError)
                {
                    a.Estado = "invalida";
                    PreencherSignatario(caminho, a);
                    return a;
                }
            }

            // Any other result returns the default record unchanged.
            return a;
        }

        /// <summary>
        /// Reads the signing certificate of the given file, executable or catalog, storing subject
        /// and issuer simple names; a failure leaves the fields as they were.
        /// </summary>
        private static void PreencherSignatario(string arquivoAssinado, AssinaturaArquivo r)
        {
            try
            {
                X509Certificate cert = X509Certificate.CreateFromSignedFile(arquivoAssinado);
                X509Certificate2 cert2 = new X509Certificate2(cert);
                r.Assinante = cert2.GetNameInfo(X509NameType.SimpleName, false) ?? "";
                r.Emissor = cert2.GetNameInfo(X509NameType.SimpleName, true) ?? "";
                cert2.Reset();
                cert.Reset();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// escolha selects the union member, 1 for file info and 2 for catalog info as the callers
        /// pass it, and uniao points to that unmanaged structure.
        /// </summary>
        private static int ExecutarWinVerifyTrust(uint escolha, IntPtr uniao)
        {
            ApiIdentidade.WintrustData td = new ApiIdentidade.WintrustData();
            td.cbStruct = (uint)Marshal.SizeOf(typeof(ApiIdentidade.WintrustData));
            td.dwUIChoice = 2;
            td.fdwRevocationChecks = 0;
            td.dwUnionChoice = escolha;
            td.pUniao = uniao;
            td.dwStateAction = 0;
            // Revocation checking is off and URL retrieval is limited to the cache, so
            // verification does not wait on the network.
            td.dwProvFlags = ApiIdentidade.WTD_CACHE_ONLY_URL_RETRIEVAL | ApiIdentidade.WTD_REVOCATION_CHECK_NONE;

            Guid acao = ApiIdentidade.AcaoGenericVerifyV2;
            return ApiIdentidade.WinVerifyTrust(new IntPtr(-1), ref acao, ref td);
        }

        private static int VerificarConfiancaArquivo(string caminho)
        {
            IntPtr pCaminho = IntPtr.Zero;
            IntPtr pEstrutura = IntPtr.Zero;
            try
            {
                pCaminho = Marshal.StringToHGlobalUni(caminho);
                ApiIdentidade.WintrustFileInfo fi = new ApiIdentidade.WintrustFileInfo();
                fi.cbStruct = (uint)Marshal.SizeOf(typeof(ApiIdentidade.WintrustFileInfo));
                fi.pcwszFilePath = pCaminho;
                pEstrutura = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ApiIdentidade.WintrustFileInfo)));
                Marshal.StructureToPtr(fi, pEstrutura, false);

                return ExecutarWinVerifyTrust(1, pEstrutura);
            }
            finally
            {
                if (pEstrutura != IntPtr.Zero) Marshal.FreeHGlobal(pEstrutura);
                if (pCaminho != IntPtr.Zero) Marshal.FreeHGlobal(pCaminho);
            }
        }

        /// <summary>
        /// Hashes the open file in a catalog admin context for SHA-256 and then SHA-1, returning
        /// true with the catalog path as soon as one verifies the file.
        /// </summary>
        private static bool VerificarPorCatalogo(string caminho, out string catalogo)
        {
            catalogo = "";
            FileStream entrada = null;
            try
            {
                entrada = new FileStream(caminho, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                IntPtr h = entrada.SafeFileHandle.DangerousGetHandle();

                string[] algoritmos = { ApiIdentidade.BCRYPT_SHA256_ALGORITHM, ApiIdentidade.BCRYPT_SHA1_ALGORITHM };
                for (int a = 0; a < algoritmos.Length; a++)
                {
                    IntPtr hAdmin;
                    if (!ApiIdentidade.CryptCATAdminAcquireContext2(
                            out hAdmin, IntPtr.Zero, algoritmos[a], IntPtr.Zero, 0))
                        continue;
                    try
                    {
                        // 64 bytes hold either digest; tamHash returns the real length and only
                        // that many bytes are used.
                        byte[] hash = new byte[64];
                        uint tamHash = (uint)hash.Length;
                        if (!ApiIdentidade.CryptCATAdminCalcHashFromFileHandle2(
                                hAdmin, h, ref tamHash, hash, 0))
                            continue;
                        if (tamHash == 0) continue;
                        byte[] hashUtil = new byte[tamHash];
                        Array.Copy(hash, hashUtil, (int)tamHash);

                        if (BuscarMembroNosCatalogos(hAdmin, hashUtil, caminho, out catalogo))
                            return true;
                    }
                    finally
                    {
                        ApiIdentidade.CryptCATAdminReleaseContext(hAdmin, 0);
                    }
                }
                return false;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally { if (entrada != null) entrada.Dispose(); }
        }

        /// <summary>
        /// Each enumeration call gets the previous context so it continues from there; each catalog
        /// is checked until one verifies or MaxCatalogosPorArquivo have been tried.
        /// </summary>
        private static bool BuscarMembroNosCatalogos(
            IntPtr hAdmin, byte[] hash, string caminho, out string catalogo)
        {
            catalogo = "";
            IntPtr anterior = IntPtr.Zero;
            for (int k = 0; k < MaxCatalogosPorArquivo; k++)
            {
                IntPtr ctx = ApiIdentidade.CryptCATAdminEnumCatalogFromHash(
                    hAdmin, hash, (uint)hash.Length, 0, ref anterior);
                if (ctx == IntPtr.Zero) return false;
                anterior = ctx;

                ApiIdentidade.InfoCatalogo infoCatalogo = new ApiIdentidade.InfoCatalogo();
                infoCatalogo.cbStruct = (uint)Marshal.SizeOf(typeof(ApiIdentidade.InfoCatalogo));
                if (ApiIdentidade.CryptCATCatalogInfoFromContext(ctx, ref infoCatalogo, 0) &&
                    VerificarMembroDeCatalogo(hAdmin, hash, caminho, infoCatalogo.wszCatalogFile) == 0)
                {
                    catalogo = infoCatalogo.wszCatalogFile;
                    // The matching catalog's context is released before its path is returned for
                    // PreencherSignatario.
                    ApiIdentidade.CryptCATAdminReleaseCatalogContext(hAdmin, anterior, 0);
                    return true;
                }
            }
            if (anterior != IntPtr.Zero)
                ApiIdentidade.CryptCATAdminReleaseCatalogContext(hAdmin, anterior, 0);
            return false;
        }

        /// <summary>
        /// Puts catalog path, member tag, file path and computed hash into unmanaged memory for
        /// WinVerifyTrust, freed in finally in reverse order.
        /// </summary>
        private static int VerificarMembroDeCatalogo(
            IntPtr hAdmin, byte[] hash, string caminho, string arquivoCatalogo)
        {
            IntPtr pCat = IntPtr.Zero;
            IntPtr pTag = IntPtr.Zero;
            IntPtr pArq = IntPtr.Zero;
            IntPtr pHash = IntPtr.Zero;
            IntPtr pEstrutura = IntPtr.Zero;
            try
            {
                // The member tag is the hash in uppercase hex: bytes 0x0A and 0xFF give "0AFF".
                StringBuilder tag = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) tag.Append(hash[i].ToString("X2"));

                pCat = Marshal.StringToHGlobalUni(arquivoCatalogo);
                pTag = Marshal.StringToHGlobalUni(tag.ToString());
                pArq = Marshal.StringToHGlobalUni(caminho);
                pHash = Marshal.AllocHGlobal(hash.Length);
                Marshal.Copy(hash, 0, pHash, hash.Length);

                ApiIdentidade.WintrustCatalogInfo ci = new ApiIdentidade.WintrustCatalogInfo();
                ci.cbStruct = (uint)Marshal.SizeOf(typeof(ApiIdentidade.WintrustCatalogInfo));
                ci.pcwszCatalogFilePath = pCat;
                ci.pcwszMemberTag = pTag;
                ci.pcwszMemberFilePath = pArq;
                ci.pbCalculatedFileHash = pHash;
                ci.cbCalculatedFileHash = (uint)hash.Length;
                ci.hCatAdmin = hAdmin;

                pEstrutura = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ApiIdentidade.WintrustCatalogInfo)));
                Marshal.StructureToPtr(ci, pEstrutura, false);

                return ExecutarWinVerifyTrust(2, pEstrutura);
            }
            finally
            {
                if (pEstrutura != IntPtr.Zero) Marshal.FreeHGlobal(pEstrutura);
                if (pHash != IntPtr.Zero) Marshal.FreeHGlobal(pHash);
                if (pArq != IntPtr.Zero) Marshal.FreeHGlobal(pArq);
                if (pTag != IntPtr.Zero) Marshal.FreeHGlobal(pTag);
                if (pCat != IntPtr.Zero) Marshal.FreeHGlobal(pCat);
            }
        }

        /// <summary>
        /// Leading quotes are skipped, so a quoted "--next" still counts as an option.
        /// </summary>
        private static bool ParecePrefixoOpcao(string token)
        {
            string t = token.TrimStart('"');
            return t.StartsWith("-", StringComparison.Ordinal)
                || t.StartsWith("/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Masks sensitive query pairs anywhere in the token, then a sensitive option head such as
        /// --name=value.
        /// </summary>
        private static string MascararToken(string token, out bool pedeProximo)
        {
            pedeProximo = false;

            string r = ReQuery.Replace(token, AvaliarQuery);

            Match m = ReCabeca.Match(r);
            if (!m.Success) return r;

            if (!NomeSensivel(m.Groups["nome"].Value)) return r;

            string pre = m.Groups["pre"].Value;
            if (!m.Groups["sep"].Success)
            {
                // Only prefixed names ask for the next token: "--password" does, a bare "password"
                // does not.
                if (pre.Length > 0) pedeProximo = true;
                return r;
            }

            string sep = m.Groups["sep"].Value;
            string valor = m.Groups["valor"].Value;

            if (valor.Length == 0) return r;

            // A colon without a - or / prefix is left alone, so "key:value" stays while
            // "/key:value" becomes "/key:***".
            if (sep == ":" && pre.Length == 0) return r;

            string fq = m.Groups["fq"].Value;
            // A quoted value is replaced with its closing quote, so --token="a b" becomes
            // --token=*** with no stray quote.
            if (valor[0] == '"') fq = "";

            return m.Groups["q"].Value + pre + m.Groups["nome"].Value + sep + MascaraValor + fq;
        }

        /// <summary>
        /// Group 1 is the name and group 2 the value: "access_token=b" becomes "access_token=***",
        /// while "user=a" and "token=" stay.
        /// </summary>
        private static string AvaliarQuery(Match m)
        {
            // Só mascara quando há valor e o nome é sensível.
            if (m.Groups[2].Length > 0 && NomeSensivel(m.Groups[1].Value))
                return m.Groups[1].Value + "=" + MascaraValor;
            return m.Value;
        }

        /// <summary>
        /// Sensitive when any segment, lowercased invariantly, equals an exact entry or contains a
        /// contained entry; "clientSecret" matches through "secret".
        /// </summary>
        private static bool NomeSensivel(string nome)
        {
            string[] segmentos = ReSegmentos.Split(nome);
            for (int j = 0; j < segmentos.Length; j++)
            {
                if (segmentos[j].Length == 0) continue;
                string s = segmentos[j].ToLowerInvariant();
                if (Array.IndexOf(SegmentosSensiveisExatos, s) >= 0) return true;
                for (int k = 0; k < SegmentosSensiveisContidos.Length; k++)
                {
                    if (s.IndexOf(SegmentosSensiveisContidos[k], StringComparison.Ordinal) >= 0)
                        return true;
                }
            }
            return false;
        }

        private static SinalProcesso NovoSinal(string codigo, string severidade, string texto)
        {
            return new SinalProcesso { Codigo = codigo, Severidade = severidade, Texto = texto };
        }

        /// <summary>
        /// A timeout counts as no match, so that signal is not raised.
        /// </summary>
        private static bool Casa(Regex re, string texto)
        {
            try { return re.IsMatch(texto); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        private static bool EhNavegador(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return false;
            string semExt = SemExtensaoExe(nome);
            for (int i = 0; i < Navegadores.Length; i++)
            {
                if (string.Equals(semExt, Navegadores[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Trailing backslashes are removed so DentroDe can test for the separator right after the
        /// folder.
        /// </summary>
        private static string[] CalcularPastasUsuario()
        {
            List<string> pastas = new List<string>();
            string[] nomes = { "USERPROFILE", "TEMP", "APPDATA" };
            for (int i = 0; i < nomes.Length; i++)
            {
                string v = Environment.GetEnvironmentVariable(nomes[i]);
                if (!string.IsNullOrEmpty(v)) pastas.Add(v.TrimEnd('\\'));
            }
            return pastas.ToArray();
        }

        /// <summary>
        /// True only when caminho lies strictly below pasta: C:\Windows contains C:\Windows\x.exe
        /// but not C:\Windows2\x.exe or C:\Windows itself.
        /// </summary>
        private static bool DentroDe(string caminho, string pasta)
        {
            if (string.IsNullOrEmpty(caminho) || string.IsNullOrEmpty(pasta)) return false;
            string lim = pasta.TrimEnd('\\');
            if (lim.Length == 0) return false;
            return caminho.Length > lim.Length
                && caminho[lim.Length] == '\\'
                && caminho.StartsWith(lim, StringComparison.OrdinalIgnoreCase);
        }

        private static bool DentroDeAlguma(string caminho, string[] pastas)
        {
            if (pastas == null) return false;
            for (int i = 0; i < pastas.Length; i++)
            {
                if (DentroDe(caminho, pastas[i])) return true;
            }
            return false;
        }

        // Processo System ou executável assinado pela Microsoft dentro da pasta do Windows.
        private static bool ServicoWindowsMicrosoft(IdentidadeProcesso f)
        {
            if (f.Pid == 4) return true;
            AssinaturaArquivo a = f.Assinatura;
            if (a == null || a.Estado != "valida") return false;
            // An unsigned or non-Microsoft file under the Windows folder does not count.
            if (!(a.Assinante ?? "").StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
                return false;
            return DentroDe(f.Caminho, pastaWindows);
        }
    }
}
