using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace SellaTro.Testes
{
    // Base da interface: lista de eventos, textos e janelas desenhadas no tema escuro.
    public class TestesInterface
    {
        private static LinhaEvento Linha(int minuto, string nivel, string texto)
        {
            // Fixed date and hour. The minute argument gives each line its own time.
            return new LinhaEvento { Hora = new DateTime(2026, 12, 10, 9, minuto, 0), Nivel = nivel, Origem = "bandeja", Texto = texto };
        }

        [Fact]
        public void ListaDoPainelFiltraFalhasAgrupaRepetidosECopiaSelecao()
        {
            using (var painel = new PainelRede())
            {
                var lista = painel.Lista;
                lista.Adicionar(Linha(1, "INFO", "iniciou"));
                lista.Adicionar(Linha(2, "FALHA", "sem rede"));
                lista.Adicionar(Linha(3, "FALHA", "sem rede"));
                lista.Adicionar(Linha(4, "INFO", "voltou"));
                lista.Adicionar(Linha(5, "FALHA", "sem rede"));
                lista.Reconstruir();
                // Só as repetições seguidas se agrupam.
                Assert.Equal(4, lista.TotalVisivel);
                Assert.Equal(1, lista.RepeticoesAgrupadas);
                Assert.Equal(3, lista.TotalFalhas);

                painel.Agrupar.Marcada = false;
                Assert.Equal(5, lista.TotalVisivel);
                painel.Abas.Definir(0, "Todos", Tema.TextoSecundario);
                painel.Abas.Definir(1, "Falhas", Tema.Vermelho);
                lista.Filtro = FiltroEventos.Falhas;
                Assert.Equal(3, lista.TotalVisivel);
                painel.Agrupar.Marcada = true;
                // The failure filter makes the three "sem rede" lines adjacent, so grouping leaves
                // 1 line.
                Assert.Equal(1, lista.TotalVisivel);

                lista.SelecionarTudo();
                lista.Copiar(false);
                string copiado = Clipboard.GetText();
                // The group is copied tab-separated with the time of its latest line (minute 5)
                // and the count ×3.
                Assert.Contains("09:05:00\tFALHA\tbandeja\tsem rede (×3)", copiado);
                Assert.DoesNotContain("iniciou", copiado);
            }

            // Lotada, a entrada nova desce o cursor junto com a linha em que ele estava.
            using (var cheia = new ListaEventos { MaxEntradas = 10 })
            {
                Action<Keys> tecla = k => Apoio.Disparar(cheia, "OnKeyDown", new KeyEventArgs(k));
                GrupoEvento aberto = null;
                cheia.DetalheClicado += (s, e) => aberto = e.Grupo;
                for (int i = 0; i < 10; i++) cheia.Adicionar(Linha(i, "INFO", "e" + i));
                cheia.Reconstruir();
                tecla(Keys.Down);
                tecla(Keys.Down);
                cheia.Adicionar(Linha(10, "INFO", "e10"));
                cheia.Reconstruir();
                tecla(Keys.Return);
                Assert.Equal("e8", aberto.Primeira.Texto);
            }
        }

        [Fact]
        public void AlertaDoPainelOcultoContaALinhaDoBotao()
        {
            using (var painel = new PainelRede())
            {
                painel.MostrarAlerta("falha", "O monitor não iniciou", "StartTrace falhou", "", "");
                // Measured at a width of 400, adding a button text must make the alert taller.
                int sem = painel.Alerta.AlturaPara(400);
                painel.MostrarAlerta("falha", "O monitor não iniciou", "StartTrace falhou", "", "Tentar de novo");
                Assert.True(painel.Alerta.AlturaPara(400) > sem);
            }
        }

        [Fact]
        public void TextosDeHoraVolumeETaxa()
        {
            var agora = new DateTime(2026, 12, 10, 18, 0, 0);
            // Same day shows only the time. Another day adds day/month and drops the seconds.
            Assert.Equal("09:05:07", Formato.Hora(new DateTime(2026, 12, 10, 9, 5, 7), agora));
            Assert.Equal("09/12 09:05", Formato.Hora(new DateTime(2026, 12, 9, 9, 5, 7), agora));
            Assert.Equal("512 B", Formato.Bytes(512));
            // 1536 is 1.5 × 1024. Values print with a comma decimal, one digit for KB and two for
            // GB.
            Assert.Equal("1,5 KB", Formato.Bytes(1536));
            Assert.Equal("2,00 GB", Formato.Bytes(2d * 1024 * 1024 * 1024));
            Assert.Equal("12,3 KB/s", Formato.Taxa(12.3 * 1024));
            // Rates under 1024 B/s print without decimals.
            Assert.Equal("800 B/s", Formato.Taxa(800f));
        }

        [Fact]
        public void JanelasAbremEPintamSemExcecao()
        {
            var janelas = new Form[] { new PainelRede(), new JanelaSonda(new HistoricoSonda()), new JanelaRelatorio(), new JanelaLicenca(), new JanelaPlacas() };
            foreach (var j in janelas)
            {
                j.Show();
                Application.DoEvents();
                // Math.Max keeps both bitmap sizes at least 1, since a zero-sized Bitmap throws.
                using (var bmp = new Bitmap(Math.Max(1, j.Width), Math.Max(1, j.Height)))
                {
                    j.DrawToBitmap(bmp, new Rectangle(Point.Empty, j.Size));
                    float brilho = 0;
                    // Samples one pixel every 8 in each direction. The average brightness must
                    // stay under 0.3.
                    for (int x = 0; x < bmp.Width; x += 8)
                        for (int y = 0; y < bmp.Height; y += 8) brilho += bmp.GetPixel(x, y).GetBrightness();
                    Assert.True(brilho / ((bmp.Width / 8 + 1) * (bmp.Height / 8 + 1)) < 0.3f, j.GetType().Name + " não está no tema escuro");
                }
                j.Close();
                j.Dispose();
            }
        }
    }
}
