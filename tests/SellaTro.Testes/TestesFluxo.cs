using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using SellaTro.Geo;
using SellaTro.Host;
using SellaTro.Monitor;
using Xunit;

namespace SellaTro.Testes
{
    // Janela de fluxo: ao vivo, período gravado, gaveta, imagem, globo, base de localização e histórico.
    public class TestesFluxo
    {
        /// <summary>
        /// Event 11 counts as received bytes. The source is the Ethernet card's IPv4, so the
        /// traffic belongs to that card.
        /// </summary>
        private static void Trafego(BandejaRede b, int pid, string destino, uint bytes)
        {
            b.Monitor.Registrar(11, TestesMonitor.CargaTcp(pid, bytes, BandejaRede.Ipv4(b.PlacaEthernet), destino, 50000, 443));
        }

        // Expande a linha da tabela com um clique, como o usuário.
        private static void Expandir(JanelaFluxo j, string chave)
        {
            // Pending messages are pumped first so the row rectangle reflects the current layout.
            Application.DoEvents();
            var r = j.Servicos.RetanguloLinha(chave);
            Apoio.Disparar(j.Servicos, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r.X + 40, r.Y + r.Height / 2, 0));
        }

        [Fact]
        public void AoVivoMostraOsProcessosDaPlacaEOGraficoAnda()
        {
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                b.LigarMonitor();
                Trafego(b, 4242, "8.8.8.8", 5000);
                b.Tique();
                var j = b.AbrirFluxo(false);
                // A second call returns the already open window instead of creating another.
                Assert.Same(j, b.AbrirFluxo(false));
                // "preenchidas" is private, so it is read by reflection. One more tick must make
                // it grow.
                int antes = Apoio.Campo<int>(j.Grafico, "preenchidas");
                b.Tique();
                // Only the process on the selected card is listed, keyed by its pid as text.
                Assert.Equal("4242", j.Servicos.Visao.Linhas.Single().Chave);
                Assert.True(Apoio.Campo<int>(j.Grafico, "preenchidas") > antes);
                Assert.False(j.Grafico.ModoPeriodo);

                // Com mais processos que cabem, um giro curto de touchpad rola a tabela.
                var muitos = new VisaoServicos(true, "");
                // 40 rows are more than the table shows, so there is room to scroll.
                for (int i = 0; i < 40; i++) muitos.Linhas.Add(new LinhaServico("p" + i, "p" + i, "", "outros", 0, "", false, "", 1, 0, 0, 1, 1, null));
                j.Servicos.Visao = muitos;
                // A delta of -40 is less than a full wheel notch of 120, yet it must still move
                // the table.
                Assert.True(Apoio.Rolar(j.Servicos, -40) > 0);
                j.Close();
            }
        }

        [Fact]
        public void AbaDe24hMostraASerieEATabelaDoHistorico()
        {
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                IntervaloHistorico i;
                using (var m = TestesMonitor.MonitorComTrafego()) i = m.DrenarIntervalo();
                // The interval starts two hours ago and lasts 60 s, inside the 24-hour tab.
                i.InicioUtc = DateTime.UtcNow.AddHours(-2);
                i.Segundos = 60;
                b.Historico.Gravar(i);
                var j = b.AbrirFluxo(false);
                j.Periodos.Selecionada = 1;
                Assert.True(j.Grafico.ModoPeriodo);
                var s = j.Grafico.SerieDoPeriodo;
                // 24 hours in 96 buckets gives 15 minutes per bucket.
                Assert.Equal(96, s.Rx.Length);
                // The current moment cuts the newest bucket short.
                Assert.True(s.UltimoParcial);
                // Tx holds a rate. Multiplying each bucket by its duration gives back the 500
                // bytes the Ethernet process sent.
                Assert.Equal(500, Enumerable.Range(0, s.Tx.Length).Sum(k => s.Tx[k] * s.DuracaoDoBalde(k)), 0);
                Assert.Contains("500 B", j.Total.TextoValor);
                Assert.Single(j.Servicos.Visao.Linhas);
                Assert.StartsWith("Histórico de", j.Servicos.Visao.Estado);
                Expandir(j, j.Servicos.Visao.Linhas.Single().Chave);
                // That process's single destination has no DNS name, so it counts as one unnamed
                // destination of 500 bytes.
                Assert.Equal(1, j.Gaveta.Ficha.SemNomeDestinos);
                Assert.Equal(500, j.Gaveta.Ficha.SemNomeBytes, 0);
                j.Close();
            }
        }

        [Fact]
        public void ExpandirUmaLinhaAbreAGavetaEImagemGravaPng()
        {
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                b.LigarMonitor();
                // The current process's own pid gives the drawer a live process to describe until
                // it reaches "pronta".
                Trafego(b, System.Diagnostics.Process.GetCurrentProcess().Id, "8.8.8.8", 5000);
                b.Tique();
                var j = b.AbrirFluxo(false);
                Application.DoEvents();
                string chave = j.Servicos.Visao.Linhas.Single().Chave;
                Expandir(j, chave);
                Assert.True(j.Gaveta.Aberta);
                Assert.Equal(chave, j.Gaveta.Chave);
                // Waits up to 10 s, pumping messages and ticking, because the record arrives
                // asynchronously.
                Assert.True(Apoio.Esperar(() => { Application.DoEvents(); b.Tique(); return j.Gaveta.Ficha != null && j.Gaveta.Ficha.Estado == "pronta"; }, 10000));
                // A ficha que chega com outro nome repinta também a barra de título, onde o nome fica.
                var areas = new System.Collections.Generic.List<System.Drawing.Rectangle>();
                j.Gaveta.Invalidated += (s, e) => areas.Add(e.InvalidRect);
                // Mostrar returns true when the record changed. An invalidated area starting at
                // Top 0 covers the title bar.
                Assert.True(j.Gaveta.Mostrar(new FichaProcessoVisao(chave, "outro nome")));
                Assert.Contains(areas, r => r.Top == 0);

                string png = Path.Combine(Apoio.PastaTemporaria(), "grafico.png");
                b.SalvarImagem(j, "grafico", png);
                // Every PNG file begins with the bytes 0x89 'P' 'N' 'G'.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(png).Take(4).ToArray());
                j.Close();
            }
        }

        [Fact]
        public void BaseBaixadaPeloBotaoEntraSemReiniciarEFalhaDizPorque()
        {
            var gz = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. Disposing
            // it writes the gzip trailer before ToArray.
            using (var z = new GZipStream(gz, CompressionMode.Compress, true)) { byte[] d = Apoio.BaseDeTeste(); z.Write(d, 0, d.Length); }
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                // Every request gets 404, so the download must end with no base and a logged
                // reason.
                using (var srv = new Apoio.ServidorHttp((c, corpo) => (404, new byte[0], null)))
                {
                    // Points the download at the local server.
                    Environment.SetEnvironmentVariable(BandejaRede.VariavelBaseGeo, srv.Base);
                    b.BaixarBase();
                    Assert.True(Apoio.Esperar(() => { b.Tique(); return b.Download == null; }));
                    Assert.Null(b.Base);
                    Assert.Contains("não foi baixada", File.ReadAllText(Path.Combine(Comum.PastaDoEstado(), "eventos.jsonl")));
                }
                // A base do mês ainda não saiu: vale a do mês anterior.
                using (var srv = new Apoio.ServidorHttp((c, corpo) => c.Contains(DateTime.UtcNow.ToString("yyyy-MM")) ? (404, new byte[0], null) : (200, gz.ToArray(), null)))
                {
                    Environment.SetEnvironmentVariable(BandejaRede.VariavelBaseGeo, srv.Base);
                    var j = b.AbrirFluxo(false);
                    Assert.Equal("Baixar base", j.Globo.Visao.TextoAcao);
                    b.BaixarBase();
                    Assert.True(Apoio.Esperar(() => { b.Tique(); return b.Download == null; }));
                    Assert.Equal("US", b.Base.Localizar("8.8.8.8").Pais);
                    // An extra tick lets the globe view pick up the newly opened base.
                    b.Tique();
                    Assert.True(j.Globo.Visao.Disponivel);
                    Assert.Contains("DB-IP", j.Globo.Visao.Rodape);
                    j.Close();

                    // Baixada, mas ilegível quando o tique a abre: fica a falha, sem base fechada na mão nem download preso.
                    b.BaixarBase();
                    // Waits for completion without ticking, so the tick that opens the file has
                    // not run yet when the file is overwritten.
                    Assert.True(Apoio.Esperar(() => b.Download.Estado == DownloadBaseGeo.EstadoConcluido));
                    File.WriteAllText(Path.Combine(BandejaRede.PastaGeo(), BaseGeo.NomeArquivo), "ilegível");
                    b.Tique();
                    Assert.Null(b.Download);
                    Assert.Null(b.Base);
                    Assert.Contains("não abriu", File.ReadAllText(Path.Combine(Comum.PastaDoEstado(), "eventos.jsonl")));
                }
            }
        }

        [Fact]
        public void OrigemSalvaVoltaParaAMesmaRede()
        {
            // The first instance saves the origin and is disposed. A fresh instance on the same
            // state and network must find it again.
            using (var b = Apoio.BandejaCom("lo", "eth0", Apoio.BaseDeTeste()))
                b.SalvarOrigem(false, -23.5, -46.6, "São Paulo");
            using (var b = new BandejaRede())
            {
                var j = b.AbrirFluxo(false);
                var v = j.Globo.Visao;
                Assert.True(v.TemOrigem);
                Assert.Equal("São Paulo", v.OrigemLocal);
                Assert.Equal(-46.6, v.OrigemLongitude, 3);
                j.Close();
            }
        }

        // O intervalo do monitor vai para o histórico no fim de cada minuto de tiques.
        private static void UmMinuto(BandejaRede b)
        {
            // 60 ticks make one minute.
            for (int i = 0; i < 60; i++) b.Tique();
        }

        [Fact]
        public void LocalizacaoDoWindowsPropoeAOrigemEOSimASalvaParaARede()
        {
            // Supplies a fixed location as "latitude,longitude". It is cleared in finally so later
            // tests do not inherit it.
            Environment.SetEnvironmentVariable("SELLATRO_LOCALIZACAO", "-22.9,-43.2");
            try
            {
                using (var b = Apoio.BandejaCom("lo", "eth0", Apoio.BaseDeTeste()))
                {
                    var j = b.AbrirFluxo(false);
                    Application.DoEvents();
                    Assert.True(j.Globo.Visao.OfereceWindows);
                    // Clicks the centre of card button i. It returns false when that button has no
                    // rectangle.
                    Func<int, bool> clicar = i =>
                    {
                        var r = j.Globo.RetanguloBotaoCartao(i);
                        j.Globo.SimularClique(r.X + r.Width / 2, r.Y + r.Height / 2);
                        return !r.IsEmpty;
                    };
                    // Button 1 asks for the location. The card must reach the proposed state
                    // within 5 s.
                    Assert.True(clicar(1));
                    Assert.True(Apoio.Esperar(() => { Application.DoEvents(); return j.Globo.Visao.CartaoOrigem == OrigemEnderecoGlobo.CartaoProposto; }, 5000));
                    Assert.Equal(-43.2, j.Globo.Visao.OrigemLongitude, 3);
                    // Button 0 accepts, and the origin is stored under the card's network
                    // signature.
                    Assert.True(clicar(0));
                    object[] origem = b.Origens()[BandejaRede.AssinaturaDe(b.PlacaEthernet)];
                    // Element 0 holds the latitude and element 2 the place name.
                    Assert.Equal(-22.9, Convert.ToDouble(origem[0]), 3);
                    Assert.Equal(BandejaRede.NomeLocalizacaoWindows, origem[2]);
                    Assert.True(j.Globo.Visao.TemOrigem);
                    j.Close();
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("SELLATRO_LOCALIZACAO", null);
            }
        }

        [Fact]
        public void AjusteDoHistoricoParaDeGravarApagaResumeERetem()
        {
            using (var b = Apoio.BandejaCom("lo", "eth0"))
            {
                b.LigarMonitor();
                Trafego(b, 4242, "8.8.8.8", 5000);
                b.Tique();
                // The first tick alone records nothing. A full minute of ticks writes the first
                // day.
                Assert.Equal(0, b.Historico.Resumo().Dias);
                UmMinuto(b);
                Assert.Equal(1, b.Historico.Resumo().Dias);
                var j = b.AbrirFluxo(false);
                var ajuste = b.AbrirAjusteHistorico(j);
                Assert.StartsWith("1 dia(s)", ajuste.Resumo);

                IntervaloHistorico antigo;
                using (var m = TestesMonitor.MonitorComTrafego()) antigo = m.DrenarIntervalo();
                // A 10-day-old interval falls outside the 7-day retention chosen next.
                antigo.InicioUtc = DateTime.UtcNow.AddDays(-10);
                b.Historico.Gravar(antigo);
                Assert.Equal(2, b.Historico.Resumo().Dias);
                ajuste.AbasRetencao.Selecionada = 0;
                // Retention runs asynchronously, hence the wait before only the recent day
                // remains.
                Assert.True(Apoio.Esperar(() => b.Historico.Resumo().Dias == 1));
                Assert.Equal(7, b.Pref("retencaoDias", 0));
                Assert.True(Apoio.Esperar(() => File.ReadAllText(Path.Combine(Comum.PastaDoEstado(), "eventos.jsonl")).Contains("1 dia(s) de histórico apagados pela retenção de 7 dias")));

                b.ApagarHistorico();
                b.AtualizarAjuste(ajuste);
                Assert.Equal("Nada gravado ainda.", ajuste.Resumo);
                // With recording unchecked, another minute of traffic must leave the history
                // empty.
                ajuste.CaixaGravar.Marcada = false;
                Trafego(b, 4242, "8.8.8.8", 5000);
                UmMinuto(b);
                Assert.Equal(0, b.Historico.Resumo().Dias);
                j.Close();
            }
        }
    }
}
