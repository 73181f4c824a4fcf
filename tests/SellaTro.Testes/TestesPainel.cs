using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using SellaTro.Host;
using Xunit;

namespace SellaTro.Testes
{
    // O painel principal ligado pela bandeja: placas, tráfego, cartões das rotas, monitor e botões.
    public class TestesPainel
    {
        private static string Campo(CartaoRota c, string nome)
        {
            // The private field is read by name. Renaming it in CartaoRota makes GetField return
            // null, and this fails at run time rather than compile time.
            return (string)typeof(CartaoRota).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
        }

        [Fact]
        public void CartaoDeTrafegoSegueAPlacaEscolhida()
        {
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                // The first tick sets a baseline, so the second tick can measure the loopback
                // traffic in between.
                b.Tique();
                var srv = new HttpListener();
                srv.Prefixes.Add("http://127.0.0.1:18765/");
                srv.Start();
                // Answers exactly one request, which is enough for the single download below.
                srv.BeginGetContext(r => { var c = srv.EndGetContext(r); c.Response.Close(); }, null);
                using (var wc = new WebClient()) wc.DownloadString("http://127.0.0.1:18765/");
                srv.Stop();
                // Leaves a gap between the two ticks so the traffic falls inside a measurable
                // interval.
                System.Threading.Thread.Sleep(300);
                b.Tique();
                Assert.True(b.Trafego.TaxaWifi > 0);
                // "lo" was passed as the Wi-Fi card, so the loopback traffic is expected on the
                // Wi-Fi side.
                Assert.Equal("lo", b.Trafego.AliasWifi);
                var serie = (float[])typeof(CartaoFluxo).GetField("serie", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b.Painel.FluxoWifi);
                Assert.True(serie.Last() > 0);
            }
        }

        [Fact]
        public void CartoesDasRotasMascaramOIpAteOOlhoMostrar()
        {
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                Assert.Equal("127.0.x.x", Campo(b.Painel.CartaoFirefox, "ip"));
                Assert.Equal(BandejaRede.EnderecoProxy, Campo(b.Painel.CartaoFirefox, "valor2"));
                b.Painel.IpsVisiveis = true;
                b.AtualizarCartoes();
                Assert.Equal("127.0.0.1", Campo(b.Painel.CartaoFirefox, "ip"));
                Assert.Equal(BandejaRede.Ipv4(b.PlacaEthernet), Campo(b.Painel.CartaoChrome, "ip"));
            }
        }

        [Fact]
        public void KillEncerraOsProcessosFirefox()
        {
            string pasta = Apoio.PastaTemporaria();
            string falso = Path.Combine(pasta, "firefox");
            // A copy of sleep named firefox, so a lookup by process name finds it without a real
            // browser.
            File.Copy("/bin/sleep", falso);
            Process.Start("chmod", "+x " + falso).WaitForExit();
            using (var p = Process.Start(falso, "60"))
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                Assert.True(Apoio.Esperar(() => Process.GetProcessesByName("firefox").Length > 0, 5000));
                // The count of processes ended. It is 0 on the second call because the fake has
                // already exited.
                Assert.Equal(1, b.EncerrarFirefox());
                Assert.True(p.WaitForExit(5000));
                Assert.Equal(0, b.EncerrarFirefox());
            }
        }
        [Fact]
        public void FaixaDesligaEReligaOMonitor()
        {
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                b.LigarMonitor();
                Assert.True(b.Monitor.Ativo);
                Assert.Equal("ok", b.Painel.Faixa.Estado);
                b.DesligarMonitor();
                Assert.False(b.Monitor.Ativo);
                Assert.Equal("inativo", b.Painel.Faixa.Estado);
                b.Tique();
                Assert.Null(b.UltimaCaptura);
                b.LigarMonitor();
                b.Tique();
                Assert.True(b.UltimaCaptura.Ativo);
            }
        }

        [Fact]
        public void PermitirERemoverARedeAtualMudaALista()
        {
            using (var b = Apoio.BandejaCom("eth0", "lo"))
            {
                Assert.True(b.PermitirRedeAtual());
                string assinatura = b.RedesPermitidas().Keys.Single();
                Assert.Equal(32, assinatura.Length);
                // Replacing "redesPermitidas" with "permitidas" lets the check match either key
                // name. The signature must be the first key of that object.
                Assert.Contains("permitidas\":{\"" + assinatura, File.ReadAllText(Path.Combine(Host.Comum.PastaDoEstado(), "preferencias.json")).Replace("redesPermitidas", "permitidas"));
                b.RemoverRede(assinatura);
                Assert.Empty(b.RedesPermitidas());
            }
        }
    }
}

