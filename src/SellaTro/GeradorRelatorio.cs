using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using SellaTro.Geo;
using SellaTro.Modelo;
using SellaTro.Monitor;

namespace SellaTro
{
    /// <summary>
    /// Gera o relatório de rede: um HTML autocontido (gráficos em PNG embutidos) com tráfego,
    /// programas, destinos, redes e eventos do período, e o PDF impresso dele por um navegador da
    /// família Chromium em modo headless. Sem navegador, ou se a impressão falhar, fica só o HTML.
    /// </summary>
    public class GeradorRelatorio
    {
        public const string ArquivoHtml = "sellatro-relatorio-{0}.html";
        public const int EsperaPdfMs = 90000;
        private const int MaxDestinos = 25;
        private const int MaxEventos = 2000;
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        public string Periodo = "7d";
        public bool IpsCompletos;
        public string Pasta = "";
        public ArmazemHistorico Historico;
        public ModeloServicos Modelo;
        public BaseGeo Base;
        public string ArquivoEventos = "";
        public string NomeWifi = "", NomeEthernet = "";
        public List<string> Redes = new List<string>();
        private string textoPeriodo = "";

        public string CaminhoHtml { get; private set; }
        public string CaminhoPdf { get; private set; }
        public string ErroPdf { get; private set; }

        /// <summary>
        /// "24h", "7d" and "30d" count back from agoraUtc. Any other value means the whole history:
        /// from the oldest record when the summary reports at least one day, else 365 days back,
        /// which also covers a null historico.
        /// </summary>
        public static DateTime Inicio(string periodo, DateTime agoraUtc, ArmazemHistorico historico)
        {
            switch (periodo)
            {
                case "24h": return agoraUtc.AddHours(-24);
                case "7d": return agoraUtc.AddDays(-7);
                case "30d": return agoraUtc.AddDays(-30);
                default:
                    ResumoHistorico r = historico == null ? null : historico.Resumo();
                    return r != null && r.Dias > 0 ? r.MaisAntigoUtc : agoraUtc.AddDays(-365);
            }
        }

        /// <summary>
        /// Masks unless IpsCompletos is set, and null becomes "". When the mask comes back empty
        /// the address is shown as given.
        /// </summary>
        private string Ip(string ip)
        {
            if (IpsCompletos || string.IsNullOrEmpty(ip)) return ip ?? "";
            string m = ModeloServicos.MascararEndereco(ip);
            return m.Length > 0 ? m : ip;
        }

        /// <summary>
        /// "&amp;" must be replaced first, or the entities made by the later replaces would be
        /// escaped again ("&lt;" would end as "&amp;amp;lt;"). Single quotes are left alone, so use
        /// the result only in text and in double-quoted attributes.
        /// </summary>
        private static string H(string s)
        {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        // progresso(percentual, etapa); cancelado() encerra entre as etapas com OperationCanceledException.
        public void Gerar(Action<int, string> progresso, Func<bool> cancelado)
        {
            // One UtcNow for both ends, so the header, the history query and the event filter
            // share the same window.
            DateTime agora = DateTime.UtcNow, de = Inicio(Periodo, agora, Historico);
            textoPeriodo = de.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr) + " a " + agora.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr);
            // Cancellation is checked only here, before each reported step. A step already running
            // goes on to its end.
            Action<int, string> passo = (p, t) =>
            {
                if (cancelado()) throw new OperationCanceledException();
                progresso(p, t);
            };
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><title>Sellatro · Relatório de rede</title><style>")
                .Append("body{font-family:'Segoe UI',sans-serif;background:#111418;color:#e6e9ed;margin:32px}h1{font-size:22px}h2{font-size:16px;margin-top:28px;border-bottom:1px solid #2a3038;padding-bottom:4px}")
                .Append("table{border-collapse:collapse;width:100%;font-size:12px}td,th{padding:4px 6px;border-bottom:1px solid #242a31;text-align:left}th{color:#a3abb5}")
                .Append(".n{text-align:right;font-family:Consolas,monospace}.m{color:#a3abb5}.falha{color:#f87171}img{max-width:100%}@media print{body{margin:12px}}</style></head><body>")
                .Append("<h1>Sellatro · Relatório de rede</h1><p class=\"m\">")
                .Append(H(textoPeriodo + " · gerado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr) + " · " + (IpsCompletos ? "endereços completos" : "endereços mascarados")))
                .Append("</p>");

            passo(5, "Lendo o histórico…");
            Captura captura = Historico == null ? null : Historico.Consultar(de, agora);
            // With no usage rows on either card, traffic, programs and destinations are left out
            // altogether.
            bool temHistorico = captura != null && captura.Wifi.Length + captura.Ethernet.Length > 0;
            if (temHistorico)
            {
                passo(20, "Desenhando o tráfego…");
                Trafego(html, de, agora);
                passo(45, "Somando os programas…");
                Programas(html, captura);
                passo(60, "Localizando os destinos…");
                Destinos(html, captura);
            }
            else
            {
                html.Append("<p class=\"m\">Sem histórico gravado no período: o relatório traz só eventos e redes.</p>");
            }
            passo(70, "Listando redes e eventos…");
            html.Append("<h2>Redes</h2><table>");
            foreach (string r in Redes) html.Append("<tr><td>").Append(H(r)).Append("</td></tr>");
            html.Append("</table>");
            Eventos(html, de, agora);
            html.Append("</body></html>");

            // Pasta must be a non-empty path. The folder is created when it is missing.
            Directory.CreateDirectory(Pasta);
            // The name is stamped to the second, so two reports made in the same second write the
            // same file.
            CaminhoHtml = Path.Combine(Pasta, string.Format(ArquivoHtml, DateTime.Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture)));
            // UTF-8 without a byte order mark, matching the charset declared in the head.
            File.WriteAllText(CaminhoHtml, html.ToString(), new UTF8Encoding(false));
            passo(80, "Imprimindo o PDF…");
            string erro;
            // A PDF failure is not an error here: CaminhoPdf is "", ErroPdf says why, and the HTML
            // stays.
            CaminhoPdf = ImprimirPdf(CaminhoHtml, out erro);
            ErroPdf = erro;
            // Called directly, not through passo, so a cancel after printing doesn't throw away a
            // finished report.
            progresso(100, "Pronto");
        }

