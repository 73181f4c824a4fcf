using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SellaTro.Host;
using SellaTro.Licenca;
using Xunit;

namespace SellaTro.Testes
{
    // A licença na bandeja: teste no painel, trava do monitor e a janela contra o servidor substituto.
    public class TestesLicencaBandeja
    {
        /// <summary>
        /// Climbs five folders up from the test output folder to reach the stubs.
        /// </summary>
        public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        private static string Botao(BandejaRede b)
        {
            return b.Painel.BotaoLicenca.Text;
        }

        [Fact]
        public void TesteNoPainelEVencidoNaoLigaOMonitor()
        {
            Apoio.NovoEstado();
            using (var b = new BandejaRede())
                Assert.Equal("Teste · 14 dias", Botao(b));

            Apoio.NovoEstado();
            // Data whose first run and latest date seen are both 15 days ago is already past the
            // trial.
            long quinzeDias = ClienteLicenca.AgoraUnix() - 15 * 86400;
            new ArmazemLicenca(BandejaRede.ArquivoLicenca()).Gravar(new DadosLicenca { PrimeiraExecucao = quinzeDias, MaiorDataVista = quinzeDias });
            using (var b = new BandejaRede())
            {
                Assert.Equal("Licença vencida", Botao(b));
                Assert.Equal(EstiloBotao.Alerta, b.Painel.BotaoLicenca.Estilo);
                b.LigarMonitor();
                Assert.False(b.Monitor.Ativo);
                Assert.Equal("falha", b.Painel.Faixa.Estado);
                Assert.True(b.Painel.AlertaVisivel);
                // With the license expired, the probe lists no "monitor" item.
                b.Sondar(true);
                Assert.Equal("Licença necessária", b.Painel.Faixa.Titulo);
                Assert.DoesNotContain(b.Sonda.Lista(), a => a.Chave == "monitor");
            }
        }

        [Fact]
        public void TesteQueVenceComABandejaRodandoDesligaOMonitorNoTiqueDaLicenca()
        {
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                b.LigarMonitor();
                Assert.True(b.Monitor.Ativo);
                // The clock runs 15 days ahead.
                b.Licenca = new ClienteLicenca(new TransporteHttps("1.0.0"), new ArmazemLicenca(BandejaRede.ArquivoLicenca()),
                    ChavesConhecidas.Producao(), "1.0.0", () => "dev", () => ClienteLicenca.AgoraUnix() + 15 * 86400, null);
                // 3599 puts the next tick at 3600, one hour of one-second ticks, when the license
                // is checked.
                typeof(BandejaRede).GetField("tiquesLicenca", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(b, 3599);
                b.Tique();
                Assert.False(b.Monitor.Ativo);
                Assert.Equal("Licença necessária", b.Painel.Faixa.Titulo);
                Assert.True(b.Painel.AlertaVisivel);
                Assert.Equal("Licença vencida", Botao(b));
            }
        }

        [Fact]
        public void AtivarNaJanelaChegaAoServidorEMostraARecusa()
        {
            Apoio.NovoEstado();
            // Starts the stub server on port 18781.
            var servidor = Process.Start(new ProcessStartInfo("/usr/bin/python3", Path.Combine(Raiz, "stubs/servidor.py") + " 18781") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // Its first output line is read as the signal that it is listening. It is killed
                // in finally.
                servidor.StandardOutput.ReadLine();
                Environment.SetEnvironmentVariable(TransporteHttps.VariavelUrl, "http://127.0.0.1:18781");
                using (var b = new BandejaRede())
                {
                    b.Painel.Show();
                    b.AbrirLicenca();
                    var j = Application.OpenForms.OfType<JanelaLicenca>().Single();
                    j.CaixaChave.Text = TestesLicenca.ChaveBemFormada();
                    Apoio.Clicar(j.BotaoAtivar);
                    // Activation runs asynchronously. It has finished once the window is no longer
                    // busy and shows feedback.
                    Assert.True(Apoio.Esperar(() => { Application.DoEvents(); return !j.Ocupado && j.TextoFeedback.Length > 0; }));
                    Assert.Equal("Chave não reconhecida pelo servidor de licenças.", j.TextoFeedback);
                    // After a refusal the key stays in the box and the trial is untouched.
                    Assert.NotEmpty(j.CaixaChave.Text);
                    Assert.Equal(EstadoLicenca.Teste, b.Situacao.Estado);
                    Assert.Equal("Teste · 14 dias", Botao(b));
                    j.Close();
                }
            }
            finally
            {
                servidor.Kill();
            }
        }
    }
}
