using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SellaTro.Host;
using SellaTro.Monitor;
using Xunit;

namespace SellaTro.Testes
{
    // Relatório pela janela: com histórico (HTML e PDF), sem histórico, e sem navegador.
    public class TestesRelatorio
    {
        private static string Gerar(BandejaRede b, string periodo, bool ips)
        {
            string pasta = Apoio.PastaTemporaria();
            var j = b.AbrirRelatorio();
            j.Pasta = pasta;
            j.Periodo = periodo;
            j.IpsCompletos = ips;
            // Keeps the finished report from opening a viewer during the run.
            j.AbrirAoConcluir = false;
            Apoio.Clicar(j.BotaoGerar);
            // DoEvents pumps the window's messages while waiting, so the end of generation can
            // reach it. PDF generation gets up to 120 s.
            Assert.True(Apoio.Esperar(() => { Application.DoEvents(); return !j.Gerando; }, 120000));
            Assert.Equal(EstadoRelatorio.Concluido, j.Estado);
            j.Close();
            return pasta;
        }

        [Fact]
        public void ComHistoricoTrazProgramasETrafegoMascaradoEPdf()
        {
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                b.Painel.Show();
                // The panel shows IPs, but the report is generated with ips false. The asserts
                // below show that the report's option, not the panel's, decides masking.
                b.Painel.IpsVisiveis = true;
                IntervaloHistorico i;
                using (var m = TestesMonitor.MonitorComTrafego()) i = m.DrenarIntervalo();
                // Moved two days back so the interval falls inside the "7d" period.
                i.InicioUtc = DateTime.UtcNow.AddDays(-2);
                i.Segundos = 60;
                b.Historico.Gravar(i);
                string pasta = Gerar(b, "7d", false);
                string html = File.ReadAllText(Directory.GetFiles(pasta, "*.html").Single());
                Assert.Contains("<h2>Programas</h2>", html);
                Assert.Contains("data:image/png;base64,", html);
                Assert.Contains("8.8.x.x", html);
                Assert.DoesNotContain(">8.8.8.8<", html);
                string ip = BandejaRede.Ipv4(b.PlacaEthernet);
                Assert.Contains("eth0 · " + SellaTro.Modelo.ModeloServicos.MascararEndereco(ip), html);
                Assert.DoesNotContain(ip, html);
                // A PDF begins with "%PDF", so reading the first four characters is enough.
                Assert.Equal("%PDF", new string(File.ReadAllText(Directory.GetFiles(pasta, "*.pdf").Single()).Take(4).ToArray()));
            }
        }

        [Fact]
        public void SemHistoricoSoEventosERedesESemNavegadorSoHtml()
        {
            // Fresh state, so no history has been recorded.
            Apoio.NovoEstado();
            string caminho = Environment.GetEnvironmentVariable("PATH");
            using (var b = new BandejaRede())
            {
                b.Painel.Show();
                b.Registrar("FALHA", "teste", "um evento do período");
                // An empty PATH leaves no browser to find, so the PDF is skipped and an event is
                // logged instead. PATH is process-wide, hence the restore in finally.
                Environment.SetEnvironmentVariable("PATH", "");
                try
                {
                    string pasta = Gerar(b, "24h", true);
                    string html = File.ReadAllText(Directory.GetFiles(pasta, "*.html").Single());
                    Assert.Contains("Sem histórico gravado", html);
                    Assert.DoesNotContain("<h2>Programas</h2>", html);
                    Assert.Contains("um evento do período", html);
                    Assert.Contains("<h2>Redes</h2>", html);
                    Assert.Empty(Directory.GetFiles(pasta, "*.pdf"));
                    Assert.Contains("sem PDF: Nenhum navegador", File.ReadAllText(Path.Combine(Comum.PastaDoEstado(), "eventos.jsonl")));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", caminho);
                }
            }
        }
    }
}
