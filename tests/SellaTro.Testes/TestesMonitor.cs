using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using SellaTro.Geo;
using SellaTro.Modelo;
using SellaTro.Monitor;
using Xunit;

namespace SellaTro.Testes
{
    // Captura ao vivo, histórico em disco e dados de tela, pelas classes do próprio programa.
    public class TestesMonitor
    {
        public const string IpWifi = "192.168.50.10", IpEthernet = "10.20.0.5";

        // Carga Kernel-Network IPv4: pid, tamanho, daddr, saddr, dport, sport (portas big-endian).
        public static byte[] CargaTcp(int pid, uint bytes, string origem, string destino, int portaOrigem, int portaDestino)
        {
            // Layout: pid at 0, size at 4 (host byte order), destination at 8, source at 12,
            // destination port at 16 and source port at 18. For example, port 443 is written as
            // 0x01, 0xBB.
            var c = new byte[20];
            BitConverter.GetBytes(pid).CopyTo(c, 0);
            BitConverter.GetBytes(bytes).CopyTo(c, 4);
            IPAddress.Parse(destino).GetAddressBytes().CopyTo(c, 8);
            IPAddress.Parse(origem).GetAddressBytes().CopyTo(c, 12);
            c[16] = (byte)(portaDestino >> 8); c[17] = (byte)portaDestino;
            c[18] = (byte)(portaOrigem >> 8); c[19] = (byte)portaOrigem;
            return c;
        }

        // Carga DNS-Client 3008: nome, tipo A, status 0 e as respostas "ip;".
        public static byte[] CargaDns(string nome, string ip)
        {
            var m = new MemoryStream();
            // The name is UTF-16 with a terminator. It is followed by 16 fixed bytes whose first
            // uint, 1, is type A, with the rest zero for status.
            byte[] n = Encoding.Unicode.GetBytes(nome + "\0");
            m.Write(n, 0, n.Length);
            var fixos = new byte[16];
            BitConverter.GetBytes(1u).CopyTo(fixos, 0);
            m.Write(fixos, 0, 16);
            byte[] r = Encoding.Unicode.GetBytes(ip + ";\0");
            m.Write(r, 0, r.Length);
            return m.ToArray();
        }

        public static MonitorRede MonitorComTrafego()
        {
            var m = new MonitorRede();
            m.DefinirEnderecosLocais(new[] { IpWifi }, new[] { IpEthernet });
            // Port 1080 marks the proxy. Pid 3333 connecting to it is a proxy client, and pid 4444
            // sending from it is the proxy.
            m.DefinirPortaProxy(1080);
            m.RegistrarDns(1234, CargaDns("dns.google", "8.8.8.8"));
            // Event 10 counts as sent and 11 as received, so pid 1234 sends 3000 and receives 9000
            // bytes.
            m.Registrar(10, CargaTcp(1234, 3000, IpWifi, "8.8.8.8", 50000, 443));
            m.Registrar(11, CargaTcp(1234, 9000, IpWifi, "8.8.8.8", 50000, 443));
            m.Registrar(10, CargaTcp(2222, 500, IpEthernet, "142.250.1.1", 50001, 443));
            m.Registrar(10, CargaTcp(3333, 700, "127.0.0.1", "127.0.0.1", 50002, 1080));
            m.Registrar(10, CargaTcp(4444, 0, "127.0.0.1", "127.0.0.1", 1080, 50002));
            m.AvancarRelogio(1);
            return m;
        }

        [Fact]
        public void CapturaSomaPorPlacaComDominiosEClientesDoProxy()
        {
            using (var m = MonitorComTrafego())
            {
                Captura c = m.Capturar();
                var wifi = c.Wifi.Single();
                Assert.Equal(1234, wifi.Pid);
                Assert.Equal(9000, wifi.RxSessao);
                Assert.Equal(3000, wifi.TxSessao);
                Assert.Equal("8.8.8.8", wifi.Destinos[0].Endereco);
                Assert.Equal("dns.google", wifi.Destinos[0].Dominio);
                Assert.Equal(2222, c.Ethernet.Single().Pid);
                Assert.Equal(3333, c.ClientesProxy.Single().Pid);
                Assert.Equal(4444, c.PidProxy);

                IntervaloHistorico i = m.DrenarIntervalo();
                // 9000 + 3000 = 12000. A second drain is empty because draining resets the
                // interval.
                Assert.Equal(12000, i.Wifi.Single().Rx + i.Wifi.Single().Tx);
                Assert.Equal("dns.google", i.Wifi.Single().Destinos[0].Dominio);
                Assert.Empty(m.DrenarIntervalo().Wifi);
            }
        }

