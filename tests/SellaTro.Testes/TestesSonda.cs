using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SellaTro.Host;
using Xunit;

namespace SellaTro.Testes
{
    // A sonda da bandeja: vazamento do Firefox pela Ethernet, reconhecimento e placa ausente.
    public class TestesSonda
    {
        [Fact]
        public void VazamentoDoFirefoxDaUmAlertaCriticoSoEUmInfoQuandoPara()
        {
            string falso = Path.Combine(Apoio.PastaTemporaria(), "firefox");
            File.Copy("/bin/sleep", falso);
            Process.Start("chmod", "+x " + falso).WaitForExit();
            using (var firefox = Process.Start(falso, "30"))
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                b.LigarMonitor();
                // TCP traffic for the fake firefox, sent from the Ethernet address.
                b.Monitor.Registrar(10, TestesMonitor.CargaTcp(firefox.Id, 5000, BandejaRede.Ipv4(b.PlacaEthernet), "8.8.8.8", 50000, 443));
                Assert.True(Apoio.Esperar(() => { b.Tique(); return b.UltimaCaptura.Ethernet.Any(u => u.Info != null && u.Info.Nome == "firefox"); }, 5000));
                b.Sondar(false);
                // The probe runs twice and the next assert expects a single alert, so a repeated
                // probe must not duplicate it.
                b.Sondar(false);
                Assert.Single(b.Sonda.Lista(), a => a.Chave == "firefox-ethernet");
                Assert.Equal(1, b.Sonda.PendentesCriticos);
                Assert.Equal("falha", b.Painel.Faixa.Estado);
                Assert.True(b.Painel.Cabecalho.BotaoSonda.Critico);

                // Sixty-one captures with no new traffic. The test relies on this being enough for
                // the firefox traffic to stop counting, after which the alert drops to Info.
                for (int i = 0; i < 61; i++) b.Monitor.Capturar();
                b.Tique();
                b.Sondar(false);
                Assert.Contains(b.Sonda.Lista(), a => a.Chave == "firefox-ethernet" && a.Nivel == AlertaSonda.Info);
                Assert.NotEqual("falha", b.Painel.Faixa.Estado);

                b.Painel.Show();
                // AbrirSonda is private and invoked by name. Renaming it fails at run time.
                typeof(BandejaRede).GetMethod("AbrirSonda", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, null);
                var janela = Application.OpenForms.OfType<JanelaSonda>().Single();
                Apoio.Clicar(janela.BotaoReconhecer);
                Assert.Equal(0, b.Sonda.PendentesCriticos);
                Assert.Equal(0, b.Painel.Cabecalho.BotaoSonda.Pendentes);
                janela.Close();
                firefox.Kill();
            }
        }

        [Fact]
        public void WifiNumaRedeNaoPermitidaEhCriticoAteSerPermitidaEOutrosProgramasNoWifiSaoAviso()
        {
            using (var b = Apoio.BandejaCom("eth0", "lo"))
            {
                // Only an unrelated network is allowed, so the current Wi-Fi network is not
                // permitted.
                b.DefinirPref("redesPermitidas", new Dictionary<string, string> { { "outra-rede", "Rede do gateway 10.0.x.x" } });
                b.LigarMonitor();
                // The test process's own traffic on Wi-Fi is what raises the outros-wifi warning.
                b.Monitor.Registrar(10, TestesMonitor.CargaTcp(Process.GetCurrentProcess().Id, 5000, BandejaRede.Ipv4(b.PlacaWifi), "8.8.8.8", 50000, 443));
                Assert.True(Apoio.Esperar(() => { b.Tique(); return b.UltimaCaptura.Wifi.Any(u => u.Info != null && u.Info.Nome.Length > 0); }, 5000));
                b.Sondar(false);
                Assert.Equal(AlertaSonda.Critico, b.Sonda.Lista().Single(a => a.Chave == "rede-wifi").Nivel);
                Assert.Equal(AlertaSonda.Aviso, b.Sonda.Lista().Single(a => a.Chave == "outros-wifi").Nivel);
                Assert.Equal("falha", b.Painel.Faixa.Estado);

                Assert.True(b.PermitirRedeAtual());
                b.Sondar(false);
                Assert.Contains(b.Sonda.Lista(), a => a.Chave == "rede-wifi" && a.Nivel == AlertaSonda.Info);
                // Once the network is permitted, the remaining outros-wifi warning keeps the strip
                // at "aviso".
                Assert.Equal("aviso", b.Painel.Faixa.Estado);
            }
        }

        [Fact]
        public void PlacaAusenteDaAviso()
        {
            using (var b = Apoio.BandejaCom("nao-existe", "eth0"))
            {
                b.Sondar(true);
                var alerta = b.Sonda.Lista().Single(a => a.Chave == "placa-wifi");
                Assert.Equal(AlertaSonda.Aviso, alerta.Nivel);
                // The header button must show the same pending count as the probe.
                Assert.Equal(b.Sonda.Pendentes, b.Painel.Cabecalho.BotaoSonda.Pendentes);
            }
        }
    }
}