        private void Trafego(StringBuilder html, DateTime de, DateTime ate)
        {
            // The bucket count is fixed whatever the period, so 24 hours and 30 days get the same
            // chart density.
            const int baldes = 120;
            SerieHistorico s = Historico.Serie(de, ate, baldes);
            html.Append("<h2>Tráfego</h2><table><tr><th>Placa</th><th class=\"n\">Recebido</th><th class=\"n\">Enviado</th></tr>");
            // Summing the buckets gives the period totals in bytes.
            Linha(html, "Wi-Fi pessoal · " + NomeWifi, s.WifiRx.Sum(), s.WifiTx.Sum());
            Linha(html, "Ethernet da empresa · " + NomeEthernet, s.EthernetRx.Sum(), s.EthernetTx.Sum());
            html.Append("</table>");
            Grafico(html, "Wi-Fi pessoal", s, s.WifiRx, s.WifiTx, Tema.Verde);
            Grafico(html, "Ethernet da empresa", s, s.EthernetRx, s.EthernetTx, Tema.Azul);
        }

        private static void Linha(StringBuilder html, string nome, double rx, double tx)
        {
            html.Append("<tr><td>").Append(H(nome)).Append("</td><td class=\"n\">").Append(H(Formato.Bytes(rx)))
                .Append("</td><td class=\"n\">").Append(H(Formato.Bytes(tx))).Append("</td></tr>");
        }

        // Gráfico do período pelo próprio GraficoFluxo, em PNG embutido.
        private void Grafico(StringBuilder html, string titulo, SerieHistorico s, double[] rx, double[] tx, Color cor)
        {
            // Buckets hold bytes and the chart plots bytes per second: 600000 bytes in a 300 s
            // bucket becomes 2000. Math.Max keeps a zero bucket length from dividing by zero.
            var serie = new SeriePeriodo { InicioLocal = s.InicioUtc.ToLocalTime(), SegundosPorBalde = Math.Max(1, s.SegundosPorBalde), Rotulo = textoPeriodo,
                Rx = rx.Select(v => (float)(v / Math.Max(1, s.SegundosPorBalde))).ToArray(), Tx = tx.Select(v => (float)(v / Math.Max(1, s.SegundosPorBalde))).ToArray() };
            using (var g = new GraficoFluxo { Cor = cor, Size = new Size(Tema.D(900), Tema.D(ImagemBloco.AlturaMinimaGraficoLogica)) })
            {
                g.DefinirPeriodo(serie);
                Imagem(html, titulo, serie.Rotulo, g);
            }
        }

        private void Imagem(StringBuilder html, string titulo, string periodo, GraficoFluxo g)
        {
            using (Bitmap corpo = ImagemBloco.Renderizar(g))
            using (Bitmap img = ImagemBloco.Compor(titulo, ImagemBloco.LinhaContexto(titulo, periodo, "", DateTime.Now, IpsCompletos), corpo))
            using (var m = new MemoryStream())
            {
                img.Save(m, ImageFormat.Png);
                // The PNG goes in as a data URI so the HTML needs no side files. Base64 makes it
                // about a third larger.
                html.Append("<p><img alt=\"").Append(H(titulo)).Append("\" src=\"data:image/png;base64,").Append(Convert.ToBase64String(m.ToArray())).Append("\"></p>");
            }
        }

