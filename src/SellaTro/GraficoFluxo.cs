/*
 * Draws network throughput as two curves over a grid: received as a gradient-filled line and sent
 * as a dashed line, with a legend, axis labels, a peak label and a hover tooltip. Data arrives
 * through one of two entry points. DefinirDados sets live mode, where the newest samples sit at
 * the end and only the last `preenchidas` are real. DefinirPeriodo sets period mode, with one
 * value per bucket. Both recompute the scale in AplicarEscala, and a timer then eases the
 * displayed ceiling toward the target, which is the value painting uses. OnMouseMove chooses the
 * hovered index, and OnPaint draws either the tooltip for it or the peak label.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro {
    // Vazão recente da rede, redesenhada em tempo quase real: um valor por segundo
    // ao vivo, ou um valor por balde quando um período está carregado.
    //
    // A escala é quantizada (passo fixo, não regenerado quadro a quadro) e o teto
    // transiciona por interpolação: um pico no 1 s faria a escala inteira pular
    // de estalo, tremendo todas as barras do gráfico.
    public class GraficoFluxo : Elemento {
        /// <summary>
        /// This is the threshold for switching axis and tooltip labels from clock time to
        /// day/month.
        /// </summary>
        private const double SegundosDia = 86400d;
        /// <summary>
        /// This is the maximum number of time labels along the bottom in period mode.
        /// </summary>
        private const int MarcasTempo = 5;
        /// <summary>
        /// The same tension value is used to fill and to stroke each curve, so the fill and the
        /// line follow one shape.
        /// </summary>
        private const float Tensao = 0.3f;
        /// <summary>
        /// This is the fraction of the remaining gap between the displayed and target ceilings
        /// closed on each animation tick.
        /// </summary>
        private const float Suavizacao = 0.22f;
        private const int QuadroMs = 15;
        private const TextFormatFlags Centralizado = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
            | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
        private const TextFormatFlags ADireita = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;

        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");
        public static readonly Color CorEnviados = Tema.C(0xEA580C);
        /// <summary>
        /// These are seconds back from the newest sample for the live-mode ticks, with 0 labelled
        /// "agora".
        /// </summary>
        private static readonly int[] MarcasSegundos = new int[] { 45, 30, 15, 0 };

        private SeriePeriodo periodo; // null == ao vivo (1 s)
        /// <summary>
        /// This is the count of real samples at the end of rx/tx; anything before them is padding
        /// and is not drawn.
        /// </summary>
        private int preenchidas;
        /// <summary>
        /// This is the time of the newest live sample. It is DateTime.MinValue in period mode or
        /// when unknown, and then the tooltip shows no clock time.
        /// </summary>
        private DateTime hora;
        /// <summary>
        /// This is the ceiling actually used for drawing, eased toward tetoAlvo. Zero means nothing
        /// has been scaled yet, so the next AplicarEscala snaps instead of animating.
        /// </summary>
        private float tetoExibido;
        private float tetoAlvo;
        private float passo;
        private float[] rx = new float[0];
        private float[] tx = new float[0];
        private Color cor = Tema.C(0x059669);
        /// <summary>
        /// The index of the sample under the mouse, or -1 when none is hovered.
        /// </summary>
        private int indiceHover = -1;
        private readonly Timer animacao = new Timer();

        public GraficoFluxo() {
            animacao.Interval = QuadroMs;
            animacao.Tick += delegate { Animar(); };
        }

        public Color Cor {
            get { return cor; }
            set { cor = value; Invalidate(); }
        }
        public float TetoAlvo { get { return tetoAlvo; } }
        public float Passo { get { return passo; } }

        // Com período carregado, o gráfico deixa de mostrar "neste instante" e passa a:
        // um valor por balde, percorrendo o que a janela exibe de fato.
        public bool ModoPeriodo { get { return periodo != null; } }
        public SeriePeriodo SerieDoPeriodo { get { return periodo; } }

        /// <summary>
        /// A span of up to one day, including exactly 86400 s, gets HH:mm; anything longer gets
        /// dd/MM.
        /// </summary>
        public static string RotuloEixo(DateTime t, double duracaoSegundos) {
            return t.ToString(duracaoSegundos <= SegundosDia ? "HH:mm" : "dd/MM", PtBr);
        }

        public static string RotuloDataHora(DateTime t) {
            return t.ToString("dd/MM HH:mm", PtBr);
        }

        // O trecho de tempo de um balde: do seu início até o balde seguinte.
        public static string TituloBalde(SeriePeriodo s, int i) {
            DateTime inicio = s.InicioLocal.AddSeconds(i * s.SegundosPorBalde);
            DateTime fim = inicio.AddSeconds(s.SegundosPorBalde);
            bool longo = s.Rx.Length * s.SegundosPorBalde > SegundosDia;
            return inicio.ToString(longo ? "dd/MM HH:mm" : "HH:mm", PtBr)
                + "–" + fim.ToString(fim.Date != inicio.Date ? "dd/MM HH:mm" : "HH:mm", PtBr);
        }

        // Um período sem dados utilizáveis fica carregado, mas sem curvas: o gráfico
        // mostra o aviso do período no lugar delas.
        public void DefinirPeriodo(SeriePeriodo s) {
            if (s == null) {
                throw new ArgumentNullException("s");
            }
            // Curves are kept only when there is no notice, both series exist with equal length,
            // there are at least 2 buckets and the bucket size is positive. Otherwise the arrays
            // are emptied, and OnPaint shows the period's notice.
            bool movimentacao = string.IsNullOrEmpty(s.Aviso) && s.Rx != null && s.Tx != null
                && s.Rx.Length >= 2 && s.Tx.Length == s.Rx.Length && s.SegundosPorBalde > 0;
            periodo = s;
            rx = movimentacao ? (float[])s.Rx.Clone() : new float[0];
            tx = movimentacao ? (float[])s.Tx.Clone() : new float[0];
            // Every bucket counts as real, so Inicio is 0 in period mode.
            preenchidas = rx.Length;
            hora = DateTime.MinValue;
            // This drops a hovered index that no longer exists in the new data.
            if (indiceHover >= rx.Length) {
                indiceHover = -1;
            }
            AplicarEscala();
            Invalidate();
        }

        // `preenchidas` são as amostras reais, e as últimas estão no fim do vetor.
        public void DefinirDados(float[] recebidos, float[] enviados, int preenchidas, DateTime horaUltimaAmostra) {
            periodo = null;
            rx = recebidos == null ? new float[0] : (float[])recebidos.Clone();
            tx = enviados == null ? new float[0] : (float[])enviados.Clone();
            // A negative count is clamped here. A count larger than the array is handled later by
            // Inicio's Math.Min.
            this.preenchidas = Math.Max(0, preenchidas);
            hora = horaUltimaAmostra;
            if (indiceHover >= rx.Length) {
                indiceHover = -1;
            }
            AplicarEscala();
            Invalidate();
        }

        private void AplicarEscala() {
            // One maximum over both series gives a shared ceiling, so neither curve is clipped.
            float max = 0f;
            foreach (float t in rx) {
                max = Math.Max(max, t);
            }
            foreach (float t in tx) {
                max = Math.Max(max, t);
            }
            passo = EscalaEixo.Passo(max, 4);
            tetoAlvo = EscalaEixo.Teto(max, 4);
            // The scale snaps without animation when nothing has been scaled yet (0 after
            // Reiniciar or at first use) or when the control is not on screen.
            if (tetoExibido <= 0f || !IsHandleCreated || !Visible) {
                tetoExibido = tetoAlvo;
                return;
            }
            if (tetoExibido != tetoAlvo) {
                animacao.Start();
            }
        }

        /// <summary>
        /// Zeroing the displayed ceiling makes the next data snap to its own scale instead of
        /// easing from the old one.
        /// </summary>
        public void Reiniciar() {
            tetoExibido = 0f;
            indiceHover = -1;
            animacao.Stop();
        }

        /// <summary>
        /// Each tick closes 22% of the gap: from 100 toward 200 it goes 122, then 143.8, and so on.
        /// It stops and snaps once the gap is within 0.4% of the target, which is 0.8 for a target
        /// of 200.
        /// </summary>
        private void Animar() {
            float restante = tetoAlvo - tetoExibido;
            if (Math.Abs(restante) <= tetoAlvo * 0.004f) {
                tetoExibido = tetoAlvo;
                animacao.Stop();
            } else {
                tetoExibido += restante * Suavizacao;
            }
            Invalidate();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                animacao.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The x spacing uses the full array length, so padding slots keep their horizontal
        /// positions, but only the last n = Length − inicio points are returned. Values are clamped
        /// to 0..max and inset 1 unit at top and bottom. With a bottom of 202, a height of 102 and
        /// a value of half the max, y = 202 − 1 − 0.5·100 = 151. A max of 0 falls back to 1 to
        /// avoid dividing by zero.
        /// </summary>
        public static PointF[] Pontos(float[] s, int inicio, RectangleF r, float max) {
            int n = Math.Max(0, s.Length - Math.Max(0, inicio));
            PointF[] pontos = new PointF[n];
            float dx = s.Length > 1 ? r.Width / (s.Length - 1) : 0f;
            float teto = max > 0f ? max : 1f;
            for (int k = 0; k < n; k++) {
                int i = s.Length - n + k;
                pontos[k] = new PointF(r.X + i * dx,
                    r.Bottom - 1f - Math.Min(1f, Math.Max(0f, s[i]) / teto) * (r.Height - 2f));
            }
            return pontos;
        }

        public static void PintarMarcaLegenda(Graphics g, RectangleF r, Color cor, bool tracejada) {
            // The pen is at least 2 units thick, and the line runs through the vertical center of
            // r. The dashed form matches the style of the sent curve.
            using (Pen caneta = new Pen(cor, Math.Max(2f, r.Height))) {
                caneta.StartCap = LineCap.Round;
                caneta.EndCap = LineCap.Round;
                if (tracejada) {
                    caneta.DashPattern = new float[] { 1.6f, 1.4f };
                    caneta.DashCap = DashCap.Round;
                }
                float y = r.Y + r.Height / 2f;
                g.DrawLine(caneta, r.X, y, r.Right, y);
            }
        }

        private int Inicio {
            // This is the index of the first real sample. For example, a length of 60 with 10
            // filled gives 50, and a count above the length gives 0.
            get { return rx.Length - Math.Min(preenchidas, rx.Length); }
        }

        private int LarguraEixoY {
            // The width of a wide sample label plus padding reserves room for the Y-axis values.
            get { return Desenho.Largura("0000 KB/s", Tema.Mono(7.5f)) + Tema.D(10); }
        }

        private RectangleF AreaPlot() {
            // The margins leave room for the Y labels on the left, the legend on top and the time
            // labels below.
            int esquerda = Tema.D(16) + LarguraEixoY;
            int topo = Tema.D(48);
            int direita = Tema.D(20);
            int baixo = Tema.D(34);
            return new RectangleF(esquerda, topo, Width - esquerda - direita, Height - topo - baixo);
        }

        /// <summary>
        /// This is the same mapping as Pontos without the zero guard, so callers must pass max &gt;
        /// 0; OnPaint passes at least 1.
        /// </summary>
        private float Y(float v, RectangleF r, float max) {
            return r.Bottom - 1f - Math.Min(1f, Math.Max(0f, v) / max) * (r.Height - 2f);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            RectangleF area = AreaPlot();
            int indice = -1;
            int folga = Tema.D(8);
            // Hover needs at least two real points and the mouse within a small band around the
            // plot. The index is the nearest sample by rounding, clamped to [Inicio, last].
            if (rx.Length >= 2 && rx.Length - Inicio >= 2 && area.Width > 0f
                && e.X >= area.X - folga && e.X <= area.Right + folga
                && e.Y >= area.Y - folga && e.Y <= area.Bottom + folga) {
                float dx = area.Width / (rx.Length - 1);
                indice = Math.Max(Inicio, Math.Min(rx.Length - 1, (int)Math.Round((e.X - area.X) / dx)));
            }
            // The control repaints only when the hovered index actually changes.
            if (indice != indiceHover) {
                indiceHover = indice;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) {
            if (indiceHover != -1) {
                indiceHover = -1;
                Invalidate();
            }
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Fundo(g);
            PintarCartao(g, Tema.Cartao, Tema.Borda, 12f);
            PintarLegenda(g);
            RectangleF area = AreaPlot();
            // The legend and card are always drawn. The plot is skipped when the area is too small
            // or no scale step exists yet.
            if (area.Width < Tema.D(60) || area.Height < Tema.D(40) || passo <= 0f) {
                return;
            }
            // Keeping max at least 1 guards the divisions in Y and Pontos.
            float max = Math.Max(tetoExibido, 1f);
            PintarGrade(g, area, max);
            int inicio = Inicio;
            // Without two real, matching points there are no curves. Period mode shows its own
            // notice if it has one, and otherwise the collecting message appears.
            if (rx.Length < 2 || tx.Length != rx.Length || rx.Length - inicio < 2) {
                string aviso = periodo != null && !string.IsNullOrEmpty(periodo.Aviso)
                    ? periodo.Aviso : "Coletando amostras…";
                Desenho.Texto(g, aviso, Tema.Sans(9f), Rectangle.Round(area), Tema.TextoMudo, Centralizado);
                return;
            }
            PointF[] pontosRx = Pontos(rx, inicio, area, max);
            PointF[] pontosTx = Pontos(tx, inicio, area, max);
            GraphicsState estado = g.Save();
            float folga = Tema.F(3f);
            // The clip extends a few units past the left, right and top edges so stroke caps stay
            // visible, but not below the bottom. This way any spline overshoot under the baseline
            // is cut off.
            g.SetClip(new RectangleF(area.X - folga, area.Y - folga, area.Width + 2f * folga, area.Height + folga));
            using (GraphicsPath caminho = new GraphicsPath()) {
                // The filled shape is built in order: the received curve, a drop to the baseline
                // at the last x, back along the baseline to the first x, then closed.
                PointF ultimo = pontosRx[pontosRx.Length - 1];
                caminho.AddCurve(pontosRx, Tensao);
                caminho.AddLine(ultimo, new PointF(ultimo.X, area.Bottom));
                caminho.AddLine(new PointF(ultimo.X, area.Bottom), new PointF(pontosRx[0].X, area.Bottom));
                caminho.CloseFigure();
                float topo = area.Bottom;
                foreach (PointF p in pontosRx) {
                    topo = Math.Min(topo, p.Y);
                }
                // The gradient band starts at the highest point, but at least 8 units above the
                // bottom, so a flat series still gets a band with nonzero height.
                topo = Math.Min(topo, area.Bottom - Tema.F(8f));
                RectangleF faixa = new RectangleF(area.X, topo - 1f, area.Width, area.Bottom - topo + 2f);
                using (LinearGradientBrush pincel = new LinearGradientBrush(faixa,
                    Color.FromArgb(120, cor), Color.FromArgb(8, cor), 90f)) {
                    g.FillPath(pincel, caminho);
                }
            }
            // Sent is drawn before received, so the received line stays on top where the two
            // cross.
            using (Pen canetaEnviados = new Pen(CorEnviados, Tema.F(2f))) {
                canetaEnviados.LineJoin = LineJoin.Round;
                canetaEnviados.DashPattern = new float[] { 2.2f, 1.6f };
                canetaEnviados.DashCap = DashCap.Round;
                g.DrawCurve(canetaEnviados, pontosTx, Tensao);
            }
            using (Pen canetaRecebidos = new Pen(cor, Tema.F(2.2f))) {
                canetaRecebidos.LineJoin = LineJoin.Round;
                g.DrawCurve(canetaRecebidos, pontosRx, Tensao);
            }
            // The clip is restored before the markers, so rings near the edges are not cut.
            g.Restore(estado);
            // Only live mode marks the newest point with a halo and a ring.
            if (periodo == null) {
                PointF ponta = pontosRx[pontosRx.Length - 1];
                Desenho.Ponto(g, ponta.X, ponta.Y, Tema.F(8f), Color.FromArgb(45, cor));
                Anel(g, ponta.X, ponta.Y, cor);
            }
            // A hovered real sample replaces the peak label with the tooltip.
            if (indiceHover >= inicio) {
                PintarCursor(g, area, max);
                return;
            }
            PintarPico(g, area, max, inicio);
        }

        private void PintarLegenda(Graphics g) {
            Font fonte = Tema.Sans(8.75f);
            // The two legend entries run left to right: each has a 16-unit mark, a gap, its text
            // and an 18-unit space. The badge is right-aligned, with a green dot when live and a
            // muted one in period mode.
            int x = Tema.D(18);
            int topo = Tema.D(14);
            int altura = Tema.D(18);
            string[] nomes = new string[] { "Recebido (download)", "Enviado (upload)" };
            for (int i = 0; i < 2; i++) {
                PintarMarcaLegenda(g, new RectangleF(x, topo + altura / 2f - Tema.F(1.25f), Tema.D(16), Tema.F(2.5f)),
                    i == 0 ? cor : CorEnviados, i == 1);
                x += Tema.D(22);
                int largura = Desenho.Largura(nomes[i], fonte) + 2;
                Desenho.Texto(g, nomes[i], fonte, new Rectangle(x, topo, largura, altura), Tema.TextoSecundario);
                x += largura + Tema.D(18);
            }
            Font mono = Tema.Mono(7.5f);
            string selo = TextoSelo;
            int larguraSelo = Desenho.Largura(selo, mono) + 2;
            int xSelo = Width - Tema.D(20) - larguraSelo;
            Desenho.Ponto(g, xSelo - Tema.F(9f), topo + altura / 2f, Tema.F(3.5f),
                periodo == null ? Tema.Verde : Tema.TextoMudo);
            Desenho.Texto(g, selo, mono, new Rectangle(xSelo, topo, larguraSelo, altura), Tema.TextoMudo);
        }

        private string TextoSelo {
            get {
                if (periodo != null) {
                    return periodo.Rotulo ?? "";
                }
                return "AO VIVO · 1 s";
            }
        }

        public int EsquerdaDoSelo {
            get {
                // This repeats PintarLegenda's badge arithmetic plus the dot's offset and radius
                // to give the badge's left edge. It must change together with that code.
                return Width - Tema.D(20) - (Desenho.Largura(TextoSelo, Tema.Mono(7.5f)) + 2)
                    - (int)Math.Ceiling(Tema.F(9f) + Tema.F(3.5f));
            }
        }

        public GraficoFluxo CopiaParaImagem(int largura, int altura) {
            // The copy shares the same series arrays, has its ceiling settled on the target and
            // has no hover, so an offscreen render shows the final scale. Its timer is never
            // started.
            return new GraficoFluxo {
                cor = cor,
                periodo = periodo,
                rx = rx,
                tx = tx,
                preenchidas = preenchidas,
                hora = hora,
                passo = passo,
                tetoAlvo = tetoAlvo,
                tetoExibido = tetoAlvo,
                indiceHover = -1,
                Size = new Size(largura, altura)
            };
        }

        private void PintarGrade(Graphics g, RectangleF r, float max) {
            Font mono = Tema.Mono(7.5f);
            // The unit comes from the target ceiling, not the animated one, so the labels do not
            // switch units mid-animation.
            float unidade = EscalaEixo.Unidade(tetoAlvo);
            int larguraEixo = LarguraEixoY;
            int alturaTexto = Tema.D(14);
            using (Pen linha = new Pen(Tema.Separador, 1f))
            using (Pen linhaBase = new Pen(Tema.BordaInterna, 1f)) {
                // Gridlines are drawn at multiples of passo up to max. The 0.01% tolerance absorbs
                // float error at the top line, and the count is capped at 65. The y value is
                // rounded and offset by 0.5 so each 1-unit line falls on a single pixel row.
                for (int i = 0; i <= 64; i++) {
                    float v = i * passo;
                    if (v > max * 1.0001f) {
                        break;
                    }
                    float y = (float)Math.Round(Y(v, r, max)) + 0.5f;
                    g.DrawLine(i == 0 ? linhaBase : linha, r.X, y, r.Right, y);
                    Desenho.Texto(g, i == 0 ? "0" : Formato.TaxaEixo(v, unidade), mono,
                        new Rectangle((int)r.X - larguraEixo - Tema.D(2), (int)(y - alturaTexto / 2f), larguraEixo, alturaTexto),
                        Tema.TextoMudo, ADireita);
                }
            }
            if (rx.Length < 2) {
                return;
            }
            float dx = r.Width / (rx.Length - 1);
            if (periodo != null) {
                PintarMarcasTempo(g, r, mono, alturaTexto, dx);
                return;
            }
            // In live mode each tick sits n samples before the last one. For example, with 60
            // samples, n = 15 maps to index 44. "agora" is right-aligned at the newest point,
            // while the others are centered and get a dashed vertical line.
            foreach (int n in MarcasSegundos) {
                int indice = rx.Length - 1 - n;
                if (indice < 0) {
                    continue;
                }
                float x = r.X + indice * dx;
                string rotulo = n == 0 ? "agora" : "−" + n.ToString(CultureInfo.InvariantCulture) + " s";
                int largura = Desenho.Largura(rotulo, mono) + 2;
                int esquerda = n == 0 ? (int)(x - largura) : (int)(x - largura / 2f);
                Desenho.Texto(g, rotulo, mono, new Rectangle(esquerda, (int)r.Bottom + Tema.D(8), largura, alturaTexto), Tema.TextoMudo);
                if (n != 0) {
                    using (Pen tracejada = new Pen(Tema.Separador, 1f)) {
                        tracejada.DashPattern = new float[] { 2f, 3f };
                        g.DrawLine(tracejada, x, r.Y, x, r.Bottom);
                    }
                }
            }
        }

        private void PintarMarcasTempo(Graphics g, RectangleF r, Font fonte, int alturaTexto, float dx) {
            int n = rx.Length;
            // Up to 5 marks are spread evenly over the indices. With 97 buckets they fall at 0,
            // 24, 48, 72 and 96. The caller guarantees at least 2 samples, so marcas − 1 is never
            // zero.
            int marcas = Math.Min(MarcasTempo, n);
            double duracao = n * periodo.SegundosPorBalde;
            for (int m = 0; m < marcas; m++) {
                int indice = (int)Math.Round((double)(m * (n - 1)) / (marcas - 1));
                float x = r.X + indice * dx;
                string rotulo = RotuloEixo(periodo.InicioLocal.AddSeconds(indice * periodo.SegundosPorBalde), duracao);
                int largura = Desenho.Largura(rotulo, fonte) + 2;
                // The first label is left-aligned and the last is right-aligned, so both stay
                // inside the plot; the middle labels are centered.
                int esquerda = m == marcas - 1 ? (int)(x - largura) : m == 0 ? (int)x : (int)(x - largura / 2f);
                Desenho.Texto(g, rotulo, fonte, new Rectangle(esquerda, (int)r.Bottom + Tema.D(8), largura, alturaTexto), Tema.TextoMudo);
                if (m > 0 && m < marcas - 1) {
                    using (Pen tracejada = new Pen(Tema.Separador, 1f)) {
                        tracejada.DashPattern = new float[] { 2f, 3f };
                        g.DrawLine(tracejada, x, r.Y, x, r.Bottom);
                    }
                }
            }
        }

        private static void Anel(Graphics g, float x, float y, Color cor) {
            // A card-colored disc under a smaller colored disc draws a ring that stands out from
            // the curve beneath it.
            Desenho.Ponto(g, x, y, Tema.F(5.5f), Tema.Cartao);
            Desenho.Ponto(g, x, y, Tema.F(3.8f), cor);
        }

        private void PintarPico(Graphics g, RectangleF r, float max, int inicio) {
            ResumoSerie resumo = ResumoSerie.De(rx, null, preenchidas);
            // The peak label is skipped when the peak falls in padding, is zero, or is the last
            // point.
            if (resumo.IndicePico < inicio || resumo.Pico <= 0f || resumo.IndicePico == rx.Length - 1) {
                return;
            }
            float dx = r.Width / (rx.Length - 1);
            float x = r.X + resumo.IndicePico * dx;
            float y = Y(resumo.Pico, r, max);
            Anel(g, x, y, cor);
            Font mono = Tema.Mono(7.5f);
            string texto = "pico " + Formato.Taxa(resumo.Pico);
            int largura = Desenho.Largura(texto, mono) + Tema.D(12);
            int altura = Tema.D(18);
            // The box is centered on the peak but kept inside the plot horizontally. It moves
            // below the point when placing it above would rise more than 14 units over the plot's
            // top.
            float esquerda = Math.Max(r.X, Math.Min(r.Right - largura, x - largura / 2f));
            float topo = y - altura - Tema.D(8);
            if (topo < r.Y - Tema.D(14)) {
                topo = y + Tema.D(8);
            }
            Rectangle caixa = new Rectangle((int)esquerda, (int)topo, largura, altura);
            Desenho.Preencher(g, caixa, Tema.F(5f), Tema.FundoDica);
            Desenho.Contornar(g, caixa, Tema.F(5f), Tema.BordaBotao, 1f);
            Desenho.Texto(g, texto, mono, caixa, Tema.TextoPrimario, Centralizado);
        }

        private void PintarCursor(Graphics g, RectangleF r, float max) {
            int i = indiceHover;
            float dx = r.Width / (rx.Length - 1);
            float x = r.X + i * dx;
            using (Pen guia = new Pen(Tema.TextoMudo, 1f)) {
                guia.DashPattern = new float[] { 2f, 2f };
                g.DrawLine(guia, x, r.Y, x, r.Bottom);
            }
            // The sent ring goes first, so the received ring sits on top when the two values
            // coincide.
            Anel(g, x, Y(tx[i], r, max), CorEnviados);
            Anel(g, x, Y(rx[i], r, max), cor);

            bool doPeriodo = periodo != null;
            string titulo;
            if (doPeriodo) {
                titulo = TituloBalde(periodo, i);
            } else {
                // For example, with hora at 12:00:30 and the hovered point 3 samples from the end,
                // the title is "há 3 s · 12:00:27".
                int atras = rx.Length - 1 - i;
                titulo = (atras == 0 ? "agora" : "há " + atras.ToString(CultureInfo.InvariantCulture) + " s")
                    + (hora != DateTime.MinValue
                        ? " · " + hora.AddSeconds(-atras).ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                        : "");
            }
            // Period mode adds a fourth row, the bucket's volume. The last bucket is labelled "em
            // curso" when the period reports it as partial.
            int linhas = doPeriodo ? 4 : 3;
            string[] nomes = new string[] {
                "Recebido", "Enviado", "Total",
                periodo != null && periodo.UltimoParcial && i == rx.Length - 1 ? "Volume (em curso)" : "Volume"
            };
            float[] valores = new float[] { rx[i], tx[i], rx[i] + tx[i] };
            int margem = Tema.D(12);
            int alturaLinha = Tema.D(20);
            int largura = Tema.D(doPeriodo ? 244 : 196);
            int altura = Tema.D(30) + linhas * alturaLinha + Tema.D(6);
            int larguraNome = Tema.D(doPeriodo ? 128 : 80);
            // The tooltip opens to the right of the cursor, flips to the left when it would pass
            // the plot's right edge, and never starts left of the plot.
            float esquerda = x + Tema.D(14);
            if (esquerda + largura > r.Right) {
                esquerda = x - Tema.D(14) - largura;
            }
            Rectangle caixa = new Rectangle((int)Math.Max(r.X, esquerda), (int)r.Y + Tema.D(4), largura, altura);
            Desenho.Preencher(g, caixa, Tema.F(8f), Tema.FundoDica);
            Desenho.Contornar(g, caixa, Tema.F(8f), Tema.BordaBotao, 1f);
            Desenho.Texto(g, titulo, Tema.Mono(7.75f),
                new Rectangle(caixa.X + margem, caixa.Y + Tema.D(8), largura - 2 * margem, Tema.D(16)), Tema.TextoSecundario);
            int y = caixa.Y + Tema.D(30);
            for (int l = 0; l < linhas; l++) {
                int xLinha = caixa.X + margem;
                if (l < 2) {
                    PintarMarcaLegenda(g, new RectangleF(xLinha, y + alturaLinha / 2f - Tema.F(1.25f), Tema.D(12), Tema.F(2.5f)),
                        l == 0 ? cor : CorEnviados, l == 1);
                }
                xLinha += Tema.D(18);
                Desenho.Texto(g, nomes[l], Tema.Sans(9f), new Rectangle(xLinha, y, larguraNome, alturaLinha),
                    l >= 2 ? Tema.TextoSecundario : Tema.TextoPrimario);
                // Row 3 exists only in period mode, so periodo is never null here. The volume is
                // the combined rate multiplied by that bucket's duration.
                string valor = l == 3
                    ? Formato.Bytes((rx[i] + tx[i]) * periodo.DuracaoDoBalde(i))
                    : Formato.Taxa(valores[l]);
                Desenho.Texto(g, valor, Tema.MonoSemi(9f),
                    new Rectangle(caixa.Right - margem - Tema.D(90), y, Tema.D(90), alturaLinha),
                    Tema.TextoPrimario, ADireita);
                y += alturaLinha;
            }
        }
    }
}
