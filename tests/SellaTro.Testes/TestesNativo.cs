using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SellaTro.Monitor;
using Xunit;

namespace SellaTro.Testes
{
    // Pelo substituto stubs/win32: captura ao vivo por um feed e cartão de identidade.
    public class TestesNativo
    {
        [Fact]
        public void CapturaAoVivoDoFeedComNomeRealPorPlacaEDns()
        {
            string feed = Apoio.NovoFeed();
            using (var sleep = Process.Start("sleep", "30"))
            using (var m = new MonitorRede())
            {
                m.DefinirEnderecosLocais(new[] { TestesMonitor.IpWifi }, new[] { TestesMonitor.IpEthernet });
                Assert.True(m.Iniciar(), m.UltimoErro);
                // The feed reuses the id of a real running sleep process, so the capture can
                // resolve the real name. Both Wi-Fi lines add up to 3000 + 9000 = 12000 bytes. The
                // dns line comes first so the destination can carry the domain.
                File.AppendAllText(feed, "dns " + sleep.Id + " dns.google 8.8.8.8\n" +
                    "tcp send " + sleep.Id + " 3000 " + TestesMonitor.IpWifi + " 50000 8.8.8.8 443\n" +
                    "tcp recv " + sleep.Id + " 9000 " + TestesMonitor.IpWifi + " 50000 8.8.8.8 443\n" +
                    "udp send " + sleep.Id + " 700 " + TestesMonitor.IpEthernet + " 40000 1.1.1.1 53\n");
                Captura c = null;
                // Polls for up to 10 s until the Ethernet entry exists and the Wi-Fi entry has its
                // name. c keeps the last capture for the asserts below.
                Assert.True(Apoio.Esperar(() => (c = m.Capturar()).Ethernet.Length > 0 && c.Wifi[0].Info.Nome == "sleep", 10000));
                var wifi = c.Wifi.Single();
                Assert.Equal("sleep", wifi.Info.Nome);
                Assert.Equal(12000, wifi.RxSessao + wifi.TxSessao);
                Assert.Equal("dns.google", wifi.Destinos[0].Dominio);
                Assert.Equal(700, c.Ethernet.Single().TxSessao);
                Assert.True(c.Ativo);
                m.Parar();
                Assert.False(m.Ativo);
                sleep.Kill();
            }
        }

        [Fact]
        public void CartaoDeIdentidadeDeUmProcessoQueEscuta()
        {
            var info = new ProcessStartInfo("/usr/bin/python3", "-m http.server 18767 --bind 127.0.0.1") { UseShellExecute = false };
            var p = Process.Start(info);
            try
            {
                IdentidadeProcesso id = null;
                // Polls until the server has bound its port. The Erro from the last read becomes
                // the failure message.
                Assert.True(Apoio.Esperar(() => (id = LeitorIdentidade.Ler(p.Id)).Escutas.Any(e => e.Porta == 18767), 10000), id.Erro);
                Assert.Contains("python3", id.Caminho);
                Assert.Contains("http.server 18767", id.LinhaComando);
                // python3 is started directly with UseShellExecute off, so the test process should
                // appear in its parent chain.
                Assert.Contains(id.Cadeia, e => e.Pid == Process.GetCurrentProcess().Id);
            }
            finally
            {
                p.Kill();
            }
        }
    }
}