        private void Programas(StringBuilder html, Captura captura)
        {
            html.Append("<h2>Programas</h2>");
            foreach (string placa in new[] { ModeloServicos.PlacaWifi, ModeloServicos.PlacaEthernet })
            {
                VisaoServicos v = Modelo.CalcularServicos(captura, placa, ModeloServicos.PeriodoHistorico, null);
                html.Append("<h3>").Append(placa == ModeloServicos.PlacaWifi ? "Wi-Fi pessoal" : "Ethernet da empresa").Append("</h3>");
                if (v.Linhas.Count == 0) { html.Append("<p class=\"m\">Nenhum programa no período.</p>"); continue; }
                html.Append("<table><tr><th>Programa</th><th>Tipo</th><th>Rota</th><th>Portas</th><th class=\"n\">Recebido</th><th class=\"n\">Enviado</th></tr>");
                foreach (LinhaServico l in v.Linhas)
                    html.Append("<tr><td>").Append(H(l.Nome)).Append("<br><span class=\"m\">").Append(H(l.Sub)).Append("</span></td><td>").Append(H(l.Categoria))
                        .Append("</td><td>").Append(H(l.Rota)).Append("</td><td>").Append(H(l.Portas)).Append("</td><td class=\"n\">").Append(H(Formato.Bytes(l.Rx)))
                        .Append("</td><td class=\"n\">").Append(H(Formato.Bytes(l.Tx))).Append("</td></tr>");
                html.Append("</table>");
            }
        }

        private void Destinos(StringBuilder html, Captura captura)
        {
            var porEndereco = new Dictionary<string, long>();
            var dominios = new Dictionary<string, string>();
            // Both cards are merged by address and empty addresses are skipped. For an address
            // seen with several domains, the last non-empty one wins.
            foreach (UsoDestino d in captura.Wifi.Concat(captura.Ethernet).SelectMany(u => u.Destinos))
            {
                if (string.IsNullOrEmpty(d.Endereco)) continue;
                long b;
                porEndereco.TryGetValue(d.Endereco, out b);
                porEndereco[d.Endereco] = b + d.BytesSessao;
                if (!string.IsNullOrEmpty(d.Dominio)) dominios[d.Endereco] = d.Dominio;
            }
            html.Append("<h2>Destinos</h2><table><tr><th>Endereço</th><th>Domínio</th><th>Lugar</th><th class=\"n\">Bytes</th></tr>");
            // Only the 25 addresses with the most bytes are listed.
            foreach (var par in porEndereco.OrderByDescending(p => p.Value).Take(MaxDestinos))
            {
                LocalIp l = Base == null ? null : Base.Localizar(par.Key);
                // City, then country name, falling back to the country code. Cidade and NomePais
                // must not be null.
                string lugar = l == null ? (Base == null ? "sem base de localização" : "não localizado")
                    : (l.Cidade.Length > 0 ? l.Cidade + ", " : "") + (l.NomePais.Length > 0 ? l.NomePais : l.Pais);
                string dominio;
                dominios.TryGetValue(par.Key, out dominio);
                // Only the address is masked. The domain is written as recorded.
                html.Append("<tr><td>").Append(H(Ip(par.Key))).Append("</td><td>").Append(H(dominio)).Append("</td><td>").Append(H(lugar))
                    .Append("</td><td class=\"n\">").Append(H(Formato.Bytes(par.Value))).Append("</td></tr>");
            }
            html.Append("</table>");
        }

