/*
 * Draws a scrollable, sortable per-process traffic table for one network adapter, with a title row
 * holding limit and period tabs and an eye button, and three summary cards whose bars are split
 * into proportional segments. A VisaoServicos assigned through Visao supplies the rows and card
 * slices. Recalcular turns it into a cached list of ItemTab entries with vertical offsets, column
 * geometry and an optional expanded detail block, and it rebuilds only when sujo is set or the
 * width changed. Painting, hit testing, tooltips and the mouse and keyboard handlers all call
 * Recalcular first and then read the same itens, colX/colW/colOn and topo state, so any setter
 * that changes content must set sujo and invalidate. CopiaParaImagem builds a detached copy tall
 * enough to show every kept row, for rendering as an image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro {
public class PainelServicos : Elemento {
	/// <summary>
	/// Row cap applied by Recalcular and LinhasVisiveis when soTop10 is on; the same number is used
	/// in the first limit tab's label and in Posicionar's width estimate.
	/// </summary>
	public const int MaximoTop = 10;
	/// <summary>
	/// Pixels scrolled per standard wheel notch; OnMouseWheel scales it by Delta / 120, so a Delta
	/// of 120 moves 48 pixels.
	/// </summary>
	public const int PassoRolagem = 48;
	/// <summary>
	/// Tension passed to both AddCurve and DrawCurve in PintarMini, so the filled area and its
	/// outline follow the same spline.
	/// </summary>
	public const float TensaoMini = 0.3f;
	/// <summary>
	/// These two values are the indices of the AbasPeriodo tabs and the only values the Periodo
	/// setter stores; any other input is turned into PeriodoSessenta.
	/// </summary>
	public const int PeriodoSessenta = 0;
	public const int PeriodoSessao = 1;

	/// <summary>
	/// Column indices into colX, colW, colOn and the header title array, in left-to-right order;
	/// NumColunas must stay one past the last index.
	/// </summary>
	const int ColPos = 0;
	const int ColProcesso = 1;
	const int ColRota = 2;
	const int ColPortas = 3;
	const int ColConexoes = 4;
	const int ColGrafico = 5;
	const int ColRx = 6;
	const int ColTx = 7;
	const int ColTotal = 8;
	const int NumColunas = 9;
	/// <summary>
	/// Once the width cache holds this many entries it is cleared completely before the next
	/// insert, not trimmed.
	/// </summary>
	const int LimiteCacheLarguras = 512;

	/// <summary>
	/// Used only by Percentual, so tooltip percentages use a decimal comma.
	/// </summary>
	static readonly CultureInfo Br = new CultureInfo("pt-BR");
	public readonly Botao BotaoOlho = new Botao();
	public readonly Abas AbasLimite = new Abas();
	public readonly Abas AbasPeriodo = new Abas();
	readonly DicaEscura dica = new DicaEscura();
	/// <summary>
	/// Width cache for LarguraCacheada, keyed by font size, font name and text.
	/// </summary>
	readonly Dictionary<string, int> larguras = new Dictionary<string, int>();
	readonly List<ItemTab> itens = new List<ItemTab>();
	/// <summary>
	/// Per-column left edge, width and visibility, all filled by CalcularColunas; a hidden column
	/// keeps an X but has width 0.
	/// </summary>
	readonly int[] colX = new int[NumColunas];
	readonly int[] colW = new int[NumColunas];
	readonly bool[] colOn = new bool[NumColunas];

	VisaoServicos visao;
	Color corPlaca = JanelaFluxo.CorWifi;
	/// <summary>
	/// When true the period tabs and eye button are hidden and the limit tabs move to the right
	/// edge (see PeriodoExterno and Posicionar).
	/// </summary>
	bool periodoExterno;
	bool soTop10 = true;
	bool valoresVisiveis;
	/// <summary>
	/// Index of the selected period tab, PeriodoSessenta or PeriodoSessao.
	/// </summary>
	int periodo;
	/// <summary>
	/// Vertical scroll offset in pixels of the row area; LimitarTopo keeps it between 0 and total
	/// minus AlturaVista.
	/// </summary>
	int topo;
	/// <summary>
	/// Full content height of the row area, including the "mais" line and bottom padding, set by
	/// Recalcular.
	/// </summary>
	int total;
	/// <summary>
	/// Mouse Y and topo captured when a thumb drag starts; OnMouseMove scrolls relative to these
	/// anchors.
	/// </summary>
	int arrasteY0;
	int arrasteTopo0;
	/// <summary>
	/// Set while the tab selection is changed from code so the SelecaoMudou handlers ignore that
	/// change.
	/// </summary>
	bool silenciar;
	/// <summary>
	/// Forces the next Recalcular to rebuild; every change that alters rows, order, limits or
	/// detail text sets it.
	/// </summary>
	bool sujo = true;
	/// <summary>
	/// Width used by the last Recalcular; -1 (set on resize) forces column and row layout to be
	/// rebuilt.
	/// </summary>
	int larguraCalculada = -1;
	bool arrastando;
	/// <summary>
	/// Whether the last mouse press fell in the scrollbar strip while scrolling was possible;
	/// OnMouseClick uses it to skip row expansion.
	/// </summary>
	bool cliqueNaBarra;
	OrdemServicos ordem;
	bool ordemCrescente;
	/// <summary>
	/// Column index under the mouse in the header, or -1.
	/// </summary>
	int hoverCab = -1;
	/// <summary>
	/// Key strings use the empty string for none, never null; every comparison in the class relies
	/// on that.
	/// </summary>
	string chaveExpandida = "";
	string chaveSelecionada = "";
	string hoverChave = "";
	string textoDica = "";
	/// <summary>
	/// Unscrolled Y of the "mais N processos" line, valid only while textoMais is non-empty.
	/// </summary>
	int yMais;
	string textoMais = "";
	int reservaTitulo;
	/// <summary>
	/// Row cap set only on image copies; 0 means no extra cap.
	/// </summary>
	int limiteLinhasImagem;
	/// <summary>
	/// Largest and summed totals over every sorted row, including rows cut by the limit; they scale
	/// the total bars and the percentage tooltip.
	/// </summary>
	double maiorTotal;
	double somaTotal;
	public event EventHandler PeriodoMudou;
	public event EventHandler VisibilidadeMudou;
	public event EventHandler ChaveExpandidaMudou;

	/// <summary>
	/// Vertical stack from the top: title row, summary cards, gap, column header, then the
	/// scrolling rows.
	/// </summary>
	static int AlturaTitulo { get { return Tema.D(40); } }
	static int AlturaCartao { get { return Tema.D(92); } }
	static int VaoCartoes { get { return Tema.D(10); } }
	static int AlturaCabCol { get { return Tema.D(28); } }
	static int AlturaLinha { get { return Tema.D(44); } }
	static int AlturaMais { get { return Tema.D(34); } }
	static int LarguraBarra { get { return Tema.D(10); } }
	static int Recuo { get { return Tema.D(14); } }
	int TopoTabela { get { return AlturaTitulo + AlturaCartao + VaoCartoes; } }
	int TopoLinhas { get { return TopoTabela + AlturaCabCol; } }
	/// <summary>
	/// Height of the row viewport below the header, clamped at zero; one unit at the bottom is left
	/// for the card border.
	/// </summary>
	int AlturaVista { get { return Math.Max(0, Height - TopoLinhas - Tema.D(1)); } }

	static Font FonteCab { get { return Tema.SansSemi(7.75f); } }
	static Font FonteNome { get { return Tema.SansSemi(9f); } }
	static Font FonteSub { get { return Tema.Sans(8f); } }
	static Font FonteNum { get { return Tema.Mono(8.25f); } }
	static Font FonteRotulo { get { return Tema.Sans(8.25f); } }

	/// <summary>
	/// Sets up the tabs and eye button, wires their handlers and lays them out; the handlers only
	/// flip state, mark the layout dirty or raise events.
	/// </summary>
	public PainelServicos() {
		SetStyle(ControlStyles.Selectable, true);
		TabStop = true;
		AbasLimite.Definir(0, "Top " + MaximoTop.ToString(CultureInfo.InvariantCulture), Tema.TextoSecundario);
		AbasLimite.Definir(1, "Todos", Tema.TextoSecundario);
		AbasPeriodo.Definir(PeriodoSessenta, "60 s", Tema.TextoSecundario);
		AbasPeriodo.Definir(PeriodoSessao, "Sessão", Tema.TextoSecundario);
		BotaoOlho.Compacto = true;
		BotaoOlho.Estilo = EstiloBotao.Fantasma;
		BotaoOlho.Raio = 6f;
		AtualizarOlho();
		// A user click on the limit tab switches between the capped and full list and forces a
		// rebuild.
		AbasLimite.SelecaoMudou += delegate {
			if (silenciar) return;
			soTop10 = AbasLimite.Selecionada == 0;
			sujo = true; Invalidate();
		};
		// The period change is only stored and reported through PeriodoMudou; the handler does not
		// recompute anything here.
		AbasPeriodo.SelecaoMudou += delegate {
			if (silenciar) return;
			periodo = AbasPeriodo.Selecionada;
			if (PeriodoMudou != null) PeriodoMudou(this, EventArgs.Empty);
		};
		// Toggling visibility changes detail text, so the layout is marked dirty before
		// VisibilidadeMudou is raised.
		BotaoOlho.Click += delegate {
			valoresVisiveis = !valoresVisiveis;
			AtualizarOlho();
			sujo = true; Invalidate();
			if (VisibilidadeMudou != null) VisibilidadeMudou(this, EventArgs.Empty);
		};
		dica.SetToolTip(AbasLimite, "Quantos processos a tabela mostra");
		dica.SetToolTip(AbasPeriodo, "Período do total: últimos 60 s ou desde o início da sessão");
		Controls.AddRange(new Control[] { AbasPeriodo, AbasLimite, BotaoOlho });
		Posicionar();
	}

	/// <summary>
	/// Replacing the data keeps the expanded and selected keys only if a row with that key still
	/// exists; a null view clears both, the hover key and the scroll offset.
	/// </summary>
	public VisaoServicos Visao {
		get { return visao; }
		set {
			string antigo = chaveExpandida;
			visao = value;
			if (value == null) {
				chaveExpandida = ""; chaveSelecionada = ""; hoverChave = "";
				topo = 0;
			} else {
				if (chaveExpandida.Length > 0 && !TemChave(value, chaveExpandida)) chaveExpandida = "";
				if (chaveSelecionada.Length > 0 && !TemChave(value, chaveSelecionada)) chaveSelecionada = "";
			}
			sujo = true; Invalidate();
			// The event fires only when the expanded key actually changed, for example when the
			// expanded process disappeared from the new view.
			if (antigo != chaveExpandida && ChaveExpandidaMudou != null) ChaveExpandidaMudou(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Hiding the period tabs and eye button frees the right side of the title row, so Posicionar
	/// runs again to move the limit tabs there.
	/// </summary>
	public bool PeriodoExterno {
		get { return periodoExterno; }
		set {
			if (periodoExterno == value) return;
			periodoExterno = value;
			AbasPeriodo.Visible = !value;
			BotaoOlho.Visible = !value;
			Posicionar(); Invalidate();
		}
	}

	public Color CorPlaca { get { return corPlaca; } set { corPlaca = value; Invalidate(); } }
	/// <summary>
	/// Negative values are stored as 0; PintarTitulo subtracts this space from the room left for
	/// the title.
	/// </summary>
	public int ReservaTitulo { get { return reservaTitulo; } set { reservaTitulo = Math.Max(0, value); Invalidate(); } }

	/// <summary>
	/// The copy shares visao and the sort, limit, period and visibility settings, but its
	/// chaveExpandida stays empty, so no row is expanded. It is first laid out at a provisional
	/// height only to learn total. Its height then becomes the larger of TopoTabela plus 120 units
	/// and TopoLinhas plus total plus one unit, so every kept row fits without scrolling.
	/// </summary>
	public PainelServicos CopiaParaImagem(int largura, int limiteLinhas) {
		PainelServicos copia = new PainelServicos();
		copia.PeriodoExterno = true;
		copia.visao = visao;
		copia.corPlaca = corPlaca;
		copia.valoresVisiveis = valoresVisiveis;
		copia.soTop10 = soTop10;
		copia.ordem = ordem;
		copia.ordemCrescente = ordemCrescente;
		copia.periodo = periodo;
		// At least 1, because Recalcular treats 0 as no cap.
		copia.limiteLinhasImagem = Math.Max(1, limiteLinhas);
		copia.Size = new Size(largura, Tema.D(400));
		copia.sujo = true;
		copia.Recalcular();
		copia.Height = Math.Max(copia.TopoTabela + Tema.D(120), copia.TopoLinhas + copia.total + Tema.D(1));
		// Resizing does not set sujo by itself, so it is set again and the first paint at the
		// final size rebuilds the layout.
		copia.sujo = true;
		return copia;
	}

	/// <summary>
	/// Unlike the eye button, setting this from code raises no VisibilidadeMudou event.
	/// </summary>
	public bool ValoresVisiveis {
		get { return valoresVisiveis; }
		set { valoresVisiveis = value; AtualizarOlho(); sujo = true; Invalidate(); }
	}

	public int Periodo {
		get { return periodo; }
		set {
			// The tab is updated under silenciar so this setter does not raise PeriodoMudou.
			periodo = value == PeriodoSessao ? PeriodoSessao : PeriodoSessenta;
			silenciar = true;
			try { AbasPeriodo.Selecionada = periodo; } finally { silenciar = false; }
			Invalidate();
		}
	}

	/// <summary>
	/// As with Periodo, the tab is synced without its handler firing, and the layout is rebuilt
	/// because the row count changes.
	/// </summary>
	public bool SoTop10 {
		get { return soTop10; }
		set {
			soTop10 = value;
			silenciar = true;
			try { AbasLimite.Selecionada = value ? 0 : 1; } finally { silenciar = false; }
			sujo = true; Invalidate();
		}
	}

	public OrdemServicos Ordem { get { return ordem; } set { ordem = value; sujo = true; Invalidate(); } }
	public bool OrdemCrescente { get { return ordemCrescente; } set { ordemCrescente = value; sujo = true; Invalidate(); } }
	public string ChaveExpandida { get { return chaveExpandida; } }

	/// <summary>
	/// Counts non-null rows straight from visao, so it works without a prior Recalcular; an absent
	/// or inactive view gives 0.
	/// </summary>
	public int LinhasVisiveis {
		get {
			if (visao == null || !visao.Ativo) return 0;
			int total = 0;
			foreach (LinhaServico l in visao.Linhas) if (l != null) total++;
			return soTop10 ? Math.Min(total, MaximoTop) : total;
		}
	}

	/// <summary>
	/// Forces a layout pass, then returns the keys of the displayed rows in on-screen order, after
	/// sorting and limiting.
	/// </summary>
	public string[] ChavesExibidas() {
		Recalcular();
		string[] r = new string[itens.Count];
		for (int i = 0; i < r.Length; i++) r[i] = itens[i].Linha.Chave;
		return r;
	}

	/// <summary>
	/// Returns the collapsed row band in client coordinates after scrolling, which may lie outside
	/// the visible area; Empty when the key is not among the displayed rows.
	/// </summary>
	public Rectangle RetanguloLinha(string chave) {
		Recalcular();
		foreach (ItemTab it in itens) if (it.Linha.Chave == chave)
			return new Rectangle(1, TopoLinhas + it.Y - topo, Math.Max(0, Width - LarguraBarra - 1), AlturaLinha);
		return Rectangle.Empty;
	}

	/// <summary>
	/// Empty when the sort maps to a column that CalcularColunas hid for lack of width.
	/// </summary>
	public Rectangle RetanguloCabecalho(OrdemServicos o) {
		Recalcular();
		int c = ColunaDe(o);
		if (c < 0 || !colOn[c]) return Rectangle.Empty;
		return new Rectangle(colX[c], TopoTabela, colW[c], AlturaCabCol);
	}

	/// <summary>
	/// Splits disponivel among values in proportion, but no positive share may fall below minimo.
	/// Shares that would fall below it are fixed at minimo and the rest is redistributed until
	/// nothing changes. For example, values 90, 9 and 1 with 100 available and a minimum of 3 first
	/// fix the last at 3 and then split 97 over 99, giving about 88.18, 8.82 and 3. A null or empty
	/// array, a non-positive total or no space returns all zeros.
	/// </summary>
	public static float[] LarguraSegmentos(double[] valores, float disponivel, float minimo) {
		int n = valores == null ? 0 : valores.Length;
		float[] saida = new float[n];
		if (n == 0 || disponivel <= 0f) return saida;
		double soma = 0;
		for (int i = 0; i < n; i++) soma += valores[i];
		if (soma <= 0) return saida;
		bool[] travado = new bool[n];
		double livre = disponivel;
		double somaLivre = soma;
		bool mudou = true;
		while (mudou) {
			mudou = false;
			for (int i = 0; i < n; i++) {
				if (travado[i] || somaLivre <= 0) continue;
				// The test uses the space still free, so fixing one share can push another below
				// the minimum; that is why the outer loop repeats until no share changes.
				if (valores[i] / somaLivre * Math.Max(0.0, livre) < minimo) {
					travado[i] = true; saida[i] = minimo;
					livre -= minimo; somaLivre -= valores[i]; mudou = true;
				}
			}
		}
		// Unfixed shares split whatever is left in proportion; Math.Max guards against livre
		// having gone negative after too many minimums.
		for (int i = 0; i < n; i++) if (!travado[i])
			saida[i] = somaLivre > 0 ? (float)(valores[i] / somaLivre * Math.Max(0.0, livre)) : 0f;
		float somaSaida = 0f;
		for (int i = 0; i < n; i++) somaSaida += saida[i];
		// When the minimums alone exceed the space, everything is scaled down. With five equal
		// values, 10 available and a minimum of 3, all five get fixed and sum to 15, so each ends
		// at 2.
		if (somaSaida > disponivel)
			for (int i = 0; i < n; i++) saida[i] = saida[i] * disponivel / somaSaida;
		return saida;
	}

	static bool TemChave(VisaoServicos v, string chave) {
		foreach (LinhaServico l in v.Linhas) if (l != null && l.Chave == chave) return true;
		return false;
	}

	/// <summary>
	/// Swaps the eye glyph and its tooltip together so the tooltip always describes the next click.
	/// </summary>
	void AtualizarOlho() {
		BotaoOlho.Glifo = valoresVisiveis ? "\uE7B3" : "\uED1A";
		dica.SetToolTip(BotaoOlho, valoresVisiveis ? "Mascarar destinos" : "Mostrar destinos completos");
	}

	/// <summary>
	/// Estimates the width of a tab strip: each text plus padding on both sides, a spacing before
	/// every tab after the first, and a small margin.
	/// </summary>
	public static int LarguraAbas(string[] textos) {
		Font f = Tema.SansSemi(9f);
		int total = 0;
		for (int i = 0; i < textos.Length; i++)
			total += Desenho.Largura(textos[i], f) + 2 * Tema.D(12) + (i > 0 ? Tema.D(4) : 0);
		return total + Tema.D(2);
	}

	/// <summary>
	/// Lays out from the right edge leftwards: eye button, then limit tabs, then period tabs. In
	/// external mode the hidden eye button is skipped and the limit tabs start at the full width.
	/// </summary>
	void Posicionar() {
		int h = AlturaTitulo;
		int tam = Tema.D(30);
		int direita = Width;
		BotaoOlho.SetBounds(direita - tam, (h - tam) / 2, tam, tam);
		direita = periodoExterno ? Width : BotaoOlho.Left - Tema.D(10);
		int w = LarguraAbas(new string[] { "Top " + MaximoTop.ToString(CultureInfo.InvariantCulture), "Todos" });
		AbasLimite.SetBounds(direita - w, 0, w, h);
		direita = AbasLimite.Left - Tema.D(14);
		int w2 = LarguraAbas(new string[] { "60 s", "Sessão" });
		AbasPeriodo.SetBounds(direita - w2, 0, w2, h);
	}

	/// <summary>
	/// Resetting larguraCalculada makes the next Recalcular rebuild columns and rows for the new
	/// width even if nothing else changed.
	/// </summary>
	protected override void OnResize(EventArgs e) {
		larguraCalculada = -1;
		Posicionar();
		base.OnResize(e);
	}

	protected override void Dispose(bool disposing) {
		if (disposing) dica.Dispose();
		base.Dispose(disposing);
	}

	// a largura depende do texto na fonte, então o cache guarda a fonte junto do texto
	int LarguraCacheada(string texto, Font fonte) {
		// Key format is point size, font name, a bar, then the text, so the same text in two fonts
		// is cached twice.
		string chave = fonte.SizeInPoints.ToString(CultureInfo.InvariantCulture) + fonte.Name + "|" + texto;
		int larg;
		if (larguras.TryGetValue(chave, out larg)) return larg;
		// When the cache is full it is emptied wholesale, so memory stays bounded at the cost of
		// re-measuring.
		if (larguras.Count >= LimiteCacheLarguras) larguras.Clear();
		larg = Desenho.Largura(texto, fonte);
		larguras[chave] = larg;
		return larg;
	}

	/// <summary>
	/// Maps a sort to its header column; Total and any other value fall to ColTotal.
	/// </summary>
	static int ColunaDe(OrdemServicos o) {
		switch (o) {
			case OrdemServicos.Nome: return ColProcesso;
			case OrdemServicos.Conexoes: return ColConexoes;
			case OrdemServicos.Recebendo: return ColRx;
			case OrdemServicos.Enviando: return ColTx;
			default: return ColTotal;
		}
	}

	/// <summary>
	/// Inverse of ColunaDe for the sortable columns; #, route, ports and the chart column return -1
	/// and are ignored by header clicks.
	/// </summary>
	static int OrdemDe(int coluna) {
		switch (coluna) {
			case ColProcesso: return (int)OrdemServicos.Nome;
			case ColConexoes: return (int)OrdemServicos.Conexoes;
			case ColRx: return (int)OrdemServicos.Recebendo;
			case ColTx: return (int)OrdemServicos.Enviando;
			case ColTotal: return (int)OrdemServicos.Total;
			default: return -1;
		}
	}

	/// <summary>
	/// Fixed widths go to every column except the process column, which gets whatever remains up to
	/// the scrollbar and a right margin. If that remainder is below the process minimum, ports,
	/// then chart, then connections are hidden one at a time until it fits or all three are gone.
	/// </summary>
	void CalcularColunas() {
		int x = Recuo;
		int barras = Width - LarguraBarra - Tema.D(30);
		int[] baseW = new int[NumColunas];
		baseW[ColPos] = Tema.D(26);
		baseW[ColRota] = Tema.D(64); baseW[ColPortas] = Tema.D(96); baseW[ColConexoes] = Tema.D(70);
		baseW[ColGrafico] = Tema.D(112); baseW[ColRx] = Tema.D(78); baseW[ColTx] = Tema.D(78); baseW[ColTotal] = Tema.D(88);
		int[] opcionais = { ColPortas, ColGrafico, ColConexoes };
		for (int i = 0; i < NumColunas; i++) colOn[i] = true;
		int w; int fixas; int k = 0;
		int minProc = Tema.D(140);
		while (true) {
			fixas = 0;
			for (int i = 0; i < NumColunas; i++) if (i != ColProcesso && colOn[i]) fixas += baseW[i];
			w = barras - x - fixas;
			if (w >= minProc || k >= opcionais.Length) break;
			colOn[opcionais[k++]] = false;
		}
		// Even after dropping all optional columns the process column keeps a floor width, so the
		// row may run past the right edge on very narrow panels.
		w = Math.Max(Tema.D(40), w);
		int cx = x;
		for (int i = 0; i < NumColunas; i++) {
			colX[i] = cx;
			// X positions are assigned to hidden columns too, so later columns line up directly
			// after the previous visible one.
			colW[i] = !colOn[i] ? 0 : i == ColProcesso ? w : baseW[i];
			cx += colW[i];
		}
	}

	/// <summary>
	/// Cell rectangle for a column, leaving a gutter on the right so right-aligned numbers do not
	/// touch the next column.
	/// </summary>
	Rectangle Cel(int coluna, int y, int h) {
		return new Rectangle(colX[coluna], y, Math.Max(0, colW[coluna] - Tema.D(8)), h);
	}

	/// <summary>
	/// Sparkline box inset into the chart column, capped in width and vertically centered in the
	/// collapsed row.
	/// </summary>
	Rectangle RetGrafico(int y) {
		int w = Math.Min(Tema.D(96), colW[ColGrafico] - Tema.D(16));
		int h = Tema.D(22);
		return new Rectangle(colX[ColGrafico] + Tema.D(8), y + (AlturaLinha - h) / 2, Math.Max(0, w), h);
	}

	/// <summary>
	/// Thin bar drawn under the total text; DicaEm uses the same rectangle, inflated, as its hover
	/// target.
	/// </summary>
	Rectangle RetBarraTotal(int y) {
		return new Rectangle(colX[ColTotal], y + Tema.D(29), Math.Max(0, colW[ColTotal] - Tema.D(8)), Tema.D(4));
	}

	// a pílula tem largura própria e centraliza na coluna, como os cartões de cima
	Rectangle RetSelo(LinhaServico l, int y) {
		int h = Tema.D(18);
		// The label choice and font match PintarLinha so the hover target matches the drawn pill;
		// width is capped by the route column.
		int w = Math.Min(Desenho.Largura(l.PeloProxy ? "PROXY" : "DIRETO", Tema.SansSemi(7.5f)) + Tema.D(16), colW[ColRota] - Tema.D(8));
		return new Rectangle(colX[ColRota], y + (AlturaLinha - h) / 2, Math.Max(0, w), h);
	}

	/// <summary>
	/// Returns the ascending comparison for the active sort; Ordenar negates it for descending
	/// order.
	/// </summary>
	int Comparar(LinhaServico a, LinhaServico b) {
		switch (ordem) {
			case OrdemServicos.Recebendo: return a.RxAgora.CompareTo(b.RxAgora);
			case OrdemServicos.Enviando: return a.TxAgora.CompareTo(b.TxAgora);
			case OrdemServicos.Conexoes: return a.Conexoes.CompareTo(b.Conexoes);
			case OrdemServicos.Nome: return string.Compare(a.Nome, b.Nome, StringComparison.CurrentCultureIgnoreCase);
			default: return a.Total.CompareTo(b.Total);
		}
	}

	// inverte só a ordem primária; empates desempatam sempre pelo maior total
	List<LinhaServico> Ordenar(List<LinhaServico> origem) {
		List<LinhaServico> lista = new List<LinhaServico>();
		foreach (LinhaServico l in origem) if (l != null) lista.Add(l);
		lista.Sort(delegate(LinhaServico a, LinhaServico b) {
			int r = Comparar(a, b);
			// Only the primary key is flipped; the tie-breakers below keep their fixed direction.
			if (!ordemCrescente) r = -r;
			if (r != 0) return r;
			// Ties go to the larger total, then the name, then an ordinal key compare, so equal
			// rows keep a stable order between frames.
			r = b.Total.CompareTo(a.Total);
			if (r == 0) r = string.Compare(a.Nome, b.Nome, StringComparison.CurrentCultureIgnoreCase);
			if (r == 0) r = string.CompareOrdinal(a.Chave, b.Chave);
			return r;
		});
		return lista;
	}

	// repetir o clique na coluna ativa inverte a ordem
	void AplicarOrdem(OrdemServicos nova) {
		// A new column starts descending, except the name column which starts ascending.
		if (nova == ordem) ordemCrescente = !ordemCrescente;
		else { ordem = nova; ordemCrescente = nova == OrdemServicos.Nome; }
		sujo = true; Invalidate();
	}

	/// <summary>
	/// Shared by MontarDetalhes and PintarDetalhe so measured heights match what is painted. The
	/// label takes 34 percent of the usable width minus padding, capped at 200 units, and the value
	/// column starts after it and is at least 40 units wide.
	/// </summary>
	void DimensoesDetalhe(out int rotuloLargura, out int valorX, out int valorLargura) {
		int disponivel = Width - LarguraBarra - 2 * Recuo;
		int pad = Tema.D(12);
		rotuloLargura = Math.Min(Tema.D(200), (int)((disponivel - 2 * pad) * 0.34f));
		valorX = pad + rotuloLargura + Tema.D(12);
		valorLargura = Math.Max(Tema.D(40), disponivel - pad - valorX);
	}

	void MontarDetalhes(ItemTab it) {
		int rotuloLargura, valorX, valorLargura;
		DimensoesDetalhe(out rotuloLargura, out valorX, out valorLargura);
		// Measuring "Ag" with an effectively unbounded width gives the height of one text line in
		// the label font.
		int sozinho = Desenho.AlturaParagrafo("Ag", FonteRotulo, 0x3FFFFFFF);
		int yd = Tema.D(10);
		foreach (LinhaAdaptador d in it.Linha.Detalhes) {
			DetalheItem item = new DetalheItem();
			item.Rotulo = d.Rotulo;
			// CRLF pairs are first collapsed to LF and then every LF becomes CRLF, so text with
			// mixed line endings ends uniform without doubling carriage returns.
			item.Valor = d.Texto(valoresVisiveis).Replace("\r\n", "\n").Replace("\n", "\r\n");
			item.Cor = Tema.Cor(d.Cor);
			int altura = Desenho.AlturaParagrafo(item.Valor, FonteNum, valorLargura);
			// Each detail is as tall as the taller of one label line and its wrapped value, plus
			// padding, with a minimum height.
			item.Altura = Math.Max(Tema.D(22), Math.Max(sozinho, altura) + Tema.D(8));
			item.Y = yd;
			yd += item.Altura;
			it.Detalhes.Add(item);
		}
		// A row without details still reserves one line so PintarDetalhe can show its placeholder
		// text.
		if (it.Detalhes.Count == 0) { it.SemDetalhes = true; yd += Tema.D(22); }
		// The detail area has padding above and below; the extra 8 units are a gap below the box,
		// which PintarDetalhe leaves out of the box height.
		it.AlturaDet = yd + Tema.D(10) + Tema.D(8);
		it.Altura = AlturaLinha + it.AlturaDet;
	}

	/// <summary>
	/// Rebuilds columns and the row list only when sujo is set or the width changed. Rows are
	/// sorted, the total stats are taken over all of them, and the list is cut by the Top 10 and
	/// image limits. Each kept row gets its offset and height, and the expanded one gets its detail
	/// block. Cut rows are summed into the "mais" line.
	/// </summary>
	void Recalcular() {
		if (!sujo && larguraCalculada == Width) return;
		sujo = false;
		larguraCalculada = Width;
		CalcularColunas();
		itens.Clear();
		textoMais = "";
		maiorTotal = 0; somaTotal = 0;
		int y = 0;
		if (visao != null && visao.Ativo) {
			List<LinhaServico> ordenadas = Ordenar(visao.Linhas);
			foreach (LinhaServico l in ordenadas) { somaTotal += l.Total; maiorTotal = Math.Max(maiorTotal, l.Total); }
			// For example, 15 rows with the Top 10 limit on keep 10 and leave 5 for the summary
			// line.
			int cortadas = soTop10 ? Math.Min(MaximoTop, ordenadas.Count) : ordenadas.Count;
			if (limiteLinhasImagem > 0) cortadas = Math.Min(cortadas, limiteLinhasImagem);
			for (int i = 0; i < cortadas; i++) {
				ItemTab it = new ItemTab();
				it.Linha = ordenadas[i]; it.Posicao = i + 1;
				it.Y = y; it.Altura = AlturaLinha;
				// The name is measured only when a signal dot must be placed right after it (see
				// RetPontoSinal).
				if (it.Linha.SinalMaior.Length > 0) it.LarguraNome = LarguraCacheada(it.Linha.Nome, FonteNome);
				if (it.Linha.DominioPrincipal.Length > 0) it.LarguraDominio = LarguraCacheada(it.Linha.TextoDominio, FonteSub);
				// Only the expanded row gets detail items and a taller height; every other row
				// stays at AlturaLinha.
				if (chaveExpandida.Length > 0 && ordenadas[i].Chave == chaveExpandida) MontarDetalhes(it);
				y += it.Altura;
				itens.Add(it);
			}
			if (cortadas < ordenadas.Count) {
				double soResto = 0;
				for (int i = cortadas; i < ordenadas.Count; i++) soResto += ordenadas[i].Total;
				int nResto = ordenadas.Count - cortadas;
				// With 5 cut rows this reads "mais 5 processos · " followed by their summed bytes;
				// a single cut row uses the singular word.
				textoMais = "mais " + nResto.ToString(CultureInfo.InvariantCulture) + (nResto == 1 ? " processo" : " processos") + " · " + Formato.Bytes(soResto) + " no período";
				yMais = y; y += AlturaMais;
			}
		}
		// Bottom padding is added to the content height, and topo is clamped so a shrunken list
		// does not leave the view scrolled past its end.
		total = y + Tema.D(6);
		LimitarTopo();
	}

	void LimitarTopo() {
		// Clamps topo to the range from 0 to total minus AlturaVista, or to 0 when the content
		// fits.
		topo = Math.Max(0, Math.Min(topo, Math.Max(0, total - AlturaVista)));
	}

	public LinhaServico LinhaDe(string chave) {
		// Searches visao directly, so it also finds rows hidden by the Top 10 cut.
		if (visao == null || string.IsNullOrEmpty(chave)) return null;
		foreach (LinhaServico l in visao.Linhas) if (l != null && l.Chave == chave) return l;
		return null;
	}

	/// <summary>
	/// Collapses the expanded row; it does nothing and raises no event when no row is expanded.
	/// </summary>
	public void Recolher() {
		if (chaveExpandida.Length == 0) return;
		chaveExpandida = "";
		sujo = true; Invalidate();
		if (ChaveExpandidaMudou != null) ChaveExpandidaMudou(this, EventArgs.Empty);
	}

	/// <summary>
	/// Client rectangle of a row's signal dot after scrolling; Empty when the row is not displayed
	/// or has no signal.
	/// </summary>
	public Rectangle RetanguloSinal(string chave) {
		Recalcular();
		foreach (ItemTab it in itens) if (it.Linha.Chave == chave)
			return it.Linha.SinalMaior.Length == 0 ? Rectangle.Empty : RetPontoSinal(it, TopoLinhas + it.Y - topo);
		return Rectangle.Empty;
	}

	Rectangle RetPontoSinal(ItemTab it, int y) {
		int larg = Math.Max(0, colW[ColProcesso] - Tema.D(24) - Tema.D(16));
		// The dot sits just after the measured name, but never past the name area, which is the
		// process column minus the room kept for the dot; this matches the narrowed name box in
		// PintarLinha.
		int nomeX = colX[ColProcesso] + Tema.D(16) + Math.Min(it.LarguraNome + 2, larg);
		int diam = Tema.D(8);
		return new Rectangle(nomeX + Tema.D(7), y + Tema.D(14) - diam / 2, diam, diam);
	}

	/// <summary>
	/// An empty key returns -1 at once, so "no selection" never matches a row.
	/// </summary>
	int IndicePorChave(string chave) {
		if (chave.Length == 0) return -1;
		for (int i = 0; i < itens.Count; i++) if (itens[i].Linha.Chave == chave) return i;
		return -1;
	}

	/// <summary>
	/// Scrolls as little as possible to show item i. A row above the view goes to the top; a row
	/// below the view has its bottom aligned to the view's bottom, unless it is taller than the
	/// view, in which case its top is shown. With a 300-pixel view and a 100-pixel row at 500, topo
	/// becomes 300.
	/// </summary>
	void GarantirVisivel(int i) {
		ItemTab it = itens[i];
		if (it.Y < topo) topo = it.Y;
		else if (it.Y + it.Altura > topo + AlturaVista)
			topo = it.Altura > AlturaVista ? it.Y : it.Y + it.Altura - AlturaVista;
		LimitarTopo();
	}

	void Mover(int delta) {
		if (itens.Count == 0) return;
		int i = IndicePorChave(chaveSelecionada);
		// Without a current selection, Down picks the first row and Up the last; otherwise the
		// index is clamped at both ends.
		i = i < 0 ? (delta > 0 ? 0 : itens.Count - 1) : Math.Max(0, Math.Min(i + delta, itens.Count - 1));
		chaveSelecionada = itens[i].Linha.Chave;
		GarantirVisivel(i);
		Invalidate();
	}

	/// <summary>
	/// Toggles expansion of the given row and selects it. An empty key does nothing.
	/// </summary>
	void Alternar(string chave) {
		if (chave.Length == 0) return;
		string antigo = chaveExpandida;
		chaveExpandida = chaveExpandida == chave ? "" : chave;
		chaveSelecionada = chave;
		// Recalculates immediately so GarantirVisivel sees the new row height, and the newly
		// opened details are scrolled into view.
		sujo = true; Recalcular();
		int i = IndicePorChave(chave);
		if (i >= 0) GarantirVisivel(i);
		Invalidate();
		if (antigo != chaveExpandida && ChaveExpandidaMudou != null) ChaveExpandidaMudou(this, EventArgs.Empty);
	}

	/// <summary>
	/// Returns the key of the row whose collapsed band is under p, or "" for the scrollbar strip,
	/// the title and header, or an expanded detail area.
	/// </summary>
	string ChaveEm(Point p) {
		if (p.X < 0 || p.X >= Width - LarguraBarra || p.Y < TopoLinhas || p.Y >= Height) return "";
		foreach (ItemTab it in itens) {
			int y = TopoLinhas + it.Y - topo;
			// Only the first AlturaLinha pixels of each row count, so clicks inside details do not
			// toggle the row.
			if (p.Y >= y && p.Y < y + AlturaLinha) return it.Linha.Chave;
		}
		return "";
	}

	ItemTab ItemEm(Point p) {
		string chave = ChaveEm(p);
		if (chave.Length == 0) return null;
		int i = IndicePorChave(chave);
		return i >= 0 ? itens[i] : null;
	}

	/// <summary>
	/// Returns the sortable, visible header column under p, or -1; headers do not react while the
	/// table has no rows.
	/// </summary>
	int CabecalhoEm(Point p) {
		if (p.Y < TopoTabela || p.Y >= TopoLinhas || !TabelaComLinhas()) return -1;
		for (int c = 0; c < NumColunas; c++)
			if (colOn[c] && OrdemDe(c) >= 0 && p.X >= colX[c] && p.X < colX[c] + colW[c]) return c;
		return -1;
	}

	/// <summary>
	/// Also true when the list holds only null entries, since it checks the raw count.
	/// </summary>
	bool TabelaComLinhas() { return visao != null && visao.Ativo && visao.Linhas.Count > 0; }

	// cada segmento tem um alvo de acerto maior que o traçado
	List<SegmentoCartao> Segmentos(int cartao) {
		// Builds the drawn and hit rectangles for one summary card's bar from its positive slices.
		List<SegmentoCartao> saida = new List<SegmentoCartao>();
		List<FatiaServico> fatias = Positivas(FatiasDe(cartao));
		if (fatias.Count == 0) return saida;
		Rectangle barra = RetBarra(RetCartao(cartao));
		int gap = Tema.D(2);
		double[] valores = new double[fatias.Count];
		for (int i = 0; i < valores.Length; i++) valores[i] = fatias[i].Valor;
		// The gaps between segments are taken out first, and each segment is kept at a few units
		// minimum by LarguraSegmentos.
		float[] larguras = LarguraSegmentos(valores, Math.Max(0, barra.Width - (fatias.Count - 1) * gap), Tema.D(3));
		float x = barra.X;
		for (int i = 0; i < fatias.Count; i++) {
			SegmentoCartao s = new SegmentoCartao();
			s.Fatia = fatias[i];
			s.Visual = new RectangleF(x, barra.Y, larguras[i], barra.Height);
			// The hit target is at least 6 units wide and taller than the bar, so thin slices can
			// still be hovered.
			int w = Math.Max((int)Math.Ceiling(larguras[i]), Tema.D(6));
			s.Alvo = new Rectangle((int)Math.Floor(x), barra.Y - Tema.D(4), w, barra.Height + Tema.D(8));
			s.Primeiro = i == 0;
			s.Ultimo = i == fatias.Count - 1;
			saida.Add(s);
			x += larguras[i] + gap;
		}
		return saida;
	}

	/// <summary>
	/// Formats with at most one decimal using a comma, so 12.345 gives "12,3%" and 40 gives "40%".
	/// </summary>
	static string Percentual(double v) { return string.Format(Br, "{0:0.#}%", v); }

	/// <summary>
	/// Tooltip text for point p, checked in priority order: card segments, signal dot, sparkline,
	/// total bar, then the route pill. Returns "" when nothing matches.
	/// </summary>
	string DicaEm(Point p) {
		for (int c = 0; c < 3; c++) foreach (SegmentoCartao s in Segmentos(c))
			if (s.Alvo.Contains(p)) return s.Fatia.Nome + "\n" + s.Fatia.Texto;
		ItemTab it = ItemEm(p);
		if (it == null) return "";
		int y = TopoLinhas + it.Y - topo;
		LinhaServico l = it.Linha;
		// The signal tooltip appears only when the row has both a signal level and an explanatory
		// text.
		if (l.SinalMaior.Length > 0 && l.TextoSinais.Length > 0 && Rectangle.Inflate(RetPontoSinal(it, y), Tema.D(4), Tema.D(4)).Contains(p))
			return l.TextoSinais;
		if (colOn[ColGrafico] && Rectangle.Inflate(RetGrafico(y), Tema.D(3), Tema.D(3)).Contains(p)) {
			if (l.Serie.Length == 0) return "Sem amostras";
			ResumoSerie r = ResumoSerie.De(l.Serie, null, l.Serie.Length);
			return "Últimos " + l.Serie.Length.ToString(CultureInfo.InvariantCulture) + " s\n" +
				"Pico " + Formato.Taxa(r.Pico) + "\nMédia " + Formato.Taxa(r.Media);
		}
		if (Rectangle.Inflate(RetBarraTotal(y), Tema.D(2), Tema.D(6)).Contains(p)) {
			// Both ratios guard against zero. With totals of 200 and 50 on the adapter, the 50 row
			// shows 25% of the largest and 20% of the total.
			double maiorPct = maiorTotal > 0 ? l.Total / maiorTotal * 100 : 0;
			double somaPct = somaTotal > 0 ? l.Total / somaTotal * 100 : 0;
			return Percentual(maiorPct) + " do maior\n" + Percentual(somaPct) + " do total da placa";
		}
		if (l.Rota.Length > 0 && RetSelo(l, y).Contains(p)) return l.Rota;
		return "";
	}

	/// <summary>
	/// Does nothing when the text is unchanged, so moving the mouse within one target does not
	/// restart the tooltip; otherwise it hides the current tip before setting the new text.
	/// </summary>
	void AtualizarDica(string texto) {
		if (texto == textoDica) return;
		dica.Hide(this);
		textoDica = texto;
		dica.SetToolTip(this, texto);
	}

	/// <summary>
	/// Scrollbar thumb, or Empty when the content fits. Its height is the view squared over total,
	/// with a minimum; its offset maps topo over the travel. With a 200-pixel view and 800 of
	/// content the thumb is 50 tall, and topo 300 puts it 75 pixels down. The long casts keep the
	/// products from overflowing.
	/// </summary>
	Rectangle Polegar() {
		int vista = AlturaVista;
		if (total <= vista || vista <= 0) return Rectangle.Empty;
		int h = Math.Max(Tema.D(24), (int)((long)vista * vista / total));
		int y = TopoLinhas + (int)((long)(vista - h) * topo / (total - vista));
		return new Rectangle(Width - LarguraBarra + Tema.D(3), y, Tema.D(4), h);
	}

	protected override void OnMouseWheel(MouseEventArgs e) {
		Recalcular();
		// A positive Delta (wheel away from the user) lowers topo and so scrolls up.
		topo -= e.Delta * PassoRolagem / 120;
		LimitarTopo(); Invalidate();
		base.OnMouseWheel(e);
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		// Taking focus lets the arrow and Page keys work right after a click; the layout is
		// refreshed before any hit testing.
		Focus();
		Recalcular();
		// Recorded for OnMouseClick, which then skips expansion; the strip counts only when there
		// is something to scroll.
		cliqueNaBarra = e.X >= Width - LarguraBarra && e.Y >= TopoLinhas && total > AlturaVista;
		if (e.Button == MouseButtons.Left && cliqueNaBarra) {
			Rectangle polegar = Polegar();
			// A press on the thumb starts a drag anchored at the current pointer and scroll
			// offset; a press elsewhere in the track pages one view up or down toward the pointer.
			if (e.Y >= polegar.Top && e.Y < polegar.Bottom) {
				arrastando = true; arrasteY0 = e.Y; arrasteTopo0 = topo;
			} else {
				topo += (e.Y < polegar.Top ? -1 : 1) * AlturaVista;
				LimitarTopo();
			}
			Invalidate();
		}
		base.OnMouseDown(e);
	}

	protected override void OnMouseMove(MouseEventArgs e) {
		if (arrastando) {
			Rectangle polegar = Polegar();
			// Travel is the track length minus the thumb, at least 1 to avoid dividing by zero;
			// the pointer delta is scaled by scrollable content over travel.
			float possivel = Math.Max(1, AlturaVista - polegar.Height);
			topo = arrasteTopo0 + (int)Math.Round((e.Y - arrasteY0) / possivel * (total - AlturaVista));
			LimitarTopo(); Invalidate();
		} else {
			// Outside a drag, hover changes only repaint when the row or header under the mouse
			// changes, and the hand cursor marks both as clickable.
			Recalcular();
			string chave = ChaveEm(e.Location);
			int cabecalho = CabecalhoEm(e.Location);
			if (chave != hoverChave || cabecalho != hoverCab) {
				hoverChave = chave; hoverCab = cabecalho;
				Cursor = chave.Length > 0 || cabecalho >= 0 ? Cursors.Hand : Cursors.Default;
				Invalidate();
			}
			AtualizarDica(DicaEm(e.Location));
		}
		base.OnMouseMove(e);
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		if (arrastando) { arrastando = false; Invalidate(); }
		base.OnMouseUp(e);
	}

	protected override void OnMouseLeave(EventArgs e) {
		if (hoverChave.Length > 0 || hoverCab >= 0) { hoverChave = ""; hoverCab = -1; Cursor = Cursors.Default; Invalidate(); }
		AtualizarDica("");
		base.OnMouseLeave(e);
	}

	protected override void OnMouseClick(MouseEventArgs e) {
		base.OnMouseClick(e);
		// clique na barra rola, não expande
		if (e.Button != MouseButtons.Left || cliqueNaBarra) return;
		Recalcular();
		int cab = CabecalhoEm(e.Location);
		// A header click sorts and stops there, so it never also toggles a row.
		if (cab >= 0) { AplicarOrdem((OrdemServicos)OrdemDe(cab)); return; }
		string chave = ChaveEm(e.Location);
		if (chave.Length > 0) Alternar(chave);
	}

	/// <summary>
	/// Claims these keys as input so they reach OnKeyDown instead of being used for dialog
	/// navigation.
	/// </summary>
	protected override bool IsInputKey(Keys keyData) {
		switch (keyData) {
			case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown:
			case Keys.Space: case Keys.Return:
				return true;
			default:
				return base.IsInputKey(keyData);
		}
	}

	protected override void OnKeyDown(KeyEventArgs e) {
		Recalcular();
		bool usada = true;
		// Up and Down move the selection, PageUp and PageDown scroll by one view, Home and End
		// jump to the ends, and Enter or Space toggle the selected row. End sets topo to total and
		// lets LimitarTopo pull it back to the last full view. Handled is set only for these keys.
		if (e.KeyCode == Keys.Up) Mover(-1);
		else if (e.KeyCode == Keys.Down) Mover(1);
		else if (e.KeyCode == Keys.PageUp) { topo -= AlturaVista; LimitarTopo(); Invalidate(); }
		else if (e.KeyCode == Keys.PageDown) { topo += AlturaVista; LimitarTopo(); Invalidate(); }
		else if (e.KeyCode == Keys.Home) { topo = 0; Invalidate(); }
		else if (e.KeyCode == Keys.End) { topo = total; LimitarTopo(); Invalidate(); }
		else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) Alternar(chaveSelecionada);
		else usada = false;
		if (usada) e.Handled = true;
		base.OnKeyDown(e);
	}

	/// <summary>
	/// Repaints on focus changes because the selected-row outline is drawn only while the control
	/// has focus.
	/// </summary>
	protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
	protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

	/// <summary>
	/// Card 0 shows category slices, card 1 route slices, and any other index protocol slices;
	/// without a view it returns an empty list.
	/// </summary>
	List<FatiaServico> FatiasDe(int cartao) {
		if (visao == null) return new List<FatiaServico>();
		switch (cartao) {
			case 1: return visao.PorRota;
			case 0: return visao.PorCategoria;
			default: return visao.PorProtocolo;
		}
	}

	/// <summary>
	/// Copies only non-null slices with a positive value, so empty categories take no bar space or
	/// legend entry.
	/// </summary>
	static List<FatiaServico> Positivas(List<FatiaServico> fatias) {
		List<FatiaServico> saida = new List<FatiaServico>();
		foreach (FatiaServico f in fatias) if (f != null && f.Valor > 0) saida.Add(f);
		return saida;
	}

	Rectangle RetCartao(int i) {
		int vao = VaoCartoes;
		// Three equal cards with two gaps; the last card takes the rounding remainder. If the
		// width is 310 and the gap works out to 10, the cards are 96, 96 and 98 wide.
		int w = Math.Max(0, (Width - 2 * vao) / 3);
		int x = i * (w + vao);
		return new Rectangle(x, AlturaTitulo, i == 2 ? Math.Max(0, Width - x) : w, AlturaCartao);
	}

	/// <summary>
	/// Bar rectangle inside a card, padded on both sides and placed below the card title.
	/// </summary>
	static Rectangle RetBarra(Rectangle c) {
		int pad = Tema.D(14);
		return new Rectangle(c.X + pad, c.Y + Tema.D(32), Math.Max(0, c.Width - 2 * pad), Tema.D(10));
	}

	/// <summary>
	/// Keeps the text before the first " · ", so "42% · 3 MB" becomes "42%"; text without the
	/// separator is returned whole.
	/// </summary>
	static string PorcentoDe(string texto) {
		int i = texto.IndexOf(" · ", StringComparison.Ordinal);
		return i < 0 ? texto : texto.Substring(0, i);
	}

	/// <summary>
	/// Segment outline that rounds only the outer ends of the bar: left corners for the first
	/// segment, right corners for the last, both for a single segment. Middle segments and very
	/// small ones are plain rectangles.
	/// </summary>
	static GraphicsPath CaminhoSegmento(RectangleF r, float raio, bool esq, bool dir) {
		GraphicsPath p = new GraphicsPath();
		float d = Math.Min(raio * 2, Math.Min(r.Width, r.Height));
		if (d <= 0.5f || (!esq && !dir)) { p.AddRectangle(r); return p; }
		if (esq) p.AddArc(r.X, r.Y, d, d, 180, 90); else Ir(p, r.X, r.Y);
		if (dir) p.AddArc(r.Right - d, r.Y, d, d, 270, 90); else Ir(p, r.Right, r.Y);
		if (dir) p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90); else Ir(p, r.Right, r.Bottom);
		if (esq) p.AddArc(r.X, r.Bottom - d, d, d, 90, 90); else Ir(p, r.X, r.Bottom);
		p.CloseFigure();
		return p;
	}

	static void Ir(GraphicsPath p, float x, float y) {
		// Draws a straight edge to a square corner; when the path is still empty, the line starts
		// and ends at that corner so the figure has a start point.
		PointF ultimo = p.PointCount > 0 ? p.GetLastPoint() : new PointF(x, y);
		p.AddLine(ultimo, new PointF(x, y));
	}

	void PintarResumo(Graphics g, int i, string titulo) {
		Rectangle c = RetCartao(i);
		// Cards too narrow to hold content are skipped entirely.
		if (c.Width < Tema.D(40)) return;
		Desenho.Preencher(g, c, Tema.F(10), Tema.Cartao);
		Desenho.Contornar(g, c, Tema.F(10), Tema.Borda, 1);
		int pad = Tema.D(14);
		Desenho.Texto(g, titulo, Tema.Mono(7.5f), new Rectangle(c.X + pad, c.Y + Tema.D(10), c.Width - 2 * pad, Tema.D(16)), Tema.TextoSecundario);
		Rectangle barra = RetBarra(c);
		List<SegmentoCartao> segs = Segmentos(i);
		// With no positive slices, an empty track and a message are drawn; the message tells an
		// active view with no traffic from missing data.
		if (segs.Count == 0) {
			Desenho.Preencher(g, barra, Tema.F(4), Tema.BordaInterna);
			string vazio = visao != null && visao.Ativo ? "sem tráfego no período" : "sem dados";
			Desenho.Texto(g, vazio, FonteRotulo, new Rectangle(barra.X, c.Y + Tema.D(50), barra.Width, Tema.D(17)), Tema.TextoMudo);
			return;
		}
		foreach (SegmentoCartao s in segs) {
			using (GraphicsPath p = CaminhoSegmento(s.Visual, Tema.F(4), s.Primeiro, s.Ultimo))
			using (SolidBrush b = new SolidBrush(Tema.CorSerie(s.Fatia.Slot, corPlaca))) g.FillPath(b, p);
		}
		// The route card lists entries beside the bar; the other cards use the flowing legend.
		if (i == 1) PintarRotas(g, c);
		else PintarLegenda(g, c, Positivas(FatiasDe(i)));
	}

	void PintarLegenda(Graphics g, Rectangle c, List<FatiaServico> v) {
		int pad = Tema.D(14);
		int gastoLinha = c.Width - 2 * pad;
		int passo = Tema.D(17);
		int gap = Tema.D(14);
		Font fr = FonteRotulo;
		Font fn = Tema.Mono(8f);
		// Room reserved for the "+N" marker, measured on a two-digit example.
		int larMais = Desenho.Largura("+99", fr) + Tema.D(6);
		int usadoLinha = 0;
		int larguraLinha = 0;
		int linha = 0;
		int emLinha1 = 0;
		for (int k = 0; k < v.Count; k++) {
			string rotulo = v[k].Nome;
			string txt = PorcentoDe(v[k].Texto);
			int lr = Math.Min(Desenho.Largura(rotulo, fr) + 2, Tema.D(96));
			int lb = Desenho.Largura(txt, fn) + 2;
			int larg = Tema.D(13) + lr + Tema.D(5) + lb;
			// An entry wider than the remaining space starts the next line, unless it is the first
			// on its line.
			if (usadoLinha > 0 && usadoLinha + larg > gastoLinha) { linha++; usadoLinha = 0; }
			if (linha >= 2) break;
			// On the second line, an entry that is not the last must leave room for the "+N"
			// marker after it, or the loop stops there.
			if (linha == 1 && k < v.Count - 1 && usadoLinha + larg + gap + larMais > gastoLinha) break;
			// An entry wider than the whole line has its label shortened, down to a floor, so at
			// least part of it is drawn.
			if (larg > gastoLinha) {
				lr = Math.Max(Tema.D(20), lr - (larg - gastoLinha));
				larg = Math.Min(gastoLinha, Tema.D(13) + lr + Tema.D(5) + lb);
			}
			int y = c.Y + Tema.D(50) + linha * passo;
			int x = c.X + pad + usadoLinha;
			Desenho.Ponto(g, x + Tema.F(3.5f), y + passo / 2f, Tema.F(3.5f), Tema.CorSerie(v[k].Slot, corPlaca));
			Desenho.Texto(g, rotulo, fr, new Rectangle(x + Tema.D(13), y, lr, passo), Tema.TextoSecundario);
			Desenho.Texto(g, txt, fn, new Rectangle(x + Tema.D(13) + lr + Tema.D(5), y, lb, passo), Tema.TextoPrimario);
			usadoLinha += larg + gap;
			// Remembers how far the last drawn line reached, for placing the "+N" marker if the
			// loop moved to a new line and then stopped.
			larguraLinha = usadoLinha;
			emLinha1++;
		}
		// Counts entries not drawn; emLinha1 counts every drawn entry on either line, despite its
		// name.
		int faltam = v.Count - emLinha1;
		if (faltam <= 0) return;
		// se a primeira coube inteira mas a outra não, o "+N" não pode nascer antes de onde ela pararia
		if (usadoLinha == 0 && linha > 0) { linha--; usadoLinha = larguraLinha; }
		int ym = c.Y + Tema.D(50) + linha * passo;
		int xm = c.X + pad + usadoLinha;
		Desenho.Texto(g, "+" + faltam.ToString(CultureInfo.InvariantCulture), fr,
			new Rectangle(xm, ym, Math.Max(0, Math.Min(larMais, c.Right - pad - xm)), passo), Tema.TextoMudo);
	}

	/// <summary>
	/// Lists at most two non-null route slices with the name on the left and the value
	/// right-aligned, capped at half the width. Zero-valued slices are included, since this reads
	/// FatiasDe directly rather than Positivas.
	/// </summary>
	void PintarRotas(Graphics g, Rectangle c) {
		int pad = Tema.D(14);
		int passo = Tema.D(18);
		int w = c.Width - 2 * pad;
		List<FatiaServico> lista = FatiasDe(1);
		Font fn = Tema.Mono(8f);
		int n = 0;
		foreach (FatiaServico f in lista) {
			if (f == null) continue;
			if (n >= 2) break;
			int y = c.Y + Tema.D(50) + n * passo;
			int lb = Math.Min(Desenho.Largura(f.Texto, fn) + 2, w / 2);
			Desenho.Ponto(g, c.X + pad + Tema.F(3.5f), y + passo / 2f, Tema.F(3.5f), Tema.CorSerie(f.Slot, corPlaca));
			Desenho.Texto(g, f.Nome, FonteRotulo, new Rectangle(c.X + pad + Tema.D(13), y, Math.Max(0, w - lb - Tema.D(21)), passo), Tema.TextoSecundario);
			Desenho.Texto(g, f.Texto, fn, new Rectangle(c.Right - pad - lb, y, lb, passo), Tema.TextoPrimario,
				TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
			n++;
		}
	}

	void PintarTitulo(Graphics g) {
		Font f = Tema.SansSemi(10.5f);
		const string titulo = "Quem está usando esta placa";
		// The right limit is the leftmost visible tab strip, minus a margin and ReservaTitulo.
		int direita = (periodoExterno ? AbasLimite : AbasPeriodo).Left - Tema.D(12) - reservaTitulo;
		int esq = Tema.D(2);
		int w = Math.Max(0, Math.Min(Desenho.Largura(titulo, f) + 2, direita - esq));
		Desenho.Texto(g, titulo, f, new Rectangle(esq, 0, w, AlturaTitulo), Tema.TextoPrimario);
		if (visao != null && visao.Ativo && visao.Estado.Length > 0) {
			int x = esq + w + Tema.D(12);
			int ww = direita - x;
			// The view's status text follows the title only when at least 40 units remain.
			if (ww > Tema.D(40))
				Desenho.Texto(g, visao.Estado, Tema.Sans(8.25f), new Rectangle(x, 0, ww, AlturaTitulo), Tema.TextoMudo);
		}
	}

	void PintarCabecalhoColunas(Graphics g) {
		// Titles are indexed by the column constants, so their order must follow ColPos through
		// ColTotal.
		string[] titulos = { "#", "PROCESSO", "ROTA", "PORTAS", "CONEXÕES", "60 S", "↓ AGORA", "↑ AGORA", "TOTAL" };
		int y = TopoTabela;
		for (int c = 0; c < NumColunas; c++) {
			if (!colOn[c]) continue;
			bool ordenavel = OrdemDe(c) >= 0;
			// The active column is drawn in primary color and gets the arrow; other columns light
			// up on hover.
			bool ativa = ordenavel && ColunaDe(ordem) == c;
			bool direita = c == ColConexoes || c == ColRx || c == ColTx || c == ColTotal;
			Color cor = ativa ? Tema.TextoPrimario : (c == hoverCab ? Tema.TextoSecundario : Tema.TextoMudo);
			Rectangle celula = Cel(c, y, AlturaCabCol);
			int recuo;
			// The process and chart headers are indented to line up with the content drawn in
			// those columns.
			if (c == ColProcesso || c == ColGrafico) {
				recuo = c == ColProcesso ? Tema.D(16) : Tema.D(8);
				celula.X = celula.X + recuo;
				celula.Width = Math.Max(0, celula.Width - recuo);
			}
			int largura = Desenho.Largura(titulos[c], FonteCab);
			Desenho.Texto(g, titulos[c], FonteCab, celula, cor,
				(direita ? TextFormatFlags.Right : TextFormatFlags.Left) | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);

			// a seta vai junto do texto
			if (ativa) {
				float tam = Tema.F(4);
				float cyS = y + AlturaCabCol / 2f;
				// The arrow sits beside the measured title, to its left for right-aligned columns
				// and to its right otherwise; it points up for ascending and down for descending
				// order.
				float cx = direita ? celula.Right - largura - Tema.F(9) : celula.X + largura + Tema.F(9);
				PointF[] seta = ordemCrescente
					? new PointF[] { new PointF(cx - tam, cyS + tam / 2), new PointF(cx + tam, cyS + tam / 2), new PointF(cx, cyS - tam / 2) }
					: new PointF[] { new PointF(cx - tam, cyS - tam / 2), new PointF(cx + tam, cyS - tam / 2), new PointF(cx, cyS + tam / 2) };
				using (SolidBrush b = new SolidBrush(Tema.TextoPrimario)) g.FillPolygon(b, seta);
			}
		}
		Desenho.Traco(g, Tema.Separador, 1, TopoLinhas - 1, Width - 2);
	}

	/// <summary>
	/// Chooses among three messages: no view yet, an inactive view (shown in amber with an alert
	/// glyph, using its status text when present), or an active view with no rows. The content is
	/// centered in the card.
	/// </summary>
	void PintarMensagemVazia(Graphics g, Rectangle card) {
		string texto;
		Color cor;
		bool alerta = false;
		if (visao == null) { texto = "Iniciando o monitor…"; cor = Tema.TextoMudo; }
		else if (!visao.Ativo) { texto = visao.Estado.Length > 0 ? visao.Estado : "Monitor indisponível"; cor = Tema.Ambar; alerta = true; }
		else { texto = "Nenhum programa trafegou dados por esta placa neste período"; cor = Tema.TextoMudo; }
		Font f = Tema.Sans(9f);
		int icone = alerta ? Tema.D(18) : 0;
		int gap = alerta ? Tema.D(8) : 0;
		// The text is capped to the card width minus margins and the icon, and then the whole
		// group is centered.
		int larg = Math.Min(Desenho.Largura(texto, f) + 2, Math.Max(0, card.Width - 2 * Tema.D(24) - icone - gap));
		int x = card.X + (card.Width - (icone + gap + larg)) / 2;
		if (alerta) Desenho.Glifo(g, "\uE946", Tema.Icones(10f), new RectangleF(x, card.Y, icone, card.Height), cor);
		Desenho.Texto(g, texto, f, new Rectangle(x + icone + gap, card.Y, larg, card.Height), cor);
	}

	/// <summary>
	/// Paints the background, refreshes the layout, then draws the title, the three cards and the
	/// table card. Rows are clipped to a rounded region, and rows outside the view are skipped.
	/// </summary>
	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		Fundo(g);
		Recalcular();
		PintarTitulo(g);
		PintarResumo(g, 0, "POR TIPO DE SERVIÇO");
		PintarResumo(g, 1, "ROTA");
		PintarResumo(g, 2, "PROTOCOLOS");
		Rectangle card = new Rectangle(0, TopoTabela, Width, Math.Max(0, Height - TopoTabela));
		// Stops after the cards when too little space remains for the table.
		if (card.Height <= Tema.D(4) || card.Width <= Tema.D(4)) return;
		Desenho.Preencher(g, card, Tema.F(12), Tema.Cartao);
		Desenho.Contornar(g, card, Tema.F(12), Tema.Borda, 1);
		if (!TabelaComLinhas()) { PintarMensagemVazia(g, card); return; }
		GraphicsState estado = g.Save();
		// Clipping to the rounded inner area keeps hover fills and separators inside the card's
		// corners.
		using (GraphicsPath regiao = Desenho.Arredondado(new RectangleF(1, card.Y + 1, card.Width - 2, card.Height - 2), Tema.F(11))) {
			g.SetClip(regiao);
			PintarCabecalhoColunas(g);
			// Narrowing the clip to the row area keeps rows scrolled upward from painting over the
			// header.
			g.IntersectClip(new Rectangle(0, TopoLinhas, Width, Math.Max(0, Height - TopoLinhas)));
			foreach (ItemTab it in itens) {
				int y = TopoLinhas + it.Y - topo;
				// Rows are stored in increasing Y, so the loop can stop at the first one starting
				// below the control.
				if (y >= Height) break;
				if (y + it.Altura <= TopoLinhas) continue;
				PintarLinha(g, it, y);
			}
			if (textoMais.Length > 0) {
				int ym = TopoLinhas + yMais - topo;
				// The "mais" line scrolls with the rows and is drawn only when part of it is
				// visible.
				if (ym < Height && ym + AlturaMais > TopoLinhas) {
					int xMais = colX[ColProcesso] + Tema.D(16);
					Desenho.Texto(g, textoMais, FonteRotulo,
						new Rectangle(xMais, ym, Math.Max(0, Width - LarguraBarra - colX[ColProcesso] - Tema.D(30)), AlturaMais), Tema.TextoMudo);
				}
			}
			Rectangle polegar = Polegar();
			// The thumb turns darker while it is being dragged.
			if (!polegar.IsEmpty) Desenho.Preencher(g, polegar, polegar.Width / 2f, arrastando ? Tema.TextoMudo : Tema.BordaInterna);
		}
		g.Restore(estado);
	}

	/// <summary>
	/// Paints one row at screen Y y: hover fill, position, color dot, name and optional signal dot,
	/// domain and sub text, route pill, optional columns, rates, total with its bar, chevron, focus
	/// outline and, when expanded, the details.
	/// </summary>
	void PintarLinha(Graphics g, ItemTab it, int y) {
		LinhaServico l = it.Linha;
		int largura = Width - LarguraBarra;
		Rectangle linha = new Rectangle(1, y, Math.Max(0, largura - 1), AlturaLinha);
		bool hover = hoverChave.Length > 0 && hoverChave == l.Chave;
		bool expandida = chaveExpandida.Length > 0 && chaveExpandida == l.Chave;
		if (hover) using (SolidBrush b = new SolidBrush(Tema.Hover)) g.FillRectangle(b, linha);
		Desenho.Texto(g, it.Posicao.ToString(CultureInfo.InvariantCulture), FonteNum, Cel(ColPos, y, AlturaLinha), Tema.TextoMudo);
		int nomeX = colX[ColProcesso];
		Desenho.Ponto(g, nomeX + Tema.F(4), y + Tema.F(14), Tema.F(4), Tema.CorSerie(l.Slot, corPlaca));
		int larNome = Math.Max(0, colW[ColProcesso] - Tema.D(24));
		bool sinal = l.SinalMaior.Length > 0;
		// The name box is narrowed when a signal dot follows, leaving room for it.
		Desenho.Texto(g, l.Nome, FonteNome, new Rectangle(nomeX + Tema.D(16), y + Tema.D(5), sinal ? Math.Max(0, larNome - Tema.D(16)) : larNome, Tema.D(18)), Tema.TextoPrimario);
		if (sinal) {
			Rectangle r = RetPontoSinal(it, y);
			// A "alta" signal gets red, and any other non-empty level gets amber.
			Desenho.Ponto(g, r.X + r.Width / 2f, r.Y + r.Height / 2f, Tema.F(4), l.SinalMaior == "alta" ? Tema.Vermelho : Tema.Ambar);
		}
		if (it.LarguraDominio > 0) {
			// When a domain is shown, the sub text follows it on the same line only if more than
			// 70 units remain; otherwise the sub text takes the whole line.
			int ld = Math.Min(it.LarguraDominio + 2, larNome);
			Desenho.Texto(g, l.TextoDominio, FonteSub, new Rectangle(nomeX + Tema.D(16), y + Tema.D(23), ld, Tema.D(16)), Tema.TextoSecundario);
			int sobra = larNome - ld;
			if (l.Sub.Length > 0 && sobra > Tema.D(70))
				Desenho.Texto(g, "· " + l.Sub, FonteSub, new Rectangle(nomeX + Tema.D(16) + ld + Tema.D(4), y + Tema.D(23), sobra - Tema.D(4), Tema.D(16)), Tema.TextoMudo);
		} else
			Desenho.Texto(g, l.Sub, FonteSub, new Rectangle(nomeX + Tema.D(16), y + Tema.D(23), larNome, Tema.D(16)), Tema.TextoMudo);
		Rectangle selo = RetSelo(l, y);
		if (l.PeloProxy) {
			// Proxied rows get a pill tinted with the adapter color; direct rows use the neutral
			// button colors.
			Desenho.Preencher(g, selo, selo.Height / 2f, Tema.Tinta(corPlaca, 0.22f));
			Desenho.Contornar(g, selo, selo.Height / 2f, Tema.Tinta(corPlaca, 0.55f), 1);
		} else {
			Desenho.Preencher(g, selo, selo.Height / 2f, Tema.FundoBotao);
			Desenho.Contornar(g, selo, selo.Height / 2f, Tema.BordaBotao, 1);
		}
		Desenho.Texto(g, l.PeloProxy ? "PROXY" : "DIRETO", Tema.SansSemi(7.5f), selo,
			l.PeloProxy ? Tema.TextoPrimario : Tema.TextoSecundario,
			TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
		if (colOn[ColPortas]) Desenho.Texto(g, l.Portas, FonteNum, Cel(ColPortas, y, AlturaLinha), Tema.TextoSecundario);
		// A negative connection count is shown as a dash, and zero is drawn muted.
		if (colOn[ColConexoes])
			Desenho.Texto(g, l.Conexoes < 0 ? "–" : l.Conexoes.ToString(CultureInfo.InvariantCulture), FonteNum, Cel(ColConexoes, y, AlturaLinha),
				l.Conexoes > 0 ? Tema.TextoSecundario : Tema.TextoMudo,
				TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
		if (colOn[ColGrafico]) PintarMini(g, RetGrafico(y), l.Serie);
		Desenho.Texto(g, Formato.Taxa(l.RxAgora), FonteNum, Cel(ColRx, y, AlturaLinha), l.RxAgora > 0 ? Tema.TextoPrimario : Tema.TextoMudo,
			TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
		Desenho.Texto(g, Formato.Taxa(l.TxAgora), FonteNum, Cel(ColTx, y, AlturaLinha), l.TxAgora > 0 ? Tema.TextoPrimario : Tema.TextoMudo,
			TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
		Desenho.Texto(g, Formato.Bytes(l.Total), FonteNum, Cel(ColTotal, y + Tema.D(7), Tema.D(18)), Tema.TextoPrimario,
			TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
		Rectangle barraT = RetBarraTotal(y);
		Desenho.Preencher(g, barraT, barraT.Height / 2f, Tema.BordaInterna);
		// The bar is scaled to the largest total, with a small minimum so tiny non-zero totals
		// stay visible.
		if (l.Total > 0 && maiorTotal > 0) {
			float preencher = Math.Max(Tema.D(4), (float)(l.Total / maiorTotal * barraT.Width));
			Desenho.Preencher(g, new RectangleF(barraT.X, barraT.Y, Math.Min(preencher, barraT.Width), barraT.Height), barraT.Height / 2f, corPlaca);
		}
		// The chevron is highlighted on hover or when the row is open.
		PintarSeta(g, largura - Tema.D(16), y + AlturaLinha / 2f, expandida, hover || expandida);

		// The keyboard selection outline is shown only while the control has focus.
		if (chaveSelecionada == l.Chave && Focused)
			Desenho.Contornar(g, new RectangleF(Tema.D(4), y + 1, linha.Width - Tema.D(6), AlturaLinha - 2), Tema.F(4), Tema.Foco, Tema.F(1.2f));

		// The details are painted before the separator, which is drawn at the bottom of the full
		// row height, details included.
		if (expandida) PintarDetalhe(g, it, y);
		Desenho.Traco(g, Tema.Separador, 1, y + it.Altura - 1, largura - 1);
	}

	/// <summary>
	/// Chevron pointing down when open and right when closed, drawn with round caps.
	/// </summary>
	static void PintarSeta(Graphics g, float cx, float cy, bool aberta, bool realce) {
		float m = Tema.F(2.5f), w = Tema.F(4.5f);
		PointF[] pts = aberta
			? new PointF[] { new PointF(cx - w, cy - m), new PointF(cx, cy + m), new PointF(cx + w, cy - m) }
			: new PointF[] { new PointF(cx - m, cy - w), new PointF(cx + m, cy), new PointF(cx - m, cy + w) };
		using (Pen p = new Pen(realce ? Tema.TextoSecundario : Tema.TextoMudo, Tema.F(1.6f))) {
			p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
			g.DrawLines(p, pts);
		}
	}

	void PintarDetalhe(Graphics g, ItemTab it, int y) {
		int caixaY = y + AlturaLinha;
		// The box height leaves out the gap that MontarDetalhes added below it.
		Rectangle caixa = new Rectangle(Recuo, caixaY, Math.Max(0, Width - LarguraBarra - 2 * Recuo), Math.Max(0, it.AlturaDet - Tema.D(8)));
		Desenho.Preencher(g, caixa, Tema.F(8), Tema.CartaoInterno);
		Desenho.Contornar(g, caixa, Tema.F(8), Tema.BordaInterna, 1);
		int rotuloLargura, valorX, valorLargura;
		DimensoesDetalhe(out rotuloLargura, out valorX, out valorLargura);
		int pad = Tema.D(12);
		Font fl = FonteRotulo;
		// Label height comes from the same one-line measure as in MontarDetalhes, so labels line
		// up with the first line of their values.
		int linha1 = Desenho.AlturaParagrafo("Ag", fl, 0x3FFFFFFF);
		if (it.SemDetalhes) {
			Desenho.Texto(g, "Sem detalhes para este processo.", fl,
				new Rectangle(caixa.X + pad, caixaY + Tema.D(10), Math.Max(0, caixa.Width - 2 * pad), Tema.D(22)), Tema.TextoMudo);
			return;
		}
		foreach (DetalheItem d in it.Detalhes) {
			// Item Y is relative to the detail area, which starts right under the collapsed row.
			int yd = caixaY + d.Y + Tema.D(4);
			Desenho.Texto(g, d.Rotulo, fl, new Rectangle(caixa.X + pad, yd, rotuloLargura, linha1), Tema.TextoSecundario);
			Desenho.Texto(g, d.Valor, FonteNum, new Rectangle(caixa.X + valorX, yd, valorLargura, Math.Max(0, d.Altura - Tema.D(8))), d.Cor,
				TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
		}
	}

	// sempre desenha alguma coisa: linha de repouso até ter duas amostras
	void PintarMini(Graphics g, Rectangle r, float[] s) {
		// Boxes narrower or shorter than 4 pixels are skipped.
		if (r.Width < 4 || r.Height < 4) return;
		float maximo = 0f;
		if (s != null) foreach (float v in s) { float f = (float)v; maximo = Math.Max(maximo, f); }
		// Null data, fewer than two samples or no positive value get only a flat baseline.
		if (s == null || s.Length < 2 || maximo <= 0f) {
			using (Pen repouso = new Pen(Tema.BordaBotao, 1f)) g.DrawLine(repouso, r.X, r.Bottom - 1, r.Right, r.Bottom - 1);
			return;
		}
		// Points are scaled against the series maximum, so the highest sample reaches the top of
		// the box.
		PointF[] pontos = GraficoFluxo.Pontos(s, 0, new RectangleF(r.X, r.Y, r.Width, r.Height), maximo);
		GraphicsState estado = g.Save();
		// Cardinal splines can overshoot their points, so the clip is widened only slightly around
		// the box to trim overshoot.
		g.IntersectClip(Rectangle.Inflate(r, Tema.D(2), Tema.D(2)));
		using (GraphicsPath area = new GraphicsPath()) {
			area.AddCurve(pontos, TensaoMini);
			area.AddLine(pontos[pontos.Length - 1], new PointF(pontos[pontos.Length - 1].X, r.Bottom));
			area.AddLine(new PointF(pontos[pontos.Length - 1].X, r.Bottom), new PointF(pontos[0].X, r.Bottom));
			area.CloseFigure();
			RectangleF dentro = new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2);
			// The vertical gradient fades the fill from stronger at the top to nearly transparent
			// at the bottom.
			using (Brush preenche = new LinearGradientBrush(dentro, Color.FromArgb(90, corPlaca), Color.FromArgb(6, corPlaca), 90f)) g.FillPath(preenche, area);
		}
		using (Pen traco = new Pen(corPlaca, Tema.F(1.5f))) { traco.LineJoin = LineJoin.Round; g.DrawCurve(traco, pontos, TensaoMini); }
		g.Restore(estado);
	}

	/// <summary>
	/// One displayed row: Y is its offset from the first row before scrolling, Altura includes the
	/// expanded details, and AlturaDet is the detail block with its gap.
	/// </summary>
	class ItemTab {
		public LinhaServico Linha;
		public readonly List<DetalheItem> Detalhes = new List<DetalheItem>();
		public int Posicao;
		public int Y;
		public int Altura;
		public int AlturaDet;
		public int LarguraNome;
		public int LarguraDominio;
		public bool SemDetalhes;
	}

	/// <summary>
	/// One measured detail line; Y is relative to the detail area and Altura includes the line
	/// padding.
	/// </summary>
	class DetalheItem {
		public string Rotulo = "";
		public string Valor = "";
		public Color Cor;
		public int Y;
		public int Altura;
	}

	/// <summary>
	/// One card bar segment: Visual is the drawn shape, Alvo the larger hover area, and Primeiro
	/// and Ultimo choose which ends are rounded.
	/// </summary>
	class SegmentoCartao {
		public RectangleF Visual;
		public Rectangle Alvo;
		public FatiaServico Fatia;
		public bool Primeiro;
		public bool Ultimo;
	}
}
}
