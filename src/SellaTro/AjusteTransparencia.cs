/*
 * Floating panel for the window's transparency, with a slider and a check box for the mouse-over
 * highlight that starts checked. It paints its own header with the current percentage, so each
 * slider change must trigger a repaint.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro {
    // O painel flutuante: um deslizador e a opção do destaque.
    public class AjusteTransparencia : Elemento {
        public readonly Deslizador Controle = new Deslizador();
        public readonly Caixa Realce = new Caixa();

        public AjusteTransparencia() {
            BackColor = Tema.FundoDica;
            Controle.BackColor = Tema.FundoDica;
            Realce.BackColor = Tema.FundoDica;
            // The slider uses the same limit and step as RealceOpacidade, so the panel and the
            // opacity logic agree on which values are allowed.
            Controle.DefinirFaixa(0, RealceOpacidade.TransparenciaMaxima, RealceOpacidade.PassoTransparencia);
            Realce.Text = "Opaca com o mouse em cima";
            Realce.Marcada = true;
            // Without this repaint the header would keep showing the previous percentage.
            Controle.ValorMudou += delegate { Invalidate(); };
            Controls.Add(Controle);
            Controls.Add(Realce);
            Size = new Size(Tema.D(276), Tema.D(112));
        }

        protected override void OnLayout(LayoutEventArgs levent) {
            base.OnLayout(levent);
            int margem = Tema.D(14);
            // The slider reaches 8 units past each side margin, so it is 16 units wider than the
            // text area above it.
            Controle.SetBounds(
                margem - Tema.D(8), Tema.D(36),
                Width - 2 * margem + Tema.D(16), Tema.D(26));
            // The width is capped at the inner width, so a long label never runs past the right
            // margin.
            Realce.SetBounds(margem, Tema.D(72),
                Math.Min(Realce.LarguraPreferida(), Width - 2 * margem), Tema.D(26));
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Fundo(g);
            int margem = Tema.D(14);
            int altura = Tema.D(22);
            int topo = Tema.D(10);
            Font mono = Tema.Mono(8.25f);
            string valor = Controle.Valor.ToString(CultureInfo.InvariantCulture) + "%";
            int larguraValor = Desenho.Largura(valor, mono) + 2;
            // The title's box leaves out the value's width plus a gap, so the two texts never
            // overlap.
            Desenho.Texto(g, "Transparência", Tema.SansSemi(9f),
                new Rectangle(margem, topo, Width - 2 * margem - larguraValor - Tema.D(8), altura),
                Tema.TextoPrimario);
            // The value is right-aligned against the margin and drawn muted at 0%, when the window
            // is fully opaque.
            Desenho.Texto(g, valor, mono,
                new Rectangle(Width - margem - larguraValor, topo, larguraValor, altura),
                Controle.Valor > 0 ? Tema.TextoPrimario : Tema.TextoMudo,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        }
    }
}