        [Fact]
        public void HistoricoGravaConsultaResumeEApaga()
        {
            string pasta = Apoio.PastaTemporaria();
            var armazem = new ArmazemHistorico(pasta);
            var inicio = DateTime.UtcNow.AddMinutes(-30);
            IntervaloHistorico intervalo;
            using (var m = MonitorComTrafego()) intervalo = m.DrenarIntervalo();
            intervalo.InicioUtc = inicio;
            intervalo.Segundos = 60;
            armazem.Gravar(intervalo);

            Captura c = armazem.Consultar(inicio.AddHours(-1), DateTime.UtcNow);
            Assert.Equal(12000, c.Wifi.Single().RxSessao + c.Wifi.Single().TxSessao);
            // Records read from history carry a negative pid instead of a live one.
            Assert.True(c.Wifi.Single().Pid < 0);
            SerieHistorico s = armazem.Serie(inicio.AddHours(-1), DateTime.UtcNow, 10);
            Assert.Equal(9000, s.WifiRx.Sum(), 3);
            Assert.Equal(500, s.EthernetTx.Sum(), 3);
            var porProcesso = armazem.SeriePorProcesso(inicio.AddHours(-1), DateTime.UtcNow, 600);
            Assert.Contains(porProcesso.Processos, p => p.Grupo == 0 && p.Rx.Sum() == 9000);
            Assert.Equal(1, armazem.Resumo().Dias);
            // Data 30 minutes old survives a 30-day purge.
            Assert.Equal(0, armazem.Expurgar(30, DateTime.UtcNow));

            // Um bloco estragado é pulado e o erro fica em UltimoErro.
            string dia = Directory.GetFiles(pasta, "*.rph").Single();
            byte[] bytes = File.ReadAllBytes(dia);
            // Flipping a byte five from the end corrupts the last block. A new store must skip it
            // and report the error.
            bytes[bytes.Length - 5] ^= 0xFF;
            File.WriteAllBytes(dia, bytes);
            var novo = new ArmazemHistorico(pasta);
            Assert.Empty(novo.Consultar(inicio.AddHours(-1), DateTime.UtcNow).Wifi);
            Assert.False(string.IsNullOrEmpty(novo.UltimoErro));

            Assert.Equal(1, novo.ApagarTudo());
            Assert.Empty(Directory.GetFiles(pasta, "*.rph"));
            Assert.Equal(0, novo.Resumo().Dias);
        }

        [Fact]
        public void ModeloDaLinhasFatiasEPontosDoGloboPorLugar()
        {
            string caminho = Path.Combine(Apoio.PastaTemporaria(), BaseGeo.NomeArquivo);
            File.WriteAllBytes(caminho, Apoio.BaseDeTeste());
            using (var b = BaseGeo.Abrir(caminho))
            using (var m = MonitorComTrafego())
            {
                // A second US destination on port 53, plus one address the base cannot place.
                m.Registrar(10, CargaTcp(1234, 100, IpWifi, "8.8.8.4", 50003, 53));
                m.Registrar(10, CargaTcp(1234, 100, IpWifi, "9.9.9.9", 50004, 443));
                Captura c = m.Capturar();
                c.Ativo = true;
                var r = new ModeloServicos(1080).Calcular(c, ModeloServicos.PlacaWifi, "sessao", b.Localizar, new Dictionary<int, IdentidadeProcesso>());
                Assert.True(r.Servicos.Ativo);
                Assert.Equal("1234", r.Servicos.Linhas.Single().Chave);
                Assert.NotEmpty(r.Servicos.PorRota);
                Assert.NotEmpty(r.Servicos.PorProtocolo);
                Assert.True(r.Globo.Disponivel);
                var ponto = r.Globo.Pontos.Single();
                Assert.Equal("US", ponto.Pais);
                // Both 8.8.8.x destinations fall in the same place: 9000 + 3000 + 100 = 12100
                // bytes.
                Assert.Equal(12100, ponto.Bytes, 3);
                // The address the base cannot place is counted as unlocated, not plotted.
                Assert.Equal(1, r.Globo.NaoLocalizados);
                Assert.Equal("1234", r.Globo.Processos.Single().Chave);
            }
        }

        [Fact]
        public void AcumuladorMantemOsMaioresDestinosEDobraORestoNoExcedente()
        {
            var r = new RegistroProcesso { Nome = "firefox", Rx = 10, Tx = 5, Conexoes = 2 };
            r.Destinos = new[]
            {
                new RegistroDestino { Endereco = "1.1.1.1", Porta = 443, Tcp = true, Bytes = 100 },
                new RegistroDestino { Endereco = "2.2.2.2", Porta = 443, Tcp = true, Bytes = 300, Dominio = "b" },
                new RegistroDestino { Endereco = "3.3.3.3", Porta = 443, Tcp = true, Bytes = 50 },
                new RegistroDestino { Bytes = 7 },
            };
            var a = new AcumuladorRegistro(r);
            // Three sums give 45 bytes (3 × 15) but only 4 connections, so the call with true
            // leaves connections out.
            a.Somar(r, false);
            a.Somar(r, false);
            a.Somar(r, true);
            var f = a.Fechar(2, 10);
            Assert.Equal(45, f.Rx + f.Tx);
            Assert.Equal(4, f.Conexoes);
            Assert.Equal(new[] { "2.2.2.2", "1.1.1.1", "" }, f.Destinos.Select(d => d.Endereco));
            Assert.Equal(900, f.Destinos[0].Bytes);
            Assert.Equal("b", f.Destinos[0].Dominio);
            Assert.Equal(3 * (50 + 7), f.Destinos[2].Bytes);
            // Identity must not depend on byte or connection counts.
            Assert.Equal(AcumuladorRegistro.Identidade(r), AcumuladorRegistro.Identidade(new RegistroProcesso { Nome = "firefox" }));
        }
    }
}
