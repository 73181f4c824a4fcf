/*
 * Custom-painted WinForms controls: a button, a button with a pending-count badge, a window header
 * and an information strip. Botao works out its colours from its style and from its hover,
 * pressed, focus and enabled state, then lays its glyph, text, counter and right glyph side by
 * side. BotaoSonda paints a badge on top of the base button. Cabecalho and Faixa own Botao
 * children: each positions them in OnLayout, and their own OnPaint reads those positions to place
 * and limit its text. Every property setter calls Invalidate, so a change shows on the next paint.
 */
using System.Drawing.Drawing2D;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro {
	#region Botoes

	/// <summary>
	/// Button painted entirely in OnPaint. hover and pressionado come from the mouse handlers, and
	/// keyboard activation goes through OnKeyDown, so both paths reach the same OnClick.
	/// </summary>
	public class Botao : Elemento {

		private string glifo;
		private string glifoDireita;
		private string textoHover;
		private int contador;
		private bool hover;
		private bool pressionado;
		private bool compacto;
		private bool ativo;
		private EstiloBotao estilo;
		/// <summary>
		/// When this is null, hovering keeps estilo and OnPaint only lightens the fill. When it is
		/// set, hovering swaps the whole palette.
		/// </summary>
		private EstiloBotao? estiloHover;
		private float raio = 8;

		public Botao() {
			SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
			TabStop = true;
			Cursor = Cursors.Hand;
			Font = Tema.SansSemi(9f);
		}

		public string Glifo {
			get { return glifo; }
			set { glifo = value; Invalidate(); }
		}

		public string GlifoDireita {
			get { return glifoDireita; }
			set { glifoDireita = value; Invalidate(); }
		}

		public string TextoHover {
			get { return textoHover; }
			set { textoHover = value; Invalidate(); }
		}

		public int Contador {
			get { return contador; }
			// Invalidates only when the value actually changes, so the counter can be set
			// repeatedly without forcing a repaint.
			set { if (contador != value) { contador = value; Invalidate(); } }
		}

		public bool Compacto {
			get { return compacto; }
			set { compacto = value; Invalidate(); }
		}

		public bool Ativo {
			get { return ativo; }
			set { ativo = value; Invalidate(); }
		}

		public float Raio {
			get { return raio; }
			set { raio = value; Invalidate(); }
		}

		public EstiloBotao Estilo {
			get { return estilo; }
			set { estilo = value; Invalidate(); }
		}

		public EstiloBotao? EstiloHover {
			get { return estiloHover; }
			set { estiloHover = value; Invalidate(); }
		}

		protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
		protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
		/// <summary>
		/// Clears pressionado as well as hover, so dragging off the button with the mouse held down
		/// does not leave the darkened pressed fill.
		/// </summary>
		protected override void OnMouseLeave(EventArgs e) { hover = false; pressionado = false; Invalidate(); base.OnMouseLeave(e); }
		protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
		protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
		protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }

		protected override void OnMouseDown(MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) { pressionado = true; Invalidate(); }
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			pressionado = false;
			Invalidate();
			base.OnMouseUp(e);
		}

		protected override bool IsInputKey(Keys keyData) {
			// Marks Return as an input key so it reaches OnKeyDown on this control instead of
			// being consumed by the form's dialog-key processing.
			return keyData == Keys.Return || base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			// Space and Return raise Click only while enabled, and Handled stops the key from
			// being processed further.
			if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) {
				e.Handled = true;
				OnClick(EventArgs.Empty);
			}
			base.OnKeyDown(e);
		}

		private string TextoAtual {
			// Hover text replaces Text only when the pointer is over an enabled button and the
			// hover text is non-empty.
			get { return hover && Enabled && !string.IsNullOrEmpty(textoHover) ? textoHover : Text; }
		}

		private EstiloBotao EstiloAtual {
			get { return hover && Enabled && estiloHover.HasValue ? estiloHover.Value : estilo; }
		}

		/// <summary>
		/// Fantasma returns Color.Empty for fill and border. OnPaint tests IsEmpty and skips those
		/// shapes, so that style has no box at all.
		/// </summary>
		private static void Paleta(EstiloBotao e, out Color fundo, out Color borda, out Color texto) {
			switch (e) {
				case EstiloBotao.Primario:
					fundo = Tema.VerdeForte; borda = Tema.VerdeForte; texto = Tema.TextoSobreVerde; return;
				case EstiloBotao.Alerta:
					fundo = Tema.Tinta(Tema.Ambar, 0.13f); borda = Tema.Tinta(Tema.Ambar, 0.55f); texto = Tema.Ambar; return;
				case EstiloBotao.Aviso:
					fundo = Tema.Tinta(Tema.Ambar, 0.22f); borda = Tema.Ambar; texto = Tema.Mistura(Tema.Ambar, Color.White, 0.35f); return;
				case EstiloBotao.Perigo:
					fundo = Tema.Tinta(Tema.Vermelho, 0.13f); borda = Tema.Tinta(Tema.Vermelho, 0.55f); texto = Tema.Vermelho; return;
				case EstiloBotao.Fantasma:
					fundo = Color.Empty; borda = Color.Empty; texto = Tema.TextoSecundario; return;
				default:
					fundo = Tema.FundoBotao; borda = Tema.BordaBotao; texto = Tema.TextoPrimario; return;
			}
		}

		private int Espaco { get { return Tema.D(7f); } }
		private int LadoGlifo { get { return Tema.D(15f); } }
		private Font FonteContador { get { return Tema.MonoSemi(7.5f); } }

		private int LarguraContador() {
			// A zero or negative counter takes no space, and OnPaint then draws no pill. A
			// positive one is at least D(18) wide, or its text width plus D(10) when that is
			// larger.
			if (contador <= 0) return 0;
			return Math.Max(Tema.D(18f), Desenho.Largura(contador.ToString(CultureInfo.InvariantCulture), FonteContador) + Tema.D(10f));
		}

		private int LarguraConteudo(string texto) {
			// Adds the width of each present part in drawing order. Espaco is added only between
			// parts, never before the first. A glyph plus text 40 wide gives LadoGlifo + Espaco +
			// 40.
			int total = 0;
			if (!string.IsNullOrEmpty(glifo)) total += LadoGlifo;
			if (!string.IsNullOrEmpty(texto)) total += (total > 0 ? Espaco : 0) + Desenho.Largura(texto, Font);
			int c = LarguraContador();
			if (c > 0) total += (total > 0 ? Espaco : 0) + c;
			if (!string.IsNullOrEmpty(glifoDireita)) total += (total > 0 ? Espaco : 0) + Tema.D(12f);
			return total;
		}

		// Largura que um botão de texto pede ao painel. No modo compacto é um quadrado
		public int LarguraPreferida() {
			// A compact button is square. Before its height is set it falls back to D(32).
			if (compacto) return Height > 0 ? Height : Tema.D(32f);
			int l1 = LarguraConteudo(Text);
			// Takes the wider of the normal and hover content, so swapping to the hover text on
			// mouse-over does not clip it. D(13) of padding is added on each side.
			int l2 = string.IsNullOrEmpty(textoHover) ? 0 : LarguraConteudo(textoHover);
			return Math.Max(l1, l2) + 2 * Tema.D(13f);
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			Fundo(g);

			Color fundo, borda, texto;
			EstiloBotao e2 = EstiloAtual;
			Paleta(e2, out fundo, out borda, out texto);

			// Fantasma uses Selecao as its fill on hover. Because ativo is checked afterwards, an
			// active button keeps green text even while hovered.
			if (e2 == EstiloBotao.Fantasma) {
				if (hover && Enabled) { fundo = Tema.Selecao; texto = Tema.TextoPrimario; }
				if (ativo) texto = Tema.Verde;
			}
			else if (hover && Enabled) {
				// Primario switches to Verde on hover. Every other style blends 6% white into its
				// own fill.
				fundo = e2 == EstiloBotao.Primario ? Tema.Verde : Tema.Mistura(fundo, Color.White, 0.06f);
			}
			// Pressing darkens the colour already chosen for hover by 12% black. It only applies
			// when there is a fill, so a ghost button that is not hovered shows no press.
			if (pressionado && Enabled && !fundo.IsEmpty) fundo = Tema.Mistura(fundo, Color.Black, 0.12f);
			if (!Enabled) {
				// Disabled buttons fade the fill 45% and the text 50% toward Tema.Fundo.
				if (!fundo.IsEmpty) fundo = Tema.Mistura(fundo, Tema.Fundo, 0.45f);
				texto = Tema.Mistura(texto, Tema.Fundo, 0.50f);
			}

			RectangleF rect = new RectangleF(0, 0, Width, Height);
			if (!fundo.IsEmpty) Desenho.Preencher(g, rect, Tema.F(raio), fundo);
			if (!borda.IsEmpty) Desenho.Contornar(g, rect, Tema.F(raio), borda, 1.0f);
			if (Focused && ShowFocusCues)
				Desenho.Contornar(g, RectangleF.Inflate(rect, -Tema.F(2f), -Tema.F(2f)), Tema.F(raio - 2f), Tema.Foco, Tema.F(1.5f));

			string textoAtual = TextoAtual;
			// In compact mode only the glyph width is centred. The return below ends painting
			// there, so text, counter and right glyph never appear on a compact button.
			int larguraConteudo = compacto ? LadoGlifo : LarguraConteudo(textoAtual);
			int x = (Width - larguraConteudo) / 2;
			int cy = Height / 2;

			if (!string.IsNullOrEmpty(glifo)) {
				Desenho.Glifo(g, glifo, Tema.Icones(compacto ? 9.75f : 9.75f),
					new RectangleF(x, cy - LadoGlifo / 2f, LadoGlifo, LadoGlifo), texto);
				x += LadoGlifo + Espaco;
			}
			if (compacto) return;

			if (!string.IsNullOrEmpty(textoAtual)) {
				int larguraTexto = Desenho.Largura(textoAtual, Font);
				// The text box is two pixels wider than the measured text but is clipped at the
				// right edge, so long text cannot paint past the button.
				Desenho.Texto(g, textoAtual, Font, new Rectangle(x, 0, Math.Min(larguraTexto + 2, Width - x), Height), texto);
				x += larguraTexto + Espaco;
			}

			int wc = LarguraContador();
			if (wc > 0) {
				int hc = Tema.D(18f);
				Rectangle caixa = new Rectangle(x, cy - hc / 2, wc, hc);
				// The counter pill has radius hc/2, which rounds its ends into semicircles.
				Desenho.Preencher(g, caixa, hc / 2f, Tema.Tinta(Tema.Vermelho, 0.22f));
				Desenho.Contornar(g, caixa, hc / 2f, Tema.Tinta(Tema.Vermelho, 0.55f), 1f);
				Desenho.Texto(g, contador.ToString(CultureInfo.InvariantCulture), FonteContador, caixa, Tema.Vermelho,
					TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
					TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
				x += wc + Espaco;
			}
			if (!string.IsNullOrEmpty(glifoDireita)) {
				// The right glyph box is D(12) tall and starts D(6) above centre, which centres it
				// vertically.
				Desenho.Glifo(g, glifoDireita, Tema.Icones(8.25f), new RectangleF(x, cy - Tema.D(6f), Tema.D(12f), Tema.D(12f)), texto);
			}
		}
	}

	// O selo só mostra uma pendência real. 0 não mostra selo nenhum e o ícone é a antena parada
	public class BotaoSonda : Botao {

		/// <summary>
		/// Counts above this value appear as the value followed by "+".
		/// </summary>
		public const int MaximoNoSelo = 9;
		private int pendentes;
		private bool critico;

		public BotaoSonda() { Glifo = "\uEA18"; }

		public int Pendentes {
			get { return pendentes; }
			set {
				// Negative values are clamped to 0. An unchanged value returns early, so the glyph
				// is not reassigned and no repaint is triggered.
				int v = Math.Max(0, value);
				if (pendentes == v) return;
				pendentes = v;
				Glifo = v > 0 ? "\uE730" : "\uEA18";
				Invalidate();
			}
		}

		public bool Critico {
			get { return critico; }
			set { if (critico != value) { critico = value; Invalidate(); } }
		}

		public static string TextoSelo(int n) {
			// 3 gives "3", and 12 gives "9+".
			return n <= MaximoNoSelo ? n.ToString(CultureInfo.InvariantCulture) : MaximoNoSelo.ToString(CultureInfo.InvariantCulture) + "+";
		}

		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);
			// The badge is drawn after the base button and sits in the top-right corner. A width
			// of D(19) makes room for the longer "9+" text, while single digits use a D(14)
			// circle.
			if (pendentes <= 0) return;

			Graphics g = e.Graphics;
			int h = Tema.D(14f);
			int w = pendentes > MaximoNoSelo ? Tema.D(19f) : h;
			Rectangle caixa = new Rectangle(Width - w, 0, w, h);
			Color cor = critico ? Tema.Vermelho : Tema.Ambar;

			// Um recorte do fundo do botão fecha a borda do ícone e o selo não parece sobreposto
			Desenho.Preencher(g, RectangleF.Inflate(caixa, Tema.F(1.5f), Tema.F(1.5f)), h / 2f + Tema.F(1.5f), BackColor);
			Desenho.Preencher(g, caixa, h / 2f, cor);
			Desenho.Texto(g, TextoSelo(pendentes), Tema.MonoSemi(7f), caixa, Tema.TextoSobreVerde,
				TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
				TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
		}
	}

	#endregion

	#region Cabecalho

	/// <summary>
	/// Title bar with five compact ghost buttons on the right. Pressing the left mouse button on
	/// the bar starts a window drag, and the top edge lets mouse hits through.
	/// </summary>
	public class Cabecalho : Elemento {

		public readonly BotaoSonda BotaoSonda = new BotaoSonda();
		public readonly Botao BotaoTransparencia = new Botao();
		public readonly Botao BotaoFixar = new Botao();
		public readonly Botao BotaoRecolher = new Botao();
		public readonly Botao BotaoFechar = new Botao();

		private string titulo = "";
		private string versao = "";
		private Color corPonto = Tema.TextoMudo;

		public Cabecalho() {
			BackColor = Tema.FundoCabecalho;
			foreach (Botao b in new Botao[] { BotaoSonda, BotaoTransparencia, BotaoFixar, BotaoRecolher, BotaoFechar }) {
				b.Compacto = true;
				b.Estilo = EstiloBotao.Fantasma;
				b.Raio = 6;
				// Each child button copies the header's BackColor. BotaoSonda also uses this
				// colour for the ring around its badge.
				b.BackColor = BackColor;
				Controls.Add(b);
			}
			BotaoTransparencia.Glifo = "\uE793";
			BotaoFixar.Glifo = "\uE718";
			BotaoRecolher.Glifo = "\uE70E";
			BotaoFechar.Glifo = "\uE8BB";
		}

		public string Titulo { get { return titulo; } set { titulo = value ?? ""; Invalidate(); } }
		public string Versao { get { return versao; } set { versao = value ?? ""; Invalidate(); } }
		public Color CorPonto { get { return corPonto; } set { if (corPonto != value) { corPonto = value; Invalidate(); } } }

		protected override void OnLayout(LayoutEventArgs levent) {
			base.OnLayout(levent);
			int lado = Tema.D(30f);
			int x = Width - Tema.D(10f) - lado;
			int y = (Height - lado) / 2;
			// Buttons are placed right to left starting with BotaoFechar, so BotaoSonda ends up
			// leftmost. OnPaint uses its Left as the right limit for the title.
			foreach (Botao b in new Botao[] { BotaoFechar, BotaoRecolher, BotaoFixar, BotaoTransparencia, BotaoSonda }) {
				b.SetBounds(x, y, lado, lado);
				x -= lado + Tema.D(4f);
			}
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			Fundo(g);
			float cy = Height / 2f;

			Desenho.Ponto(g, Tema.F(21f), cy, Tema.F(5f), corPonto);

			int x = Tema.D(34f);
			int limite = BotaoSonda.Left - Tema.D(10f);
			Font fontVersao = Tema.Mono(7.5f);
			// The version pill width is its text width plus D(12). An empty version takes no space
			// and draws no pill.
			int wVersao = string.IsNullOrEmpty(versao) ? 0 : Desenho.Largura(versao, fontVersao) + Tema.D(12f);
			Font fontTitulo = Tema.SansSemi(9.75f);
			// The title is cut short so that, with the version pill and a D(10) gap after it,
			// everything ends before the limit.
			int wTitulo = Math.Min(Desenho.Largura(titulo, fontTitulo) + 2, limite - x - (wVersao > 0 ? wVersao + Tema.D(10f) : 0));
			Desenho.Texto(g, titulo, fontTitulo, new Rectangle(x, 0, wTitulo, Height), Tema.TextoPrimario);

			if (wVersao > 0) {
				int h = Tema.D(19f);
				Rectangle caixa = new Rectangle(x + wTitulo + Tema.D(10f), (Height - h) / 2, wVersao, h);
				Desenho.Preencher(g, caixa, Tema.F(5f), Tema.FundoBotao);
				Desenho.Contornar(g, caixa, Tema.F(5f), Tema.BordaBotao, 1f);
				Desenho.Texto(g, versao, fontVersao, caixa, Tema.TextoSecundario,
					TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
					TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
			}

			Desenho.Traco(g, Tema.Borda, 0, Height - 1, Width);
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left) return;
			Form frm = FindForm();
			if (frm == null) return;
			Point antes = frm.Location;

			// Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION hands the drag to the
			// system's window-move loop. SendMessage returns only when that loop ends.
			Nativo.ReleaseCapture();
			Nativo.SendMessage(frm.Handle, Nativo.WM_NCLBUTTONDOWN, (IntPtr)Nativo.HTCAPTION, IntPtr.Zero);

			PainelRede painel = frm as PainelRede;
			// Comparing the form's location before and after tells a real drag from a simple
			// click. Only a real drag clears Ancorado on a PainelRede.
			if (painel != null && frm.Location != antes) painel.Ancorado = false;
		}

		protected override void WndProc(ref Message m) {
			if (m.Msg == Nativo.WM_NCHITTEST) {
				Point p = PointToClient(Nativo.Ponto(m.LParam));
				// Hits in the top D(5) pixels answer HTTRANSPARENT, so that strip passes the hit
				// test to the window underneath instead of this control.
				if (p.Y < Tema.D(5f)) {
					m.Result = (IntPtr)Nativo.HTTRANSPARENT;
					return;
				}
			}
			base.WndProc(ref m);
		}
	}

	#endregion

	#region Faixa informativa da janela principal

	/// <summary>
	/// Strip whose colours and icon follow the estado string. Its action button is right-aligned
	/// and the text fills the space between the icon and that button.
	/// </summary>
	public class Faixa : Elemento {

		public readonly Botao BotaoAcao = new Botao();

		private string estado = "inativo";
		private string titulo = "";
		private string subtitulo = "";

		public Faixa() {
			BotaoAcao.Glifo = "\uE7E8";
			BotaoAcao.Font = Tema.SansSemi(9.75f);
			BotaoAcao.Raio = 9;
			Controls.Add(BotaoAcao);
		}

		/// <summary>
		/// A null value resets to "inativo", which CorEstado maps to TextoSecundario. Any other
		/// state gets its colour from Tema.Cor.
		/// </summary>
		public string Estado { get { return estado; } set { estado = value ?? "inativo"; Invalidate(); } }
		public string Titulo { get { return titulo; } set { titulo = value ?? ""; Invalidate(); } }
		public string Subtitulo { get { return subtitulo; } set { subtitulo = value ?? ""; Invalidate(); } }

		public Color CorEstado { get { return estado == "inativo" ? Tema.TextoSecundario : Tema.Cor(estado); } }

		protected override void OnLayout(LayoutEventArgs levent) {
			base.OnLayout(levent);
			int altura = Tema.D(36f);
			// The action button is at least D(104) wide and grows to fit its preferred width.
			int largura = Math.Max(Tema.D(104f), BotaoAcao.LarguraPreferida());
			BotaoAcao.SetBounds(Width - Tema.D(14f) - largura, (Height - altura) / 2, largura, altura);
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			Desenho.Preparar(g);
			Color cor = CorEstado;
			Rectangle area = ClientRectangle;
			// LinearGradientBrush rejects a rectangle with zero width or height, so painting stops
			// here for an empty control.
			if (area.Width <= 0 || area.Height <= 0) return;

			// An angle of 0 runs the gradient left to right, from the tinted state colour to
			// Tema.Fundo.
			using (LinearGradientBrush pincel = new LinearGradientBrush(
				area, Tema.Tinta(cor, 0.12f), Tema.Fundo, 0f))
				g.FillRectangle(pincel, area);

			// The button sits at the right end of the gradient, where the colour is Tema.Fundo, so
			// its background matches the strip behind it.
			BotaoAcao.BackColor = Tema.Fundo;

			int lado = Tema.D(38f);
			int x = Tema.D(14f);
			int cy = (Height - lado) / 2;
			RectangleF quadro = new RectangleF(x, cy, lado, lado);
			Desenho.Preencher(g, quadro, Tema.F(9f), Tema.Tinta(cor, 0.16f));
			Desenho.Contornar(g, quadro, Tema.F(9f), Tema.Tinta(cor, 0.45f), 1f);

			// "falha" and "aviso" share one glyph and every other state uses the other. "ok" also
			// draws a small glyph over it, shifted down by F(1).
			string glifo = estado == "falha" || estado == "aviso" ? "\uE730" : "\uEA18";
			Desenho.Glifo(g, glifo, Tema.Icones(13f), quadro, cor);
			if (estado == "ok") {
				RectangleF olho = new RectangleF(quadro.X, quadro.Y + Tema.F(1f), quadro.Width, quadro.Height);
				Desenho.Glifo(g, "\uE73E", Tema.Icones(6.5f), olho, cor);
			}

			int esquerda = x + lado + Tema.D(12f);
			// The text column runs from after the icon to D(12) before the button. It relies on
			// OnLayout having already placed BotaoAcao.
			int larguraTexto = BotaoAcao.Left - Tema.D(12f) - esquerda;
			int altTitulo = Tema.D(19f);
			int altSub = Tema.D(17f);
			// Centres the title, the D(2) gap and the subtitle vertically as one block.
			int y = (Height - altTitulo - altSub - Tema.D(2f)) / 2;
			Desenho.Texto(g, titulo, Tema.SansSemi(10.5f), new Rectangle(esquerda, y, larguraTexto, altTitulo), Tema.TextoPrimario);
			Desenho.Texto(g, subtitulo, Tema.Sans(9f), new Rectangle(esquerda, y + altTitulo + Tema.D(2f), larguraTexto, altSub), cor);

			Desenho.Traco(g, Tema.Borda, 0, Height - 1, Width);
		}
	}

	#endregion
}
