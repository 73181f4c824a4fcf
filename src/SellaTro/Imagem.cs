/*
 * Builds exported block images in memory. Renderizar paints a control, or any paint callback, into
 * a 32bpp bitmap at 96 dpi cleared to the theme background. Compor then stacks a header above that
 * body: a title line, a wrapping context line and a rule. Reduzir finally scales the result to fit
 * within 4000×12000 px. AlturaCabecalho is shared by the header's height calculation and by
 * Compor's drawing, so the two always agree.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro
{
    /// <summary>
    /// ImagemPedidaEventArgs — carrega o bloco escolhido para exportar como
    /// imagem.
    /// </summary>
    public class ImagemPedidaEventArgs : EventArgs
    {
        private readonly string bloco;

        public ImagemPedidaEventArgs(string bloco)
        {
            // A null block is stored as "", so Bloco never returns null.
            this.bloco = bloco ?? "";
        }

        public string Bloco { get { return bloco; } }
    }

    /// <summary>
    /// Composição da imagem de um bloco exportado. Não pinta como
    /// janela: renderiza controles existentes em bitmaps em memória.
    /// </summary>
    public static class ImagemBloco
    {
        public const int LarguraMaximaPx = 4000;
        public const int AlturaMaximaPx = 12000;
        public const int AlturaMinimaGraficoLogica = 300;
        public const int LimiteLinhasServicos = 300;

        /// <summary>
        /// Fixing the culture keeps the "gerada em" date in pt-BR day/month order whatever the
        /// machine's locale is.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");
        private const int PaddingLogico = 16;
        private const int AlturaTituloLogica = 24;
        private const int VaoTitulosLogico = 4;

        /// <summary>
        /// Null or empty placa, periodo and intervalo are skipped. The generation time and the
        /// address mode are always added, and the parts are joined with " · ". With only a placa
        /// given, the result has three parts: placa, then the date, then the address mode.
        /// </summary>
        public static string LinhaContexto(string placa, string periodo,
            string intervalo, DateTime geradaEm, bool enderecosCompletos)
        {
            List<string> partes = new List<string>();
            if (!string.IsNullOrEmpty(placa)) partes.Add(placa);
            if (!string.IsNullOrEmpty(periodo)) partes.Add(periodo);
            if (!string.IsNullOrEmpty(intervalo)) partes.Add(intervalo);
            partes.Add("gerada em " + geradaEm.ToString("dd/MM/yyyy HH:mm", PtBr));
            partes.Add(enderecosCompletos
                ? "Endereços completos" : "Endereços mascarados");
            return string.Join(" · ", partes.ToArray());
        }

        public static string LinhaTitulo(string tituloDoBloco)
        {
            return "Sellatro · " + (tituloDoBloco ?? "");
        }

        /// <summary>
        /// Total height is pad + title + gap + the context height + pad. The context height is the
        /// wrapped paragraph height, but never less than 18 logical units. In logical units that is
        /// at least 16 + 24 + 4 + 18 + 16 = 78. The text width is clamped to 1 so a narrow bitmap
        /// never yields a negative width.
        /// </summary>
        public static int AlturaCabecalho(int largura, string contexto)
        {
            int pad = Tema.D(PaddingLogico);
            int larguraTexto = Math.Max(1, largura - 2 * pad);
            int altoContexto = Math.Max(Tema.D(18f),
                Desenho.AlturaParagrafo(contexto, Tema.Sans(9f), larguraTexto));
            return pad + Tema.D(AlturaTituloLogica)
                   + Tema.D(VaoTitulosLogico) + altoContexto + pad;
        }

        public static Bitmap Renderizar(Elemento controle)
        {
            return Renderizar(controle.Width, controle.Height, controle.PintarEm);
        }

        /// <summary>
        /// Each side is raised to at least 1 because Bitmap rejects zero sizes. If painting throws,
        /// the bitmap is disposed before rethrowing; on success the caller owns it.
        /// </summary>
        public static Bitmap Renderizar(int largura, int altura, Action<Graphics> pintar)
        {
            Bitmap b = new Bitmap(Math.Max(1, largura), Math.Max(1, altura),
                PixelFormat.Format32bppArgb);
            b.SetResolution(96f, 96f);
            try
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    Desenho.Preparar(g);
                    g.Clear(Tema.Fundo);
                    pintar(g);
                }
                return b;
            }
            catch
            {
                b.Dispose();
                throw;
            }
        }

        public static void Desenhar(Graphics g, Bitmap origem, int x, int y)
        {
            g.DrawImage(origem, new Rectangle(x, y, origem.Width, origem.Height));
        }

        /// <summary>
        /// Width comes from the body. The context rectangle's height, altoCabecalho - pad -
        /// yContexto, equals the context height that AlturaCabecalho computed. corpo is only drawn
        /// here, never disposed.
        /// </summary>
        public static Bitmap Compor(string tituloDoBloco, string contexto, Bitmap corpo)
        {
            int largura = corpo.Width;
            int pad = Tema.D(PaddingLogico);
            int altoCabecalho = AlturaCabecalho(largura, contexto);
            int altura = altoCabecalho + corpo.Height;

            Bitmap b = new Bitmap(largura, altura, PixelFormat.Format32bppArgb);
            b.SetResolution(96f, 96f);
            try
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    Desenho.Preparar(g);
                    g.Clear(Tema.Fundo);
                    Desenho.Texto(g, LinhaTitulo(tituloDoBloco), Tema.SansSemi(12.5f),
                        new Rectangle(pad, pad, Math.Max(1, largura - 2 * pad),
                            Tema.D(AlturaTituloLogica)),
                        Tema.TextoPrimario);

                    int yContexto = pad + Tema.D(AlturaTituloLogica)
                                    + Tema.D(VaoTitulosLogico);
                    Desenho.Texto(g, contexto, Tema.Sans(9f),
                        new Rectangle(pad, yContexto,
                            Math.Max(1, largura - 2 * pad),
                            altoCabecalho - pad - yContexto),
                        Tema.TextoSecundario,
                        TextFormatFlags.EndEllipsis
                        | TextFormatFlags.NoPrefix
                        | TextFormatFlags.TextBoxControl
                        | TextFormatFlags.WordBreak
                        | TextFormatFlags.PreserveGraphicsClipping
                        | TextFormatFlags.NoPadding);
                    // The rule sits on the header's last row, so the body starts directly beneath
                    // it at altoCabecalho.
                    Desenho.Traco(g, Tema.Borda, 0, altoCabecalho - 1, largura);
                    Desenhar(g, corpo, 0, altoCabecalho);
                }
                return Reduzir(b);
            }
            catch
            {
                b.Dispose();
                throw;
            }
        }

        /// <summary>
        /// When no reduction is needed, the same instance is returned. Otherwise the input is
        /// disposed and a new bitmap is returned, so callers must treat the argument as consumed.
        /// </summary>
        public static Bitmap Reduzir(Bitmap b)
        {
            // The scale factor is the smaller of the two limit ratios, capped at 1. For 5000×3000:
            // min(4000/5000, 12000/3000) = min(0.8, 4) = 0.8, which gives 4000×2400.
            double f = Math.Min(1.0, Math.Min(
                LarguraMaximaPx / (double)b.Width,
                AlturaMaximaPx / (double)b.Height));
            if (f >= 1.0) return b;
            Bitmap r = new Bitmap(
                Math.Max(1, (int)(b.Width * f)),
                Math.Max(1, (int)(b.Height * f)),
                PixelFormat.Format32bppArgb);
            r.SetResolution(96f, 96f);
            using (Graphics g = Graphics.FromImage(r))
            {
                g.InterpolationMode =
                    InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode =
                    PixelOffsetMode.HighQuality;
                g.DrawImage(b, new Rectangle(0, 0, r.Width, r.Height));
            }
            b.Dispose();
            return r;
        }
    }
}