        private void Eventos(StringBuilder html, DateTime deUtc, DateTime ateUtc)
        {
            html.Append("<h2>Eventos</h2>");
            var linhas = new List<string>();
            if (File.Exists(ArquivoEventos))
            {
                var json = new JavaScriptSerializer();
                // One JSON object per line. Lines that don't parse, lack ts, nivel, origem or
                // texto, or carry another ts format are skipped.
                foreach (string bruta in File.ReadLines(ArquivoEventos))
                {
                    try
                    {
                        var d = json.Deserialize<Dictionary<string, object>>(bruta);
                        DateTime hora;
                        // ts must be given exactly to the millisecond, and it is read as local
                        // time.
                        if (!DateTime.TryParseExact(Convert.ToString(d["ts"], CultureInfo.InvariantCulture), "yyyy-MM-ddTHH:mm:ss.fff",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out hora)) continue;
                        // Compared in UTC against the window, both ends inclusive.
                        if (hora.ToUniversalTime() < deUtc || hora.ToUniversalTime() > ateUtc) continue;
                        string nivel = Convert.ToString(d["nivel"], CultureInfo.InvariantCulture);
                        linhas.Add("<tr" + (nivel == "FALHA" ? " class=\"falha\"" : "") + "><td>" + H(hora.ToString("dd/MM HH:mm:ss", PtBr)) + "</td><td>" + H(nivel) +
                            "</td><td>" + H(Convert.ToString(d["origem"], CultureInfo.InvariantCulture)) + "</td><td>" + H(Convert.ToString(d["texto"], CultureInfo.InvariantCulture)) + "</td></tr>");
                    }
                    catch (Exception erro) when (erro is ArgumentException || erro is InvalidOperationException || erro is KeyNotFoundException)
                    {
                    }
                }
            }
            if (linhas.Count == 0) { html.Append("<p class=\"m\">Nenhum evento no período.</p>"); return; }
            html.Append("<table><tr><th>Hora</th><th>Nível</th><th>Origem</th><th>Texto</th></tr>");
            // Keeps the last 2000 rows in file order: with 2500 matches, the first 500 are
            // dropped.
            foreach (string l in linhas.Skip(Math.Max(0, linhas.Count - MaxEventos))) html.Append(l);
            html.Append("</table>");
        }

        // Edge ou Chrome no Windows; chromium no Linux (pelo PATH).
        public static string Navegador()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows, Program Files (x86) is searched before Program Files, and Edge
                // before Chrome. The first file found wins, and an empty special folder is
                // skipped.
                foreach (string raiz in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
                    foreach (string rel in new[] { @"Microsoft\Edge\Application\msedge.exe", @"Google\Chrome\Application\chrome.exe" })
                        if (raiz.Length > 0 && File.Exists(Path.Combine(raiz, rel))) return Path.Combine(raiz, rel);
                return "";
            }
            // Elsewhere, PATH directories are searched in order, and within each one chromium,
            // then chromium-browser, then google-chrome. Only existence is checked.
            foreach (string pasta in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'))
                foreach (string nome in new[] { "chromium", "chromium-browser", "google-chrome" })
                    if (pasta.Length > 0 && File.Exists(Path.Combine(pasta, nome))) return Path.Combine(pasta, nome);
            return "";
        }

        public static string ImprimirPdf(string html, out string erro)
        {
            erro = "";
            string navegador = Navegador();
            if (navegador.Length == 0)
            {
                erro = "Nenhum navegador Chromium (Edge, Chrome ou chromium) foi encontrado para imprimir o PDF.";
                return "";
            }
            // The PDF lands next to the HTML with the same name.
            string pdf = Path.ChangeExtension(html, ".pdf");
            // A fresh profile for each run, so it is never shared with a browser already open or
            // with another print. It is removed in finally.
            string perfil = Path.Combine(Path.GetTempPath(), "sellatro-pdf-" + Guid.NewGuid().ToString("N"));
            // Chromium won't start as root without --no-sandbox.
            bool root = !RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && Environment.UserName == "root";
            // new Uri needs an absolute path. AbsoluteUri percent-encodes spaces and other
            // characters for the file URL.
            string args = "--headless --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync" +
                (root ? " --no-sandbox" : "") + " --user-data-dir=\"" + perfil + "\" --no-pdf-header-footer --print-to-pdf=\"" + pdf + "\" \"" + new Uri(html).AbsoluteUri + "\"";
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(navegador, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true }))
                {
                    // stderr is redirected and drained in the background so a full pipe can't
                    // stall the browser. The lines are discarded.
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginErrorReadLine();
                    // On timeout the process is killed and no PDF is reported, even if a partial
                    // file exists.
                    if (!p.WaitForExit(EsperaPdfMs)) { p.Kill(); erro = "O navegador não terminou de imprimir o PDF a tempo."; return ""; }
                }
                // Success is judged by the file starting with "%PDF", not by the exit code.
                byte[] cabeca = File.Exists(pdf) ? File.ReadAllBytes(pdf).Take(4).ToArray() : new byte[0];
                if (Encoding.ASCII.GetString(cabeca) != "%PDF") { erro = "O navegador não gerou o PDF."; return ""; }
                return pdf;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is IOException || e is InvalidOperationException)
            {
                erro = "Falha ao imprimir o PDF: " + e.Message;
                return "";
            }
            finally
            {
                // Best effort only: a browser that was just killed may still hold files in the
                // profile.
                try { Directory.Delete(perfil, true); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
        }
    }
}
