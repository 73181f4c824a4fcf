/*
 * Draws a footer strip with a top border, a colored status dot, a left text and a right-aligned
 * monospaced text, repainting only when a property actually changes. Mouse hit tests over its
 * bottom few pixels pass through to the window beneath.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SellaTro
{
    // A faixa do fundo da janela: estado da operação à esquerda, texto secundário à direita.
    public class Rodape : Elemento
    {
        private const int WM_NCHITTEST = 0x84;
        private const int HTTRANSPARENT = -1;

        private string texto = "";
        private string textoDireita = "";
        private Color corPonto = Tema.TextoMudo;

        public Rodape()
        {
        }

        public string Texto
        {
            get { return texto; }
            // Null is stored and compared as "", so setting null over an empty text does not
            // repaint.
            set { if (texto != (value ?? "")) { texto = value ?? ""; Invalidate(); } }
        }

        public string TextoDireita
        {
            get { return textoDireita; }
            set { if (textoDireita != (value ?? "")) { textoDireita = value ?? ""; Invalidate(); } }
        }

        public Color CorPonto
        {
            get { return corPonto; }
            set { if (corPonto != value) { corPonto = value; Invalidate(); } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Fundo(g);
            Desenho.Traco(g, Tema.Borda, 0, 0, Width);
            var cy = Height / 2f;
            Desenho.Ponto(g, Tema.F(20f), cy, Tema.F(4f), corPonto);
            var fonteD = Tema.Mono(7.5f);
            var larguraD = Desenho.Largura(textoDireita, fonteD);
            var x1 = Tema.D(32f);
            var x2 = Width - Tema.D(16f) - larguraD;
            // The left text starts past the dot and ends Tema.D(28f) short of the right text's
            // width, leaving a gap before the right text, which ends Tema.D(16f) from the edge.
            Desenho.Texto(g, texto, Tema.Sans(8.75f), new Rectangle(x1, 0, Width - x1 - larguraD - Tema.D(28f), Height), Tema.TextoSecundario);
            const TextFormatFlags fmtD = TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            Desenho.Texto(g, textoDireita, fonteD, new Rectangle(x2, 0, larguraD, Height), Tema.TextoMudo, fmtD);
        }

        // Os últimos 5 px do fundo ficam transparentes ao teste de posição, para que a janela por baixo
        // trate o redimensionamento pela borda inferior.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                // WM_NCHITTEST carries the pointer in screen coordinates, so it is converted to
                // client ones; answering HTTRANSPARENT makes Windows hand the test to the window
                // underneath in the same thread.
                var p = PointToClient(Nativo.Ponto(m.LParam));
                if (p.Y >= Height - Tema.D(5f))
                {
                    m.Result = (System.IntPtr)HTTRANSPARENT;
                    return;
                }
            }
            base.WndProc(ref m);
        }
    }
}
