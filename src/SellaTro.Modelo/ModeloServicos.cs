/*
 * Turns a network-monitor snapshot (Captura) for one network adapter into display models. It
 * builds a service table with category, route and protocol shares, a globe of geolocated
 * destinations, and a detail sheet per process. Each view first picks the adapter's process list
 * through UsosDaPlaca. A sessao flag then selects either the 60-second counters or the session
 * counters. ClasseDe supplies the category and display name that all views share. Port labels and
 * masked-address data are memoised in two instance caches behind one lock, and helpers format
 * bytes, durations and percentages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SellaTro.Geo;
using SellaTro.Monitor;

namespace SellaTro.Modelo {
    /// <summary>
    /// Converte a foto do monitor em texto pronto para tela. O detalhe
    /// mostra o que há, sem inventar: se a informação não veio, não aparece.
    /// </summary>
    public sealed class ModeloServicos {
        /// <summary>
        /// Adapter keys. UsosDaPlaca trims and lowercases the incoming value before comparing it
        /// with these, and any other value produces no process list.
        /// </summary>
        public const string PlacaWifi = "wifi";
        public const string PlacaEthernet = "ethernet";
        /// <summary>
        /// Period keys. CalcularServicos treats any value other than "historico" or "sessao" as
        /// "60s". Every period except "60s" reads the session counters, so history and session show
        /// the same byte figures under different labels.
        /// </summary>
        public const string Periodo60s = "60s";
        public const string PeriodoSessao = "sessao";
        public const string PeriodoHistorico = "historico";

        /// <summary>
        /// Day/month plus hour pattern used for the history range in the state text and for
        /// first/last-seen rows; rendered with the pt-BR culture.
        /// </summary>
        private const string FormatoDataHistorico = "dd/MM HH:mm";
        private const string RotuloTrafego60s = "Recebido / enviado (60 s)";
        private const string RotuloTrafegoSessao = "Recebido / enviado (sessão)";
        private const string RotuloTrafegoHistorico = "Recebido / enviado (período)";
        /// <summary>
        /// Units that FormatarBytes steps through, dividing by 1024 each step. TB is the last
        /// entry, so anything larger stays expressed in TB with a bigger number.
        /// </summary>
        private static readonly string[] UnidadesBytes = { "B", "KB", "MB", "GB", "TB" };
        /// <summary>
        /// pt-BR drives dates and byte figures (comma as decimal mark); Invariante is used for
        /// PIDs, counts and cache keys so they do not change with the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo CulturaPtBr = CultureInfo.GetCultureInfo("pt-BR");
        private static readonly CultureInfo Invariante = CultureInfo.InvariantCulture;

        /// <summary>
        /// A key, a display name and a slot number. The slot is handed on unchanged with every
        /// slice, row and globe part built from this category.
        /// </summary>
        private sealed class Categoria {
            public readonly string Chave;
            public readonly string Nome;
            public readonly int Slot;
            public Categoria(string chave, string nome, int slot) {
                Chave = chave;
                Nome = nome;
                Slot = slot;
            }
        }

        /// <summary>
        /// The order here is the order of the category slices in CalcularServicos. ClasseDe reads
        /// CategoriaPorChave with whatever key it picks, so every key it can produce must appear
        /// here. That includes the keys in CategoriaDoExe, PrefixosExe and ServicosWindows;
        /// otherwise the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        private static readonly Categoria[] Categorias = {
            new Categoria("navegador", "Navegadores", 0),
            new Categoria("proxy", "Proxy da Sellatro", 1),
            new Categoria("sistema", "Sistema Windows", 2),
            new Categoria("seguranca", "Segurança e VPN", 3),
            new Categoria("comunicacao", "Comunicação", 4),
            new Categoria("nuvem", "Nuvem e atualizações", 5),
            new Categoria("dev", "Desenvolvimento", 6),
            new Categoria("outros", "Outros", SlotOutros)
        };
        /// <summary>
        /// Protocol buckets for the summary. The keys must be exactly the chave values
        /// PortasDoPeriodo assigns ("https", "quic", "dns", "http", "outro"), because
        /// CalcularServicos indexes porProtocolo without checking.
        /// </summary>
        private static readonly Categoria[] ProtocolosResumo = {
            new Categoria("https", "HTTPS", 0),
            new Categoria("quic", "QUIC (HTTP/3)", 1),
            new Categoria("dns", "DNS", 2),
            new Categoria("http", "HTTP sem criptografia", 3),
            new Categoria("outro", "Outros", SlotOutros)
        };
        /// <summary>
        /// Static initialisers run in declaration order, and Categorias is declared above this
        /// field. If this field moved above it, the foreach would run over a null array and the
        /// type initialiser would throw.
        /// </summary>
        private static readonly Dictionary<string, Categoria> CategoriaPorChave = CriarCategoriaPorChave();
        private static Dictionary<string, Categoria> CriarCategoriaPorChave() {
            var d = NovoDicionario<Categoria>();
            foreach (var c in Categorias) d[c.Chave] = c;
            return d;
        }

        // Categoria fixa na origem quando o executável diz o que é.
        // As demais passam pela regra de segurança por pista.
        private static readonly Dictionary<string, string> CategoriaDoExe = CriarCategoriaDoExe();
        /// <summary>
        /// Maps a lowercased executable name without ".exe" to a category key. A name given twice
        /// keeps the category from the later Acrescentar call, because the indexer overwrites.
        /// </summary>
        private static Dictionary<string, string> CriarCategoriaDoExe() {
            var d = NovoDicionario<string>();
            Acrescentar(d, "navegador", "firefox", "chrome", "msedge", "msedgewebview2", "brave", "opera", "vivaldi", "iexplore");
            Acrescentar(d, "proxy", "sellatro.proxy");
            Acrescentar(d, "sistema", "system", "svchost", "lsass", "services", "wininit", "dwm", "explorer", "searchhost", "runtimebroker", "spoolsv", "dashost");
            Acrescentar(d, "seguranca", "msmpeng", "nissrv", "mpdefendercoreservice", "securityhealthservice");
            Acrescentar(d, "comunicacao", "teams", "ms-teams", "whatsapp", "slack", "discord", "zoom", "telegram", "skype", "outlook", "olk", "thunderbird", "signal");
            Acrescentar(d, "nuvem", "onedrive", "dropbox", "googledrivefs", "steam", "epicgameslauncher", "msedgeupdate", "googleupdate", "updater");
            Acrescentar(d, "dev", "code", "devenv", "node", "python", "pythonw", "git", "git-remote-https", "ssh", "powershell", "pwsh", "curl", "claude", "java", "dotnet", "rider64", "idea64");
            return d;
        }
        /// <summary>
        /// Assigns the same category to every listed name; params lets each category be written as
        /// one call.
        /// </summary>
        private static void Acrescentar(Dictionary<string, string> d, string categoria, params string[] exes) {
            foreach (var exe in exes) d[exe] = categoria;
        }
        /// <summary>
        /// Pairs of [prefix, category key], tried only when the exact name is not in
        /// CategoriaDoExe. The first matching pair wins. The comparison is ordinal against the
        /// already-lowercased name, so prefixes must be written in lowercase to match.
        /// </summary>
        private static readonly string[][] PrefixosExe = {
            new[] { "icloud", "nuvem" },
            new[] { "docker", "dev" },
            new[] { "wsl", "dev" }
        };

        /// <summary>
        /// Display names used only in the general branch of ClasseDe. They never apply to the proxy
        /// or to svchost, which get their names elsewhere.
        /// </summary>
        private static readonly Dictionary<string, string> NomeAmigavelExe = CriarNomeAmigavelExe();
        private static Dictionary<string, string> CriarNomeAmigavelExe() {
            // Nomes grandes ficam por conta do arquivo. estes são os que
            // o arquivo não dá, ou os que o executável sozinho diz melhor.
            var d = NovoDicionario<string>();
            d["firefox"] = "Mozilla Firefox";
            d["chrome"] = "Google Chrome";
            d["msedge"] = "Microsoft Edge";
            d["msedgewebview2"] = "Microsoft Edge WebView2";
            d["system"] = "Sistema (kernel do Windows)";
            d["explorer"] = "Explorador de Arquivos";
            d["lsass"] = "Autoridade de segurança local";
            d["msmpeng"] = "Antivírus Microsoft Defender";
            d["teams"] = "Microsoft Teams";
            d["ms-teams"] = "Microsoft Teams";
            d["onedrive"] = "Microsoft OneDrive";
            d["code"] = "Visual Studio Code";
            d["claude"] = "Claude";
            return d;
        }

        /// <summary>
        /// Service name to [category key, display name] for processes hosted in svchost. ClasseDe
        /// reads elements 0 and 1 directly, so each entry must have both.
        /// </summary>
        private static readonly Dictionary<string, string[]> ServicosWindows = CriarServicosWindows();
        private static Dictionary<string, string[]> CriarServicosWindows() {
            // Por nome do serviço: [categoria, nome], para os serviços
            // hospedados no svchost.
            var d = NovoDicionario<string[]>();
            d["dnscache"] = new[] { "sistema", "Cliente DNS do Windows" };
            d["wuauserv"] = new[] { "nuvem", "Windows Update" };
            d["usosvc"] = new[] { "nuvem", "Windows Update" };
            d["bits"] = new[] { "nuvem", "Transferência inteligente (BITS)" };
            d["dosvc"] = new[] { "nuvem", "Otimização de Entrega" };
            d["dhcp"] = new[] { "sistema", "Cliente DHCP" };
            d["nlasvc"] = new[] { "sistema", "Reconhecimento de rede" };
            d["w32time"] = new[] { "sistema", "Horário do Windows" };
            d["wlansvc"] = new[] { "sistema", "Wi-Fi automático" };
            d["iphlpsvc"] = new[] { "sistema", "Auxiliar de IP" };
            d["ssdpsrv"] = new[] { "sistema", "Descoberta SSDP/UPnP" };
            d["upnphost"] = new[] { "sistema", "Descoberta SSDP/UPnP" };
            d["fdrespub"] = new[] { "sistema", "Descoberta de rede" };
            d["lanmanworkstation"] = new[] { "sistema", "Compartilhamento de arquivos (SMB)" };
            d["lanmanserver"] = new[] { "sistema", "Compartilhamento de arquivos (SMB)" };
            d["wpnservice"] = new[] { "sistema", "Notificações do Windows" };
            d["cryptsvc"] = new[] { "sistema", "Serviços de criptografia" };
            d["diagtrack"] = new[] { "sistema", "Telemetria do Windows" };
            d["termservice"] = new[] { "sistema", "Área de Trabalho Remota" };
            d["winhttpautoproxysvc"] = new[] { "sistema", "Detecção de proxy (WPAD)" };
            return d;
        }

        /// <summary>
        /// Both ports count as "dns" in the protocol summary whatever the transport, unlike 443 and
        /// 80, which depend on TCP or UDP.
        /// </summary>
        private static readonly int[] PortasDns = { 53, 853 };
        private const int PortaHttps = 443;
        private const int PortaHttp = 80;
        private static readonly Dictionary<string, string> NomesPortas = CriarNomesPortas();
        private static Dictionary<string, string> CriarNomesPortas() {
            var d = NovoDicionario<string>();
            d["TCP/443"] = "HTTPS"; d["UDP/443"] = "QUIC"; d["TCP/80"] = "HTTP"; d["*/53"] = "DNS";
            d["TCP/853"] = "DNS sobre TLS"; d["UDP/123"] = "NTP"; d["UDP/67"] = "DHCP"; d["UDP/68"] = "DHCP";
            d["UDP/5353"] = "mDNS"; d["UDP/5355"] = "LLMNR"; d["UDP/1900"] = "SSDP"; d["UDP/137"] = "NetBIOS";
            d["UDP/138"] = "NetBIOS"; d["TCP/139"] = "NetBIOS"; d["TCP/445"] = "SMB"; d["TCP/3389"] = "RDP";
            d["TCP/22"] = "SSH"; d["TCP/21"] = "FTP";
            d["TCP/25"] = "SMTP"; d["TCP/465"] = "SMTP"; d["TCP/587"] = "SMTP"; d["TCP/993"] = "IMAPS";
            d["TCP/995"] = "POP3S"; d["TCP/1080"] = "SOCKS"; d["*/3478"] = "STUN"; d["UDP/500"] = "IPsec";
            d["UDP/4500"] = "IPsec"; d["*/1194"] = "OpenVPN"; d["UDP/51820"] = "WireGuard";
            d["TCP/5228"] = "Google (push)"; d["TCP/8080"] = "HTTP alternativo"; d["TCP/8443"] = "HTTP alternativo";
            return d;
        }

        /// <summary>
        /// Every lookup table and accumulator built here compares keys case-insensitively with the
        /// current culture. Incoming executable, service and domain names therefore match
        /// regardless of letter case.
        /// </summary>
        private static Dictionary<string, T> NovoDicionario<T>() {
            return new Dictionary<string, T>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// One shared empty InfoProcesso stands in when a usage has no Info, so the field reads
        /// that follow need no null checks. Every caller gets the same instance.
        /// </summary>
        private static readonly InfoProcesso InfoVazio = new InfoProcesso();

        /// <summary>
        /// Options for RegexSeguranca: case-insensitive, and compiled once because the pattern is
        /// tested for every unclassified process on every refresh.
        /// </summary>
        private const RegexOptions OpcoesRegexServicos = RegexOptions.IgnoreCase | RegexOptions.Compiled;

        // Sinais de VPN e antivírus: pelo nome do executável, pelo caminho
        // e pela empresa. ESET e AVG só valem como palavra inteira, para
        // não casar dentro de outros nomes.
        private static readonly Regex RegexSeguranca = new Regex(
            @"(?<![A-Za-z])(ESET|AVG)(?![A-Za-z])|Sangfor|EasyConnect|ECAgent|OpenVPN|WireGuard|Fortinet|FortiClient|GlobalProtect|AnyConnect|Kaspersky|Avast|Bitdefender|Malwarebytes",
            OpcoesRegexServicos);

        // A raiz vem da máquina, não de uma unidade escrita à mão.
        // este é o computador que roda o monitor.
        private static readonly Regex RegexCaminhoWindows = new Regex(
            @"^" + Regex.Escape(RaizWindows()) + @"\\(System32|SysWOW64)\\",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Reads the Windows directory from SystemRoot and falls back to C:\Windows when the
        /// variable is missing or empty. It is evaluated once, while the static pattern
        /// RegexCaminhoWindows is built.
        /// </summary>
        private static string RaizWindows() {
            var raiz = Environment.GetEnvironmentVariable("SystemRoot");
            return string.IsNullOrEmpty(raiz) ? @"C:\Windows" : raiz;
        }

        /// <summary>
        /// Matches names of exactly the form "PID 123". ClasseDe shows such names as an ended
        /// process, and SubLinha and LinhasClientesProxy leave ".exe" off them. The pattern comes
        /// from a constant, so declaration order does not matter here.
        /// </summary>
        private static readonly Regex RegexNomeSemProcesso = new Regex(
            PadraoNomeSemProcesso, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private const string EstadoIniciando = "Iniciando o monitor…";
        private const string EstadoIndisponivel = "Monitor indisponível: ";
        public const string EstadoGloboSemBase = "Base de localização não instalada";
        public const string EstadoGloboVazio = "Nenhum destino localizado neste período";
        private const string NomeServicoGenerico = "Serviço do Windows";
        private const string NomeProxyAmigavel = "Proxy da Sellatro";
        private const string NomeProcessoEncerrado = "Processo já encerrado";
        private const string PadraoNomeSemProcesso = @"^PID \d+$";
        /// <summary>
        /// SlotOutros marks the "outros" category, the "outro" protocol and the direct-route slice.
        /// SlotRotaProxy is used only for the proxy route slice.
        /// </summary>
        private const int SlotOutros = -1;
        private const int SlotRotaProxy = -2;
        private const string NomeRotaProxy = "Pelo proxy";
        private const string NomeRotaDireto = "Direto";
        /// <summary>
        /// RotaProxy/RotaDireto are stored in each LinhaServico, while NomeRotaProxy/NomeRotaDireto
        /// label the two route slices.
        /// </summary>
        private const string RotaProxy = "Proxy";
        private const string RotaDireto = "Direto";
        private const int SegundosPorMinuto = 60;
        private const int MinutosPorHora = 60;
        private const double BaseBytes = 1024d;
        /// <summary>
        /// Display caps: ports in a row's column, domains and address lines per globe part, globe
        /// points, destinations in row details, services in the sub-line, description length,
        /// domains and listening entries on the sheet, and port lines on the sheet of an ended
        /// process.
        /// </summary>
        public const int MaxPortasColuna = 3;
        public const int MaxDominiosParte = 3;
        public const int MaxEnderecosParte = 6;
        public const int MaxPontosGlobo = 300;
        public const int MaxDestinosDetalhe = 5;
        public const int MaxServicosSub = 2;
        public const int MaxCharsDescricao = 40;
        public const int MaxDominiosFicha = 200;
        public const int MaxEscutasFicha = 64;
        public const int MaxPortasTrafegoFicha = 12;
        /// <summary>
        /// A location without a city is clustered by coordinates rounded to one decimal place, so
        /// locations within the same 0.1-degree cell share a globe point.
        /// </summary>
        private const int CasasCoordenadaGlobo = 1;
        private const string SeparadorServico = " · ";
        private const string PrefixoEntrada = "← ";
        private const string TextoSemClientesProxy = "Nenhum programa usou o proxy neste período";
        private const string TextoAvisoHttp = "Parte do tráfego vai sem criptografia (HTTP, porta 80)";
        private const string TextoRotaDireto = "Direto pela placa";
        private const string TextoIpOculto = "[oculto]";
        private const string FormatoHoraDetalhe = "HH:mm:ss";
        /// <summary>
        /// ResumirSinais counts only these two severities; any other severity value is ignored
        /// entirely.
        /// </summary>
        private const string SeveridadeAlta = "alta";
        private const string SeveridadeMedia = "media";
        /// <summary>
        /// Sheet states. "carregando" means the identity has not arrived yet; "indisponivel" means
        /// the process is gone or its PID is invalid.
        /// </summary>
        private const string EstadoFichaPronta = "pronta";
        private const string EstadoFichaCarregando = "carregando";
        private const string EstadoFichaIndisponivel = "indisponivel";
        private const string TextoFichaEncerrado = "Processo não está mais rodando: identidade indisponível.";
        private const string TextoFichaAcessoNegado = "Dados parciais: o Windows negou o acesso a este processo (serviço protegido ou de outra sessão).";
        private const string TextoFichaParcial = "Dados parciais: não foi possível ler tudo deste processo.";
        /// <summary>
        /// Substrings looked for in IdentidadeProcesso.Erro to pick the sheet state.
        /// string.Contains is ordinal, so the casing of the error text matters.
        /// </summary>
        private const string PadraoErroEncerrado = "encerrado";
        private const string PadraoErroAcesso = "acesso negado";
        /// <summary>
        /// A nonzero share under this percentage is shown as "&lt;1%" rather than rounding to "0%".
        /// </summary>
        private const int PctMinimoVisivel = 1;
        /// <summary>
        /// When a cache reaches this many entries it is cleared entirely before the next insert.
        /// Its size stays bounded, at the cost of recomputing every entry afterwards.
        /// </summary>
        private const int LimiteCache = 2048;

        /// <summary>
        /// Route text for proxy rows, built once from the constructor's port.
        /// </summary>
        private readonly string textoRotaProxy;
        /// <summary>
        /// Single lock for both caches. TextoDaPorta and DadosDoIp hold it only around dictionary
        /// reads and writes and compute the text outside it. Two threads can therefore compute the
        /// same entry, and the later write stores identical content.
        /// </summary>
        private readonly object trava = new object();
        private readonly Dictionary<string, string> cacheTextoPorta = NovoDicionario<string>();
        private readonly Dictionary<string, DadosIp> cacheDadosIp = NovoDicionario<DadosIp>();

        public ModeloServicos(int portaSocks) {
            textoRotaProxy = "Pelo proxy local (127.0.0.1:" + portaSocks.ToString(Invariante) + ")";
        }

        /// <summary>
        /// Calcula numa só chamada a visão dos serviços e a do globo.
        /// As visões continuam existindo isoladas para quem só quer uma.
        /// </summary>
        public ResultadoCalculo Calcular(Captura captura, string placa, string periodo,
                Func<string, LocalIp> localizador,
                IDictionary<int, IdentidadeProcesso> identidades) {
            // Both views are computed independently from the same snapshot, adapter and period;
            // the results are only bundled together.
            var globo = CalcularGlobo(captura, placa, periodo, localizador);
            var servicos = CalcularServicos(captura, placa, periodo, identidades);
            return new ResultadoCalculo(servicos, globo);
        }

        /// <summary>
        /// Localiza o processo da placa pela chave, que é o PID em texto.
        /// </summary>
        public UsoProcesso LocalizarUso(Captura captura, string placa, string chave) {
            // The key is compared with each PID written invariantly, so "0123" does not match PID
            // 123. The first match is returned. Null is returned when the adapter is unknown or no
            // PID matches.
            var itens = UsosDaPlaca(captura, placa);
            if (itens == null) return null;
            // A null key becomes "", which matches nothing because an int's text form is never
            // empty.
            string c = chave ?? "";
            foreach (var uso in itens) {
                if (uso == null) continue;
                if (string.Equals(uso.Pid.ToString(Invariante), c, StringComparison.OrdinalIgnoreCase)) return uso;
            }
            return null;
        }

        public VisaoServicos CalcularServicos(Captura captura, string placa, string periodo,
                IDictionary<int, IdentidadeProcesso> identidades) {
            // Period normalisation: "Historico" in any case sets historico; "sessao" is kept;
            // anything else, including null, becomes "60s".
            string p = periodo ?? "";
            bool historico = IgualCI(p, PeriodoHistorico);
            if (!historico && !IgualCI(p, PeriodoSessao)) p = Periodo60s;

            // A snapshot error takes precedence over the inactive state. A null snapshot gives the
            // "Iniciando" state, not an error.
            string erro = captura == null ? "" : (captura.Erro ?? "");
            if (erro.Length > 0) return new VisaoServicos(false, EstadoIndisponivel + erro);
            if (captura == null || !captura.Ativo) return new VisaoServicos(false, EstadoIniciando);

            // Elapsed monitoring time, for example "Monitorando há 1 h 02 min". In history mode it
            // is replaced by the recorded date range.
            var decorrido = captura.Hora - captura.Inicio;
            string estado = "Monitorando há " + FormatarDuracao(decorrido);
            if (historico) {
                estado = "Histórico de " + captura.Inicio.ToString(FormatoDataHistorico, CulturaPtBr)
                    + " a " + captura.Hora.ToString(FormatoDataHistorico, CulturaPtBr);
            }

            var itens = UsosDaPlaca(captura, placa);
            int pidProxy = captura.PidProxy;
            // True for both "sessao" and "historico", so history rows use the session counters.
            bool sessao = !IgualCI(p, Periodo60s);

            var linhasCalc = new List<LinhaCalc>();
            var porCategoria = NovoDicionario<double>();
            foreach (var c in Categorias) porCategoria[c.Chave] = 0d;
            var porProtocolo = NovoDicionario<double>();
            foreach (var c in ProtocolosResumo) porProtocolo[c.Chave] = 0d;
            double totalRx = 0d, totalTx = 0d, totalProxy = 0d;

            if (itens != null) foreach (var uso in itens) {
                if (uso == null) continue;

                // The period counters are chosen here. A process with zero or negative traffic in
                // the period produces no row and adds nothing to any total or slice.
                double rx = sessao ? uso.RxSessao : uso.Rx60;
                double tx = sessao ? uso.TxSessao : uso.Tx60;
                double total = rx + tx;
                if (total <= 0d) continue;

                // Classification and proxy routing both depend on pidProxy. A zero pidProxy never
                // marks a row as going through the proxy, although ClasseDe can still classify the
                // proxy by its executable name.
                var classe = ClasseDe(uso, pidProxy);
                bool peloProxy = pidProxy != 0 && uso.Pid == pidProxy;
                var portas = PortasDoPeriodo(uso, sessao);
                bool temHttp = false;
                // Protocol bytes come from the per-port counters, not from rx/tx. The protocol
                // summary therefore uses its own total, totalProtocolos, for percentages. temHttp
                // records any cleartext TCP/80 traffic for the warning row.
                foreach (var porta in portas) {
                    porProtocolo[porta.Chave] = porProtocolo[porta.Chave] + porta.Bytes;
                    if (porta.Chave == "http") temHttp = true;
                }

                string textoPortas = "";
                if (portas.Count > 0) {
                    // Example: 5 ports give the top 3 joined with " · ", followed by " · +2".
                    // PortasDoPeriodo has already sorted them by bytes, so the largest are shown.
                    int usadas = Math.Min(portas.Count, MaxPortasColuna);
                    var partes = new string[usadas];
                    for (int i = 0; i < usadas; i++) partes[i] = portas[i].Texto;
                    textoPortas = string.Join(SeparadorServico, partes);
                    if (portas.Count > MaxPortasColuna) {
                        textoPortas += " · +" + (portas.Count - MaxPortasColuna).ToString(Invariante);
                    }
                }

                var destinos = DestinosDoPeriodo(uso, sessao);

                // The indexer is safe because porCategoria was preloaded with every key from
                // Categorias, which covers every key ClasseDe can return.
                porCategoria[classe.Chave] = porCategoria[classe.Chave] + total;
                totalRx += rx;
                totalTx += tx;
                if (peloProxy) totalProxy += total;

                var dom = DominioPrincipalDoPeriodo(uso, sessao);
                // The identity is looked up by PID. When it is missing, the signal fields stay
                // empty.
                var ident = IdentidadeDe(identidades, uso.Pid);
                var sinais = ResumirSinais(ident);
                var linha = new LinhaServico(uso.Pid.ToString(Invariante),
                    classe.NomeAmigavel, SubLinha(uso), classe.Nome, classe.Slot,
                    peloProxy ? RotaProxy : RotaDireto, peloProxy,
                    textoPortas, uso.Conexoes, uso.RxAgora, uso.TxAgora, rx, tx, uso.Serie);
                linha.DominioPrincipal = dom.Principal;
                linha.OutrosDominios = dom.Outros;
                linha.SinalMaior = sinais.Maior;
                linha.TextoSinais = sinais.Texto;
                AdicionarDetalhes(linha, uso, classe, portas, destinos, peloProxy, temHttp,
                    captura, pidProxy, sessao, historico);
                linhasCalc.Add(new LinhaCalc(linha, total));
            }

            // Largest period total first; equal totals fall back to the display name,
            // case-insensitively, so equal rows keep a stable order between refreshes.
            linhasCalc.Sort(CompararLinhas);

            double totalGeral = totalRx + totalTx;
            var visao = new VisaoServicos(true, estado);
            foreach (var lc in linhasCalc) visao.Linhas.Add(lc.Linha);
            // Category slices appear only when nonzero, in Categorias order, as a share of rx+tx
            // for the period.
            foreach (var c in Categorias) {
                double bytes = porCategoria[c.Chave];
                if (bytes > 0d) visao.PorCategoria.Add(new FatiaServico(c.Nome, c.Slot, bytes,
                    FormatarFatia(bytes, totalGeral)));
            }
            // Both route slices are added even when zero. Example: total 1000 B with 250 B via the
            // proxy gives "25% · 250 B" and "75% · 750 B".
            visao.PorRota.Add(new FatiaServico(NomeRotaProxy, SlotRotaProxy,
                totalProxy, FormatarFatia(totalProxy, totalGeral)));
            visao.PorRota.Add(new FatiaServico(NomeRotaDireto, SlotOutros,
                totalGeral - totalProxy, FormatarFatia(totalGeral - totalProxy, totalGeral)));

            // Protocol percentages are relative to the sum of all port buckets, so they add up to
            // about 100% even when port counters differ from the row totals.
            double totalProtocolos = 0d;
            foreach (var c in ProtocolosResumo) totalProtocolos += porProtocolo[c.Chave];
            foreach (var c in ProtocolosResumo) {
                double bytes = porProtocolo[c.Chave];
                if (bytes > 0d) visao.PorProtocolo.Add(new FatiaServico(c.Nome, c.Slot, bytes,
                    FormatarFatia(bytes, totalProtocolos)));
            }

            return visao;
        }

        /// <summary>
        /// O mapa vive dos mesmos destinos da tabela, sem segunda fonte.
        /// Quem a base de locais não localiza vira contagem.
        /// </summary>
        public ResultadoGlobo CalcularGlobo(Captura captura, string placa, string periodo,
                Func<string, LocalIp> localizador) {
            // Without a locator the globe is marked unavailable, and this is checked before the
            // snapshot state. Snapshot errors and a not-yet-active monitor keep Disponivel true
            // and only change the state text.
            if (localizador == null) {
                return GloboVazio(false, EstadoGloboSemBase);
            }

            string erro = captura == null ? "" : (captura.Erro ?? "");
            if (erro.Length > 0) return GloboVazio(true, EstadoIndisponivel + erro);
            if (captura == null || !captura.Ativo) return GloboVazio(true, EstadoIniciando);

            var itens = UsosDaPlaca(captura, placa);
            int pidProxy = captura.PidProxy;
            // Same rule as the table: every period other than "60s" reads the session counters.
            bool sessao = !IgualCI(periodo ?? "", Periodo60s);

            // Clusters keyed by "country|city" or by rounded "lat|lon", compared
            // case-insensitively, so differently cased city names from the base merge into one
            // point.
            var porCluster = new Hashtable(StringComparer.CurrentCultureIgnoreCase);
            var processos = new List<ProcessoGlobo>();
            var todosPaises = NovoDicionario<bool>();
            int naoLocalizados = 0, destinos = 0;

            if (itens != null) foreach (var uso in itens) {
                // Only destinations with positive bytes in the period and a non-empty address are
                // candidates, matching what the table's detail rows consider.
                if (uso == null || uso.Destinos == null) continue;

                var validos = new List<object>();
                var valores = new List<double>();
                foreach (var destino in uso.Destinos) {
                    if (destino == null) continue;
                    double v = sessao ? destino.BytesSessao : destino.Bytes60;
                    if (v <= 0d || string.IsNullOrEmpty(destino.Endereco)) continue;
                    validos.Add(destino);
                    valores.Add(v);
                }
                if (validos.Count == 0) continue;

                // The class is computed lazily on the first located destination. A process with no
                // located destinations is never classified and gets no ProcessoGlobo entry.
                ClasseServico classe = null;
                string nome = uso.Pid.ToString(Invariante);
                double valorProcesso = 0d;
                int destinosProcesso = 0;
                var paisesProcesso = NovoDicionario<bool>();

                // Largest destinations first, so each part's first MaxEnderecosParte address lines
                // are its heaviest destinations.
                foreach (var item in OrdenarDesc(validos, valores)) {
                    var destino = (UsoDestino)item;
                    string ip = destino.Endereco;

                    var l = localizador(ip);
                    // Every destination the base cannot place is counted once, across all
                    // processes, in NaoLocalizados.
                    if (l == null) { naoLocalizados++; continue; }
                    if (classe == null) classe = ClasseDe(uso, pidProxy);

                    double v = sessao ? destino.BytesSessao : destino.Bytes60;
                    double lat = l.Latitude, lon = l.Longitude;

                    // Agrupa pelo nome, não pela coordenada. o fallback por
                    // coordenada só atende o cadastro sem nome de cidade.
                    string cidade = (l.Cidade ?? "").Trim();
                    // Example: Pais "BR" with Cidade "Recife" gives "BR|Recife". With no city, lat
                    // -8.04 and lon -34.88 give "-8|-34.9". The first destination of a cluster
                    // fixes the point's coordinates and name.
                    string chave = cidade.Length > 0
                        ? (l.Pais ?? "") + "|" + cidade
                        : Math.Round(lat, CasasCoordenadaGlobo).ToString(Invariante) + "|" + Math.Round(lon, CasasCoordenadaGlobo).ToString(Invariante);
                    var ponto = (PontoCalc)porCluster[chave];
                    if (ponto == null) {
                        // nome composto: país sozinho, cidade sozinha ou
                        // "Cidade, País", conforme o que a base trouxe.
                        string nomePais = (l.NomePais ?? "").Trim();
                        // "Cidade, País" when both are present, only the city or only the country
                        // otherwise, and "" when the base gave neither.
                        string nomeLocal = cidade.Length > 0 && nomePais.Length > 0 ? cidade + ", " + nomePais :
                            cidade.Length > 0 ? cidade : nomePais;
                        ponto = new PontoCalc(lat, lon, nomeLocal, l.Pais ?? "") {
                            Cidade = cidade, NomePais = nomePais
                        };
                        porCluster[chave] = ponto;
                    }

                    ParteCalc parte;
                    // One part per process at each point, keyed by the PID text, so several
                    // destinations of the same process in a city add up in one part.
                    if (!ponto.PorChave.TryGetValue(nome, out parte)) {
                        parte = new ParteCalc(nome, classe.NomeAmigavel, classe.Slot);
                        ponto.PorChave[nome] = parte;
                        ponto.Partes.Add(parte);
                    }
                    // RxAgora/TxAgora are summed per destination, while Bytes uses the period
                    // value selected above.
                    parte.Bytes += v;
                    ponto.Bytes += v;
                    parte.RxAgora += destino.RxAgora;
                    parte.TxAgora += destino.TxAgora;
                    // domínio do destino no laço desta cidade.
                    string dominio = (destino.Dominio ?? "").Trim().ToLowerInvariant();
                    if (dominio.Length > 0) {
                        if (parte.Nomes == null) parte.Nomes = NovoDicionario<double>();
                        double anterior;
                        parte.Nomes.TryGetValue(dominio, out anterior);
                        parte.Nomes[dominio] = anterior + v;
                    }

                    // Beyond MaxEnderecosParte lines a destination is only counted in Excedente,
                    // which later appears as "\n+N" under the list. Its bytes still count towards
                    // the part and point totals.
                    if (parte.Claros.Count < MaxEnderecosParte) {
                        var dados = DadosDoIp(ip);
                        // IPv6 addresses are bracketed before the port. Example:
                        // "[2001:db8::1]:443 · TCP · 1,5 KB". The hidden version uses the masked
                        // address with the same tail.
                        var claro = (ip.Contains(":") ? "[" + ip + "]" : ip) + ":" + destino.Porta.ToString(Invariante)
                            + SeparadorServico + (destino.Protocolo ?? "").Trim().ToUpperInvariant()
                            + SeparadorServico + FormatarBytes(v);
                        var oculto = (dados.Mascarado.Contains(":") ? "[" + dados.Mascarado + "]" : dados.Mascarado) + ":"
                            + destino.Porta.ToString(Invariante) + SeparadorServico
                            + (destino.Protocolo ?? "").Trim().ToUpperInvariant()
                            + SeparadorServico + FormatarBytes(v);
                        parte.Claros.Add(claro);
                        parte.Ocultos.Add(oculto);
                    } else {
                        parte.Excedente++;
                    }

                    // Per-process and global destination counts include every located destination,
                    // even those past the address-line cap or on points later cut by
                    // MaxPontosGlobo.
                    valorProcesso += v;
                    destinosProcesso++;
                    destinos++;
                    // Countries are counted by code, separately per process and overall. An empty
                    // code is not counted.
                    if (!string.IsNullOrEmpty(l.Pais)) {
                        paisesProcesso[l.Pais] = true;
                        todosPaises[l.Pais] = true;
                    }
                }

                if (destinosProcesso > 0) {
                    processos.Add(new ProcessoGlobo(nome, classe.NomeAmigavel, classe.Slot,
                        valorProcesso, FormatarBytes(valorProcesso), destinosProcesso, paisesProcesso.Count));
                }
            }

            // Points are sorted by bytes and only the top MaxPontosGlobo are sent. The process
            // list and the totals are not trimmed, so they can refer to points that are not drawn.
            var pontos = new List<PontoCalc>();
            foreach (var v in porCluster.Values) pontos.Add((PontoCalc)v);
            pontos.Sort(CompararPontos);

            var resultado = new ResultadoGlobo { Disponivel = true };
            int limite = Math.Min(pontos.Count, MaxPontosGlobo);
            for (int i = 0; i < limite; i++) {
                var ponto = pontos[i];
                var pg = new PontoGlobo(ponto.Latitude, ponto.Longitude, ponto.Local, ponto.Pais);
                pg.Cidade = ponto.Cidade;
                pg.NomePais = ponto.NomePais;
                var partesDet = new List<ParteCalc>(ponto.Partes);
                partesDet.Sort(CompararPartes);
                foreach (var parte in partesDet) {
                    // The overflow notice is appended to both the clear and the hidden text so the
                    // two views line up.
                    string avisoDet = parte.Excedente > 0
                        ? "\n+" + parte.Excedente.ToString(Invariante) : "";
                    pg.Adicionar(parte.Chave, parte.Nome, parte.Slot, parte.Bytes,
                        string.Join("\n", parte.Claros.ToArray()) + avisoDet,
                        string.Join("\n", parte.Ocultos.ToArray()) + avisoDet,
                        parte.RxAgora, parte.TxAgora, FormatarDominiosParte(parte.Nomes));
                }
                resultado.Pontos.Add(pg);
            }

            processos.Sort(CompararProcessosGlobo);
            resultado.Processos.AddRange(processos);
            // Examples: 1 destination in 1 country gives "1 destino em 1 país"; 12 in 3 gives "12
            // destinos em 3 países"; none gives the empty-globe message.
            resultado.Estado = destinos == 0 ? EstadoGloboVazio
                : FormatarContagem(destinos, "destino", "destinos") + " em " + FormatarContagem(todosPaises.Count, "país", "países");
            resultado.NaoLocalizados = naoLocalizados;
            resultado.Destinos = destinos;
            resultado.Paises = todosPaises.Count;
            return resultado;
        }

        /// <summary>
        /// Ficha de um processo: identidade, cadeia de origem, escutas,
        /// sinais e domínios do período. Sem identidade a ficha fica
        /// carregando; processo encerrado mostra só o tráfego por porta.
        /// </summary>
        public FichaProcessoVisao MontarFicha(IdentidadeProcesso identidade, UsoProcesso uso, bool sessao,
                int pidProxy, string chave, bool encerrado) {
            // The key is kept as given. When it is empty and a usage exists, it is replaced by the
            // usage's PID.
            string chaveFicha = chave ?? "";
            var info = uso != null && uso.Info != null ? uso.Info : InfoVazio;
            int pid = 0;
            int pidDaChave;
            // The PID comes from the usage when present, otherwise from parsing the key. An
            // unparsable key leaves 0, which makes the sheet unavailable.
            if (uso != null) pid = uso.Pid;
            else if (int.TryParse(chaveFicha, out pidDaChave)) pid = pidDaChave;
            if (chaveFicha.Length == 0 && uso != null) chaveFicha = uso.Pid.ToString(Invariante);

            string nome = "";
            // The name prefers classification from the live usage and falls back to the name in
            // the identity.
            if (uso != null) nome = ClasseDe(uso, pidProxy).NomeAmigavel;
            else if (identidade != null) nome = identidade.Nome ?? "";

            string estado = EstadoFichaPronta;
            string aviso = "";
            string erro = identidade == null ? "" : (identidade.Erro ?? "");
            // State is decided in this order: an invalid PID or the encerrado flag means
            // unavailable; a missing identity means loading. Otherwise the error text decides:
            // "encerrado" means unavailable; "acesso negado" means ready with an access notice;
            // any other error means ready with a partial-data notice.
            if (pid <= 0 || encerrado) {
                estado = EstadoFichaIndisponivel;
                aviso = TextoFichaEncerrado;
            } else if (identidade == null) {
                estado = EstadoFichaCarregando;
            } else if (erro.Length > 0) {
                if (erro.Contains(PadraoErroEncerrado)) {
                    estado = EstadoFichaIndisponivel;
                    aviso = TextoFichaEncerrado;
                } else if (erro.Contains(PadraoErroAcesso)) {
                    aviso = TextoFichaAcessoNegado;
                } else {
                    aviso = TextoFichaParcial;
                }
            }

            var ficha = new FichaProcessoVisao(chaveFicha, nome);
            ficha.Estado = estado;
            ficha.Aviso = aviso;
            ficha.Descricao = (info.Descricao ?? "").Trim();
            ficha.Empresa = (info.Empresa ?? "").Trim();
            string caminho = info.Caminho ?? "";
            // Identity details are copied only when the sheet is not unavailable. A non-empty
            // identity path overrides the path from the usage's Info.
            if (identidade != null && estado != EstadoFichaIndisponivel) {
                if (!string.IsNullOrEmpty(identidade.Caminho)) caminho = identidade.Caminho;
                ficha.LinhaComando = identidade.LinhaComando ?? "";
                ficha.InicioUtc = identidade.InicioUtc;
                ficha.ElevacaoConhecida = identidade.ElevacaoConhecida;
                ficha.Elevado = identidade.Elevado;
                if (identidade.Assinatura != null) {
                    ficha.AssinaturaEstado = identidade.Assinatura.Estado ?? "";
                    ficha.Assinante = identidade.Assinatura.Assinante ?? "";
                }
                if (identidade.Cadeia != null) foreach (var elo in identidade.Cadeia) {
                    if (elo == null) continue;
                    ficha.Cadeia.Add(new EloVisao(elo.Pid, elo.Nome ?? "", elo.Caminho ?? "", elo.Encerrado));
                }
                if (identidade.Escutas != null) {
                    // Listening entries are capped at MaxEscutasFicha. Null entries are skipped
                    // without counting. Once the cap is hit the loop runs to the end but adds
                    // nothing more.
                    int escutas = 0;
                    foreach (var escuta in identidade.Escutas) {
                        if (escuta == null || escutas >= MaxEscutasFicha) continue;
                        ficha.Escutas.Add(new EscutaVisao(escuta.Protocolo ?? "", escuta.Endereco ?? "", escuta.Porta));
                        escutas++;
                    }
                }
                if (identidade.Sinais != null) foreach (var s in identidade.Sinais) {
                    if (s == null) continue;
                    ficha.Sinais.Add(new SinalVisao(s.Codigo ?? "", s.Severidade ?? "", s.Texto ?? ""));
                }
            }
            ficha.Caminho = caminho;

            // Domains are filled whenever a usage exists, even on an unavailable sheet.
            if (uso != null) {
                var dominios = DominiosDoPeriodo(uso, sessao);
                foreach (var d in dominios.Dominios) {
                    ficha.Dominios.Add(new DominioVisao(d.Nome, d.Bytes, d.Ips, d.Fonte));
                }
                ficha.SemNomeDestinos = dominios.SemNomeDestinos;
                ficha.SemNomeBytes = dominios.SemNomeBytes;
            }

            // Per-port traffic lines only appear for an unavailable sheet that still has a usage,
            // capped at MaxPortasTrafegoFicha and already sorted by bytes.
            if (estado == EstadoFichaIndisponivel && uso != null) {
                var portas = PortasDoPeriodo(uso, sessao);
                int limite = Math.Min(portas.Count, MaxPortasTrafegoFicha);
                for (int i = 0; i < limite; i++) ficha.PortasTrafego.Add(portas[i].Linha);
            }
            // One PID when valid, otherwise an empty array.
            ficha.Pids = pid > 0 ? new[] { pid } : new int[0];
            return ficha;
        }

        /// <summary>
        /// Ordinal case-insensitive comparison, unlike the culture-based comparer used by the
        /// dictionaries.
        /// </summary>
        private static bool IgualCI(string a, string b) {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the snapshot's own array for the adapter, or null for an unknown adapter or a
        /// null snapshot. Callers only read it.
        /// </summary>
        private static UsoProcesso[] UsosDaPlaca(Captura captura, string placa) {
            if (captura == null) return null;
            string p = (placa ?? "").Trim().ToLowerInvariant();
            if (p == PlacaWifi) return captura.Wifi;
            if (p == PlacaEthernet) return captura.Ethernet;
            return null;
        }

        private static ResultadoGlobo GloboVazio(bool disponivel, string estado) {
            return new ResultadoGlobo { Disponivel = disponivel, Estado = estado };
        }

        /// <summary>
        /// Whole seconds, with negatives clamped to 0. Examples: 45 s gives "45 s"; 125 s gives "2
        /// min"; 3725 s (62 min) gives "1 h 02 min".
        /// </summary>
        internal static string FormatarDuracao(TimeSpan duracao) {
            double segundos = Math.Max(0, Math.Floor(duracao.TotalSeconds));
            if (segundos < SegundosPorMinuto) return ((long)segundos).ToString(Invariante) + " s";
            double minutos = Math.Floor(segundos / SegundosPorMinuto);
            if (minutos < MinutosPorHora) return ((long)minutos).ToString(Invariante) + " min";
            double horas = Math.Floor(minutos / MinutosPorHora);
            return ((long)horas).ToString(Invariante) + " h " + ((long)(minutos % MinutosPorHora)).ToString("00", Invariante) + " min";
        }

        /// <summary>
        /// Only exactly 1 uses the singular; 0 gives "0 destinos".
        /// </summary>
        internal static string FormatarContagem(int n, string singular, string plural) {
            return n == 1 ? "1 " + singular : n.ToString(Invariante) + " " + plural;
        }

        /// <summary>
        /// Divides by 1024 until below 1024 or at TB. Examples: 500 gives "500 B"; 1536 gives "1,5
        /// KB"; 3221225472 gives "3,00 GB". Negative input shows "0 B".
        /// </summary>
        internal static string FormatarBytes(double bytes) {
            double n = bytes < 0d ? 0d : bytes;
            int i = 0;
            while (n >= BaseBytes && i < UnidadesBytes.Length - 1) { n /= BaseBytes; i++; }
            string casas = i == 0 ? "0" : (i <= 2 ? "0.0" : "0.00");
            return n.ToString(casas, CulturaPtBr) + " " + UnidadesBytes[i];
        }

        /// <summary>
        /// Examples: 3 of 1000 is 0.3%, shown "&lt;1% · 3 B"; 255 of 1000 is 25.5%, rounded away
        /// from zero to "26% · 255 B". A zero or negative total gives "0%".
        /// </summary>
        internal static string FormatarFatia(double valor, double total) {
            double pct = total > 0d ? valor * 100d / total : 0d;
            string pctTxt = (valor > 0d && pct < PctMinimoVisivel) ? "<" + PctMinimoVisivel.ToString(Invariante) + "%"
                : Math.Round(pct, 0, MidpointRounding.AwayFromZero).ToString(Invariante) + "%";
            return pctTxt + SeparadorServico + FormatarBytes(valor);
        }

        /// <summary>
        /// Mais consumo primeiro.
        /// </summary>
        private static object[] OrdenarDesc(List<object> itens, List<double> valores) {
            // Sorting the negated values ascending orders the items descending. Array.Sort is not
            // stable, so items with equal values may come out in any order. Fewer than two items
            // are returned as copied.
            var arr = itens.ToArray();
            if (arr.Length < 2) return arr;
            var chaves = new double[arr.Length];
            for (int i = 0; i < arr.Length; i++) chaves[i] = -valores[i];
            Array.Sort(chaves, arr);
            return arr;
        }

        internal static string NomeDaPorta(string protocolo, int porta) {
            string proto = (protocolo ?? "").Trim().ToUpperInvariant();
            string nome;
            string numero = porta.ToString(Invariante);
            if (NomesPortas.TryGetValue(proto + "/" + numero, out nome)) return nome;
            if (NomesPortas.TryGetValue("*/" + numero, out nome)) return nome;
            return proto + " " + numero;
        }

        /// <summary>
        /// The cache key includes the direction. The number is appended only when the name does not
        /// already end with it: "TCP 9999" stays as it is, while "HTTPS" becomes "HTTPS 443".
        /// Inbound ports get the "← " prefix.
        /// </summary>
        private string TextoDaPorta(string protocolo, int porta, bool entrada) {
            string chave = protocolo + "/" + porta.ToString(Invariante) + "/" + (entrada ? "True" : "False");
            lock (trava) {
                string guardado;
                if (cacheTextoPorta.TryGetValue(chave, out guardado)) return guardado;
            }
            string numero = porta.ToString(Invariante);
            string nome = NomeDaPorta(protocolo, porta);
            string texto = nome.EndsWith(numero, StringComparison.Ordinal) ? nome : nome + " " + numero;
            if (entrada) texto = PrefixoEntrada + texto;
            lock (trava) {
                // A full cache is emptied rather than trimmed, then the new entry is added.
                if (cacheTextoPorta.Count >= LimiteCache) cacheTextoPorta.Clear();
                cacheTextoPorta[chave] = texto;
            }
            return texto;
        }

        internal static string EscopoDoDestino(string ip) {
            string semEscopo = SemEscopoIp(ip);
            if (semEscopo.Length == 0) return "";
            IPAddress addr;
            if (!IPAddress.TryParse(semEscopo, out addr)) return "";
            if (addr.AddressFamily == AddressFamily.InterNetworkV6 && addr.IsIPv4MappedToIPv6) {
                addr = addr.MapToIPv4();
            }
            var bytes = addr.GetAddressBytes();
            if (addr.AddressFamily == AddressFamily.InterNetwork) {
                if (bytes[0] == 127) return "Loopback";
                if (bytes[0] >= 224 && bytes[0] <= 239) return "Multicast";
                if (IPAddress.Broadcast.Equals(addr)) return "Difusão";
                if (bytes[0] == 10) return "Rede local";
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return "Rede local";
                if (bytes[0] == 192 && bytes[1] == 168) return "Rede local";
                if (bytes[0] == 169 && bytes[1] == 254) return "Rede local";
                return "Internet";
            }
            // For IPv6: ::1 is loopback and a first byte of 0xFF is multicast.
            if (IPAddress.IPv6Loopback.Equals(addr)) return "Loopback";
            if (bytes[0] == 255) return "Multicast";
            // fe80::/10: first byte 0xFE and top two bits of the second byte equal to 10.
            if (bytes[0] == 254 && (bytes[1] & 0xC0) == 0x80) return "Rede local";
            // fc00::/7: masking the lowest bit of the first byte accepts both 0xFC and 0xFD.
            if ((bytes[0] & 0xFE) == 0xFC) return "Rede local";
            return "Internet";
        }

        /// <summary>
        /// Example: "fe80::1%12" gives "fe80::1". Null or empty gives "".
        /// </summary>
        private static string SemEscopoIp(string ip) {
            if (string.IsNullOrEmpty(ip)) return "";
            return ip.Split('%')[0].Trim();
        }

        internal static string MascararEndereco(string ip) {
            string semEscopo = SemEscopoIp(ip);
            if (semEscopo.Length == 0) return "";
            IPAddress addr;
            if (!IPAddress.TryParse(semEscopo, out addr)) return "";
            if (addr.AddressFamily == AddressFamily.InterNetwork) {
                var partes = semEscopo.Split('.');
                return partes[0] + "." + (partes.Length > 1 ? partes[1] : "") + ".x.x";
            }
            return addr.ToString().Split(':')[0] + "::x";
        }

        /// <summary>
        /// Scope label and masked form of one address, computed once and shared through
        /// cacheDadosIp.
        /// </summary>
        private sealed class DadosIp {
            public string Escopo;
            public string Mascarado;
        }

        /// <summary>
        /// When MascararEndereco returns "", the value stored is "[oculto]", so callers always get
        /// some text for the hidden view.
        /// </summary>
        private DadosIp DadosDoIp(string ip) {
            lock (trava) {
                DadosIp guardados;
                if (cacheDadosIp.TryGetValue(ip, out guardados)) return guardados;
            }
            string mascarado = MascararEndereco(ip);
            var dados = new DadosIp {
                Escopo = EscopoDoDestino(ip),
                Mascarado = mascarado.Length > 0 ? mascarado : TextoIpOculto
            };
            lock (trava) {
                if (cacheDadosIp.Count >= LimiteCache) cacheDadosIp.Clear();
                cacheDadosIp[ip] = dados;
            }
            return dados;
        }

        /// <summary>
        /// Trims Info.Nome and removes a trailing ".exe" in any case, keeping the original casing;
        /// returns "" without Info.
        /// </summary>
        private static string NomeDoExe(UsoProcesso uso) {
            var info = uso.Info;
            if (info == null) return "";
            string nomeExe = (info.Nome ?? "").Trim();
            if (nomeExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                nomeExe = nomeExe.Substring(0, nomeExe.Length - 4);
            }
            return nomeExe;
        }

        /// <summary>
        /// Result of classification: category key, category name, slot and the display name of the
        /// process.
        /// </summary>
        private sealed class ClasseServico {
            public string Chave;
            public string Nome;
            public string NomeAmigavel;
            public int Slot;
        }

        /// <summary>
        /// Tries in order: the proxy (by PID or executable name); svchost (generic system until a
        /// known service is found); otherwise the exact executable table, then the prefixes, the
        /// security keywords over "name|path|company", the Windows system folders, and finally
        /// "outros". Without a name from a table, "PID n" names show as ended, then the description
        /// (cut to 40 characters), then the executable name.
        /// </summary>
        private ClasseServico ClasseDe(UsoProcesso uso, int pidProxy) {
            var info = uso.Info ?? InfoVazio;
            string nomeExe = NomeDoExe(uso);
            string exe = nomeExe.ToLowerInvariant();
            string caminho = info.Caminho ?? "";
            string empresa = info.Empresa ?? "";
            string descricao = (info.Descricao ?? "").Trim();

            string chave = null;
            string nomeAmigavel = null;

            if ((pidProxy != 0 && uso.Pid == pidProxy) || IgualCI(exe, "sellatro.proxy")) {
                chave = "proxy";
                nomeAmigavel = NomeProxyAmigavel;
            } else if (IgualCI(exe, "svchost")) {
                // categoria e nome pelo primeiro serviço conhecido do host.
                chave = "sistema";
                nomeAmigavel = NomeServicoGenerico;
                // The first service in Servicos order that appears in ServicosWindows sets both
                // the category and the name; later services are ignored.
                if (uso.Servicos != null) foreach (var n in uso.Servicos) {
                    if (n == null) continue;
                    string[] e;
                    if (ServicosWindows.TryGetValue(n.Trim().ToLowerInvariant(), out e)) {
                        chave = e[0];
                        nomeAmigavel = e[1];
                        break;
                    }
                }
            } else {
                string porChave;
                if (CategoriaDoExe.TryGetValue(exe, out porChave)) {
                    chave = porChave;
                }
                if (chave == null) {
                    foreach (var prefixo in PrefixosExe) {
                        if (exe.StartsWith(prefixo[0], StringComparison.Ordinal)) {
                            chave = prefixo[1];
                            break;
                        }
                    }
                }
                // Joining the fields lets one regex test cover name, path and company at once; the
                // "|" separator keeps a keyword from forming across two fields.
                if (chave == null && RegexSeguranca.IsMatch(nomeExe + "|" + caminho + "|" + empresa)) chave = "seguranca";
                // executável nas pastas de sistema do Windows é do sistema.
                if (chave == null && caminho.Length > 0 && RegexCaminhoWindows.IsMatch(caminho)) chave = "sistema";
                if (chave == null) chave = "outros";
                string porNome;
                if (NomeAmigavelExe.TryGetValue(exe, out porNome)) nomeAmigavel = porNome;
            }

            if (string.IsNullOrEmpty(nomeAmigavel)) {
                if (RegexNomeSemProcesso.IsMatch(nomeExe)) {
                    nomeAmigavel = NomeProcessoEncerrado;
                } else if (descricao.Length > 0) {
                    // Example: a 50-character description keeps its first 39 characters, with
                    // trailing spaces trimmed, plus "…", so it never exceeds 40.
                    nomeAmigavel = descricao.Length <= MaxCharsDescricao ? descricao
                        : descricao.Substring(0, MaxCharsDescricao - 1).TrimEnd() + "…";
                } else {
                    nomeAmigavel = nomeExe;
                }
            }

            // The indexer throws when chave is not a key of Categorias.
            var categoria = CategoriaPorChave[chave];
            return new ClasseServico {
                Chave = chave,
                Nome = categoria.Nome,
                Slot = categoria.Slot,
                NomeAmigavel = nomeAmigavel
            };
        }

        /// <summary>
        /// Examples: "app.exe · PID 42"; "System · PID 4"; svchost with services a, b, c gives
        /// "svchost.exe · a, b +1 · PID 900". A PID of 0 or less removes the trailing separator
        /// instead of showing a PID.
        /// </summary>
        private static string SubLinha(UsoProcesso uso) {
            string nomeExe = NomeDoExe(uso);
            string partes = "";
            if (nomeExe.Length > 0 && !RegexNomeSemProcesso.IsMatch(nomeExe)) {
                partes = IgualCI(nomeExe, "system") ? nomeExe + SeparadorServico : nomeExe + ".exe · ";
            }
            if (IgualCI(nomeExe, "svchost") && uso.Servicos != null) {
                // os primeiros serviços pelo nome, os demais em contagem.
                var servicos = NomesDeServicos(uso);
                if (servicos.Count > 0) {
                    int usados = Math.Min(servicos.Count, MaxServicosSub);
                    string partesServico = string.Join(", ", servicos.GetRange(0, usados).ToArray());
                    if (servicos.Count > MaxServicosSub) {
                        partesServico += " +" + (servicos.Count - MaxServicosSub).ToString(Invariante);
                    }
                    partes += partesServico + SeparadorServico;
                }
            }
            if (uso.Pid <= 0) {
                if (partes.EndsWith(SeparadorServico, StringComparison.Ordinal)) {
                    partes = partes.Substring(0, partes.Length - SeparadorServico.Length);
                }
                return partes;
            }
            return partes + "PID " + uso.Pid.ToString(Invariante);
        }

        /// <summary>
        /// Keeps the order of Servicos and skips only null or empty names; names made only of
        /// spaces are kept.
        /// </summary>
        private static List<string> NomesDeServicos(UsoProcesso uso) {
            var nomes = new List<string>();
            if (uso.Servicos == null) return nomes;
            foreach (var n in uso.Servicos) {
                if (!string.IsNullOrEmpty(n)) nomes.Add(n);
            }
            return nomes;
        }

        /// <summary>
        /// One port's figures for the period: label, uppercase protocol, summary bucket key and the
        /// full detail line.
        /// </summary>
        private sealed class PortaPeriodo {
            public string Texto;
            public string Protocolo;
            public string Chave;
            public string Linha;
            public double Bytes;
            public int Conexoes;
            public int Porta;
        }

        /// <summary>
        /// Buckets: TCP/443 is https, UDP/443 quic, any other transport on 443 outro; TCP/80 is
        /// http; 53 or 853 on any transport is dns; everything else outro. Example line: "HTTPS 443
        /// · TCP · 1,5 KB · 2 conexões". The result is sorted by bytes, largest first.
        /// </summary>
        private List<PortaPeriodo> PortasDoPeriodo(UsoProcesso uso, bool sessao) {
            var itens = new List<object>();
            var valores = new List<double>();
            if (uso.Portas != null) {
                foreach (var u in uso.Portas) {
                    if (u == null) continue;
                    double bytes = sessao ? u.BytesSessao : u.Bytes60;
                    if (bytes <= 0d) continue;
                    string proto = (u.Protocolo ?? "").Trim().ToUpperInvariant();
                    int porta = u.Porta;
                    string chave = "outro";
                    if (porta == PortaHttps) {
                        if (proto == "TCP") chave = "https";
                        else if (proto == "UDP") chave = "quic";
                    } else if (porta == PortaHttp) {
                        if (proto == "TCP") chave = "http";
                    } else if (Array.IndexOf(PortasDns, porta) >= 0) {
                        chave = "dns";
                    }
                    string texto = TextoDaPorta(proto, porta, u.Entrada);
                    int conexoes = u.Conexoes;
                    itens.Add(new PortaPeriodo {
                        Texto = texto,
                        Protocolo = proto,
                        Bytes = bytes,
                        Conexoes = conexoes,
                        Porta = porta,
                        Chave = chave,
                        Linha = texto + SeparadorServico + proto + SeparadorServico + FormatarBytes(bytes) + SeparadorServico
                            + (conexoes == 1 ? "1 conexão" : conexoes.ToString(Invariante) + " conexões")
                    });
                    valores.Add(bytes);
                }
            }
            var ordenados = OrdenarDesc(itens, valores);
            var resultado = new List<PortaPeriodo>();
            foreach (var item in ordenados) resultado.Add((PortaPeriodo)item);
            return resultado;
        }

        private sealed class DestinoPeriodo {
            public string Claro;
            public string Mascarado;
        }

        /// <summary>
        /// Keeps the top MaxDestinosDetalhe destinations by period bytes. The clear and masked
        /// forms share the tail, for example "[2001:db8::1]:443 · TCP · 2,0 KB · Internet".
        /// </summary>
        private List<DestinoPeriodo> DestinosDoPeriodo(UsoProcesso uso, bool sessao) {
            var itens = new List<object>();
            var valores = new List<double>();
            if (uso.Destinos != null) {
                foreach (var d in uso.Destinos) {
                    if (d == null) continue;
                    double bytes = sessao ? d.BytesSessao : d.Bytes60;
                    if (bytes <= 0d || string.IsNullOrEmpty(d.Endereco)) continue;
                    itens.Add(d);
                    valores.Add(bytes);
                }
            }
            var ordenados = OrdenarDesc(itens, valores);
            int limite = Math.Min(ordenados.Length, MaxDestinosDetalhe);
            var resultado = new List<DestinoPeriodo>();
            for (int i = 0; i < limite; i++) {
                var d = (UsoDestino)ordenados[i];
                string ipClaro = d.Endereco ?? "";
                var dados = DadosDoIp(ipClaro);
                double bytes = sessao ? d.BytesSessao : d.Bytes60;
                string fim = ":" + d.Porta.ToString(Invariante) + SeparadorServico + (d.Protocolo ?? "").Trim().ToUpperInvariant()
                    + SeparadorServico + FormatarBytes(bytes) + SeparadorServico + dados.Escopo;
                resultado.Add(new DestinoPeriodo {
                    Claro = (ipClaro.Contains(":") ? "[" + ipClaro + "]" : ipClaro) + fim,
                    Mascarado = (dados.Mascarado.Contains(":") ? "[" + dados.Mascarado + "]" : dados.Mascarado) + fim
                });
            }
            return resultado;
        }

        /// <summary>
        /// Lists the processes the snapshot records as proxy clients, as "Name (app.exe) · 3,0 KB",
        /// largest first. Counters are added as doubles, and names of the form "PID n" keep no
        /// ".exe".
        /// </summary>
        private List<string> LinhasClientesProxy(Captura captura, int pidProxy, bool sessao) {
            var itens = new List<object>();
            var valores = new List<double>();
            if (captura.ClientesProxy != null) {
                foreach (var uso in captura.ClientesProxy) {
                    if (uso == null) continue;
                    double total = sessao ? (double)uso.RxSessao + uso.TxSessao
                        : (double)uso.Rx60 + uso.Tx60;
                    if (total <= 0d) continue;
                    var classe = ClasseDe(uso, pidProxy);
                    string exe = NomeDoExe(uso);
                    string nome = RegexNomeSemProcesso.IsMatch(exe) ? exe : exe + ".exe";
                    itens.Add(classe.NomeAmigavel + " (" + nome + ") · " + FormatarBytes(total));
                    valores.Add(total);
                }
            }
            var ordenados = OrdenarDesc(itens, valores);
            var resultado = new List<string>();
            foreach (var item in ordenados) resultado.Add((string)item);
            return resultado;
        }

        /// <summary>
        /// Reversed comparison, so List.Sort puts larger values first.
        /// </summary>
        private static int CompararDoubleDesc(double a, double b) { return b.CompareTo(a); }

        /// <summary>
        /// Equal totals are ordered by display name, case-insensitively.
        /// </summary>
        private static int CompararLinhas(LinhaCalc a, LinhaCalc b) {
            int r = CompararDoubleDesc(a.Total, b.Total);
            if (r != 0) return r;
            return string.Compare(a.Linha.Nome, b.Linha.Nome, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Points are ordered only by bytes, so the order of equal points is not fixed.
        /// </summary>
        private static int CompararPontos(PontoCalc a, PontoCalc b) {
            return CompararDoubleDesc(a.Bytes, b.Bytes);
        }

        private static int CompararPartes(ParteCalc a, ParteCalc b) {
            return CompararDoubleDesc(a.Bytes, b.Bytes);
        }

        private static int CompararProcessosGlobo(ProcessoGlobo a, ProcessoGlobo b) {
            int r = CompararDoubleDesc(a.Bytes, b.Bytes);
            if (r != 0) return r;
            return string.Compare(a.Nome, b.Nome, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Keeps the period total beside the row so CompararLinhas can sort without recomputing
        /// rx+tx.
        /// </summary>
        private sealed class LinhaCalc {
            public readonly LinhaServico Linha;
            public readonly double Total;
            public LinhaCalc(LinhaServico linha, double total) {
                Linha = linha;
                Total = total;
            }
        }

        /// <summary>
        /// One process's share at one globe point. Claros and Ocultos grow together and always have
        /// the same length. Excedente counts destinations past the line cap. Nomes stays null until
        /// a named destination arrives.
        /// </summary>
        private sealed class ParteCalc {
            public readonly string Chave;
            public readonly string Nome;
            public readonly int Slot;
            public double Bytes;
            public double RxAgora;
            public double TxAgora;
            public readonly List<string> Claros = new List<string>();
            public readonly List<string> Ocultos = new List<string>();
            public int Excedente;
            // bytes por domínio deste processo neste ponto.
            public Dictionary<string, double> Nomes;
            public ParteCalc(string chave, string nome, int slot) {
                Chave = chave;
                Nome = nome;
                Slot = slot;
            }
        }

        /// <summary>
        /// A geographic cluster. PorChave and Partes hold the same parts: the dictionary finds a
        /// part by PID, and the list keeps insertion order until CalcularGlobo sorts a copy.
        /// </summary>
        private sealed class PontoCalc {
            public readonly double Latitude;
            public readonly double Longitude;
            public readonly string Local;
            public readonly string Pais;
            public string Cidade = "";
            public string NomePais = "";
            public double Bytes;
            public readonly Dictionary<string, ParteCalc> PorChave = new Dictionary<string, ParteCalc>(StringComparer.OrdinalIgnoreCase);
            public readonly List<ParteCalc> Partes = new List<ParteCalc>();
            public PontoCalc(double lat, double lon, string local, string pais) {
                Latitude = lat;
                Longitude = lon;
                Local = local;
                Pais = pais;
            }
        }

        // Domínio com a maior soma de bytes entre os destinos de um
        // processo. Empate quebra pela ordem ordinal do nome.
        private sealed class DominioPrincipal { public string Principal; public int Outros; }

        /// <summary>
        /// Example: a.com with 60+40 B and b.com with 100 B tie at 100, and "a.com" wins as
        /// ordinally smaller; Outros is 1. Without named destinations that have traffic, the result
        /// is "" and 0.
        /// </summary>
        private static DominioPrincipal DominioPrincipalDoPeriodo(UsoProcesso uso, bool sessao) {
            Hashtable porNome = null;
            if (uso.Destinos != null) {
                foreach (var d in uso.Destinos) {
                    if (d == null) continue;
                    string nome = d.Dominio;
                    if (string.IsNullOrEmpty(nome)) continue;
                    double bytes = sessao ? d.BytesSessao : d.Bytes60;
                    if (bytes <= 0d) continue;
                    if (porNome == null) porNome = new Hashtable(StringComparer.CurrentCultureIgnoreCase);
                    string chave = nome.ToLowerInvariant();
                    object anterior = porNome[chave];
                    porNome[chave] = (anterior == null ? 0d : (double)anterior) + bytes;
                }
            }
            var resultado = new DominioPrincipal();
            if (porNome == null) { resultado.Principal = ""; resultado.Outros = 0; return resultado; }
            string melhor = "";
            double melhorBytes = -1d;
            foreach (DictionaryEntry entrada in porNome) {
                double bytes = (double)entrada.Value;
                string nome = (string)entrada.Key;
                if (bytes > melhorBytes || (bytes == melhorBytes && string.CompareOrdinal(nome, melhor) < 0)) {
                    melhor = nome; melhorBytes = bytes;
                }
            }
            resultado.Principal = melhor;
            resultado.Outros = porNome.Count - 1;
            return resultado;
        }

        // Sinal: maior severidade entre os sinais do processo; alta vence média.
        private sealed class SinaisResumo { public string Maior; public string Texto; }

        /// <summary>
        /// "alta" wins whatever the order of the signals. Only high and medium texts are collected,
        /// joined by newlines. Example: medium "x", low "y", high "z" gives Maior "alta" and Texto
        /// "x\nz".
        /// </summary>
        private static SinaisResumo ResumirSinais(IdentidadeProcesso identidade) {
            string maior = "";
            List<string> textos = null;
            if (identidade != null && identidade.Sinais != null) {
                foreach (var s in identidade.Sinais) {
                    if (s == null) continue;
                    string sev = (s.Severidade ?? "").ToLowerInvariant();
                    if (sev != SeveridadeAlta && sev != SeveridadeMedia) continue;
                    if (sev == SeveridadeAlta) maior = SeveridadeAlta;
                    else if (maior.Length == 0) maior = SeveridadeMedia;
                    if (textos == null) textos = new List<string>();
                    textos.Add(s.Texto ?? "");
                }
            }
            var resultado = new SinaisResumo();
            if (textos == null) { resultado.Maior = ""; resultado.Texto = ""; }
            else { resultado.Maior = maior; resultado.Texto = string.Join("\n", textos.ToArray()); }
            return resultado;
        }

        /// <summary>
        /// Returns null for a null map, a PID of 0 or less, or a PID without an identity.
        /// </summary>
        private static IdentidadeProcesso IdentidadeDe(IDictionary<int, IdentidadeProcesso> identidades, int idProcesso) {
            if (identidades == null || idProcesso <= 0) return null;
            IdentidadeProcesso identidade;
            if (!identidades.TryGetValue(idProcesso, out identidade)) return null;
            return identidade;
        }

        // Domínios da ficha: o que não veio com nome não é distribuído,
        // fica somado à parte.
        private sealed class DominioItem {
            public string Nome;
            public string Fonte;
            public double Bytes;
            public int Ips;
        }

        /// <summary>
        /// TotalDominios counts every distinct domain, including those cut by MaxDominiosFicha.
        /// </summary>
        private sealed class DominiosResumo {
            public List<DominioItem> Dominios;
            public int TotalDominios;
            public int SemNomeDestinos;
            public double SemNomeBytes;
        }

        /// <summary>
        /// Fonte comes from the single largest destination of the domain. MaiorDestino starts at -1
        /// so the first destination always sets it.
        /// </summary>
        private sealed class AcumuladoDominio {
            public string Nome;
            public string Fonte = "";
            public double Bytes;
            public double MaiorDestino = -1d;
            public HashSet<string> Enderecos = new HashSet<string>();
        }

        /// <summary>
        /// Destinations without a domain are not spread over named ones. Their bytes add to
        /// SemNomeBytes, and SemNomeDestinos counts only those that have an address. Named domains
        /// are lowercased, summed, sorted by bytes and capped at MaxDominiosFicha.
        /// </summary>
        private static DominiosResumo DominiosDoPeriodo(UsoProcesso uso, bool sessao) {
            var porNome = new Hashtable(StringComparer.CurrentCultureIgnoreCase);
            double semNome = 0d;
            int destinosSemNome = 0;
            if (uso.Destinos != null) {
                foreach (var d in uso.Destinos) {
                    if (d == null) continue;
                    double bytes = sessao ? d.BytesSessao : d.Bytes60;
                    if (bytes <= 0d) continue;
                    string nome = (d.Dominio ?? "").Trim();
                    if (nome.Length == 0) {
                        semNome += bytes;
                        if (!string.IsNullOrEmpty(d.Endereco)) destinosSemNome++;
                        continue;
                    }
                    string chave = nome.ToLowerInvariant();
                    var atual = (AcumuladoDominio)porNome[chave];
                    if (atual == null) {
                        atual = new AcumuladoDominio();
                        atual.Nome = chave;
                        porNome[chave] = atual;
                    }
                    atual.Bytes += bytes;
                    // The set compares addresses with the default ordinal comparison. A missing
                    // address adds "", which still counts as one IP.
                    atual.Enderecos.Add(d.Endereco ?? "");
                    if (bytes > atual.MaiorDestino) {
                        atual.Fonte = (d.FonteDominio ?? "").Trim().ToLowerInvariant();
                        atual.MaiorDestino = bytes;
                    }
                }
            }
            var itens = new List<object>();
            var valores = new List<double>();
            foreach (var valor in porNome.Values) {
                var a = (AcumuladoDominio)valor;
                itens.Add(a);
                valores.Add(a.Bytes);
            }
            var ordenados = OrdenarDesc(itens, valores);
            int limite = Math.Min(ordenados.Length, MaxDominiosFicha);
            var resultado = new DominiosResumo();
            resultado.Dominios = new List<DominioItem>();
            for (int i = 0; i < limite; i++) {
                var a = (AcumuladoDominio)ordenados[i];
                var item = new DominioItem();
                item.Nome = a.Nome;
                item.Bytes = a.Bytes;
                item.Ips = a.Enderecos.Count;
                item.Fonte = a.Fonte;
                resultado.Dominios.Add(item);
            }
            resultado.TotalDominios = porNome.Count;
            resultado.SemNomeDestinos = destinosSemNome;
            resultado.SemNomeBytes = semNome;
            return resultado;
        }

        // Os domínios de mais bytes da parte, com a contagem dos demais ao fim.
        private static string FormatarDominiosParte(Dictionary<string, double> porNome) {
            // Example: {a:5, b:9, c:5, d:1} gives "b, a, c +1"; equal byte counts are ordered by
            // name.
            if (porNome == null || porNome.Count == 0) return "";
            var ordenados = new List<KeyValuePair<string, double>>(porNome);
            ordenados.Sort(delegate(KeyValuePair<string, double> a, KeyValuePair<string, double> b) {
                int r = CompararDoubleDesc(a.Value, b.Value);
                if (r != 0) return r;
                return string.Compare(a.Key, b.Key, StringComparison.CurrentCultureIgnoreCase);
            });
            int n = Math.Min(ordenados.Count, MaxDominiosParte);
            var nomes = new string[n];
            for (int i = 0; i < n; i++) nomes[i] = ordenados[i].Key;
            string aviso = string.Join(", ", nomes);
            if (ordenados.Count > n) aviso += " +" + (ordenados.Count - n).ToString(Invariante);
            return aviso;
        }

        /// <summary>
        /// Appends the detail rows in a fixed order. History mode reports first/last seen, the
        /// session counters as the period total and the connection count as a peak; otherwise it
        /// shows start time, 60-second and session traffic and active connections. The proxy row
        /// also lists its clients.
        /// </summary>
        private void AdicionarDetalhes(LinhaServico linha, UsoProcesso uso, ClasseServico classe,
                List<PortaPeriodo> portas, List<DestinoPeriodo> destinos,
                bool peloProxy, bool temHttp, Captura captura, int pidProxy,
                bool sessao, bool historico) {
            var info = uso.Info ?? InfoVazio;
            string servicosComCampo = "";
            if (uso.Servicos != null) {
                var lista = NomesDeServicos(uso);
                servicosComCampo = string.Join(", ", lista.ToArray());
            }
            // Rows appear in the order of these calls. Any row whose value is empty or whitespace
            // is dropped inside Detalhe.
            Detalhe(linha, "Executável", info.Caminho ?? "", "", "");
            Detalhe(linha, "Empresa", info.Empresa ?? "", "", "");
            Detalhe(linha, "PID", uso.Pid > 0 ? uso.Pid.ToString(Invariante) : "", "", "");
            Detalhe(linha, "Serviços do Windows", servicosComCampo, "", "");
            Detalhe(linha, "Tipo", classe.Nome, "", "");
            // The last argument is a style key: "ok" for the proxy route, "aviso" for the HTTP
            // warning, "mudo" for the empty client list, "" otherwise.
            if (peloProxy) Detalhe(linha, "Rota", textoRotaProxy, "", "ok");
            else Detalhe(linha, "Rota", TextoRotaDireto, "", "");
            if (historico) {
                Detalhe(linha, "Primeiro registro", uso.PrimeiroVisto.ToString(FormatoDataHistorico, CulturaPtBr), "", "");
                Detalhe(linha, "Último registro", uso.UltimoVisto.ToString(FormatoDataHistorico, CulturaPtBr), "", "");
                Detalhe(linha, RotuloTrafegoHistorico,
                    FormatarBytes(uso.RxSessao) + " / " + FormatarBytes(uso.TxSessao), "", "");
                Detalhe(linha, "Pico de conexões", uso.Conexoes.ToString(Invariante), "", "");
            } else {
                Detalhe(linha, "Ativo desde", uso.PrimeiroVisto.ToString(FormatoHoraDetalhe, CulturaPtBr), "", "");
                Detalhe(linha, RotuloTrafego60s, FormatarBytes(uso.Rx60) + " / " + FormatarBytes(uso.Tx60), "", "");
                Detalhe(linha, RotuloTrafegoSessao, FormatarBytes(uso.RxSessao) + " / " + FormatarBytes(uso.TxSessao), "", "");
                Detalhe(linha, "Conexões ativas", uso.Conexoes.ToString(Invariante), "", "");
            }
            Detalhe(linha, "Endereçamento", uso.Ipv6 ? "IPv4 e IPv6" : "IPv4", "", "");

            string portasCampo = "";
            if (portas.Count > 0) {
                var linhasPorta = new string[portas.Count];
                for (int i = 0; i < linhasPorta.Length; i++) linhasPorta[i] = portas[i].Linha;
                portasCampo = string.Join("\n", linhasPorta);
            }
            Detalhe(linha, "Portas", portasCampo, "", "");

            if (destinos.Count > 0) {
                var claros = new string[destinos.Count];
                var ocultos = new string[destinos.Count];
                for (int i = 0; i < claros.Length; i++) {
                    claros[i] = destinos[i].Claro;
                    ocultos[i] = destinos[i].Mascarado;
                }
                // Only the destinations row carries a masked alternative; every other row passes
                // an empty masked value.
                Detalhe(linha, "Destinos principais", string.Join("\n", claros), string.Join("\n", ocultos), "");
            }
            if (temHttp) Detalhe(linha, "Atenção", TextoAvisoHttp, "", "aviso");
            if (peloProxy) {
                var clientes = LinhasClientesProxy(captura, pidProxy, sessao);
                if (clientes.Count > 0) Detalhe(linha, "Quem usa o proxy", string.Join("\n", clientes.ToArray()), "", "");
                else Detalhe(linha, "Quem usa o proxy", TextoSemClientesProxy, "", "mudo");
            }
        }

        /// <summary>
        /// Values that are null, empty or only whitespace add no row, so information that did not
        /// arrive is simply not shown.
        /// </summary>
        private static void Detalhe(LinhaServico linha, string rotulo, string valor, string mascarado, string cor) {
            if (string.IsNullOrWhiteSpace(valor)) return;
            linha.AdicionarDetalhe(new LinhaAdaptador(rotulo, valor, mascarado, cor));
        }
    }
}
