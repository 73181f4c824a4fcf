/*
 * Indicador is a card control that holds three texts and an optional series marker, and repaints
 * them on request. Definir and DefinirMarca store their values and call Invalidate, so the next
 * OnPaint draws them. Copia builds a twin with the same state at a new size. OnPaint draws the
 * background and card, then the marker if one is set, then the label, value and detail.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SellaTro
{
    /// <summary>Cartão de indicador: rótulo, valor grande em mono, detalhe apagado.</summary>
    public class Indicador : Elemento
    {
        private string rotulo = "", valor = "", detalhe = "";
        private bool tracejada;
        private Color marca = Color.Empty;

        /// <summary>Texto pleno dos três níveis.</summary>
        public string TextoRotulo { get { return rotulo; } }
        public string TextoValor { get { return valor; } }
        public string TextoDetalhe { get { return detalhe; } }

        /// <summary>Gémeo no tamanho dado.</summary>
        public Indicador Copia(int largura, int altura)
        {
            return new Indicador
            {
                rotulo = rotulo, valor = valor, detalhe = detalhe, marca = marca, tracejada = tracejada,
                Size = new Size(largura, altura)
            };
        }

        /// <summary>Marca à esquerda do rótulo, com o estilo da série correspondente.</summary>
        public void DefinirMarca(Color cor, bool tracejada)
        {
            marca = cor;
            this.tracejada = tracejada;
            Invalidate();
        }

        /// <summary>Repinta o cartão com os textos novos.</summary>
        public void Definir(string rotulo, string valor, string detalhe)
        {
            // Null inputs become empty strings, so OnPaint and the Texto properties never see
            // null.
            this.rotulo = rotulo ?? "";
            this.valor = valor ?? "";
            this.detalhe = detalhe ?? "";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fundo(g);
            PintarCartao(g, Tema.Cartao, Tema.Borda, 10f);
            int pad = Tema.D(14f), w3 = Width - 2 * pad, topoBloco = Tema.D(10f);
            int x0 = pad;
            // Color.Empty means there is no marker. Otherwise the marker is drawn 14 units wide,
            // and the label moves right by 20 units to clear it.
            if (!marca.IsEmpty)
            {
                GraficoFluxo.PintarMarcaLegenda(g, new RectangleF(x0, topoBloco + Tema.D(7f), Tema.D(14f), Tema.F(2.5f)), marca, tracejada);
                x0 += Tema.D(20f);
            }
            Desenho.Texto(g, rotulo, Tema.Mono(7.5f), new Rectangle(x0, topoBloco, Width - pad - x0, Tema.D(16f)), Tema.TextoSecundario);
            Desenho.Texto(g, valor, Tema.MonoSemi(14f), new Rectangle(pad, topoBloco + Tema.D(18f), w3, Tema.D(28f)), Tema.TextoPrimario);
            // The detail is placed 24 units above the bottom edge, so it tracks the card height
            // rather than the value line above it.
            Desenho.Texto(g, detalhe, Tema.Mono(8f), new Rectangle(pad, Height - Tema.D(24f), w3, Tema.D(16f)), Tema.TextoMudo);
        }
    }
}
