using System;
using System.Drawing;
using System.Windows.Forms;

namespace SellaTro {
	#region Caixa de marcar

	public class Caixa : Elemento {

		private bool marcada;
		private bool hover;

		public event EventHandler MarcadaMudou;

		public Caixa() {
			SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
			TabStop = true;
			Cursor = Cursors.Hand;
			Font = Tema.Sans(9f);
		}

		// Avisa também quando o valor vem do código, mas só se mudou.
		public bool Marcada {
			get { return marcada; }
			set {
				if (marcada == value) return;
				marcada = value;
				Invalidate();
				if (MarcadaMudou != null) MarcadaMudou(this, EventArgs.Empty);
			}
		}

		private int Lado { get { return Tema.D(16f); } }

		public int LarguraPreferida() {
			return Lado + Tema.D(8f) + Desenho.Largura(Text, Font) + Tema.D(4f);
		}

		protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
		protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
		protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
		protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
		protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
		protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

		protected override void OnClick(EventArgs e) {
			if (Enabled) Marcada = !Marcada;
			base.OnClick(e);
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			if (Enabled && e.KeyCode == Keys.Space) { e.Handled = true; Marcada = !Marcada; }
			base.OnKeyDown(e);
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			Fundo(g);
			int lado = Lado;
			RectangleF caixa = new RectangleF(0, (Height - lado) / 2, lado, lado);
			Color cor = marcada ? Tema.VerdeForte : (hover ? Tema.Hover : Tema.FundoBotao);
			Desenho.Preencher(g, caixa, Tema.F(4f), cor);
			Desenho.Contornar(g, caixa, Tema.F(4f), marcada ? Tema.VerdeForte : Tema.BordaBotao, 1f);
			if (marcada) Desenho.Glifo(g, Glifos.Marca, Tema.Icones(8f), caixa, Tema.TextoSobreVerde);
			if (Focused && ShowFocusCues)
				Desenho.Contornar(g, RectangleF.Inflate(caixa, Tema.F(2f), Tema.F(2f)), Tema.F(6f), Tema.Foco, Tema.F(1.5f));
			Color texto = Enabled ? Tema.TextoPrimario : Tema.TextoMudo;
			int x = lado + Tema.D(8f);
			Desenho.Texto(g, Text, Font, new Rectangle(x, 0, Width - x, Height), texto);
		}
	}

	#endregion

	#region Alerta em linha do painel

	public class Alerta : Elemento {

		public readonly Botao Botao = new Botao();

		private string tipo = "aviso";
		private string titulo = "";
		private string corpo = "";
		private string dica = "";

		public Alerta() {
			Botao.Raio = 6;
			Botao.BackColor = Tema.Fundo;
			Controls.Add(Botao);
		}

		private int Margem { get { return Tema.D(12f); } }
		private int AlturaBotao { get { return Tema.D(30f); } }
		private Font FonteTitulo { get { return Tema.SansSemi(9.75f); } }
		private Font FonteCorpo { get { return Tema.Sans(9f); } }
		private Font FonteDica { get { return Tema.Sans(8.25f); } }

		public void Definir(string tipo, string titulo, string corpo, string dica, string textoBotao) {
			this.tipo = tipo ?? "aviso";
			this.titulo = titulo ?? "";
			this.corpo = corpo ?? "";
			this.dica = dica ?? "";
			Botao.Text = textoBotao ?? "";
			Botao.Visible = !string.IsNullOrEmpty(textoBotao);
			PerformLayout();
			Invalidate();
		}

		public int AlturaPara(int largura) {
			int util = Math.Max(1, largura - 2 * Margem - Tema.D(6f));
			int h = Margem + Desenho.AlturaParagrafo(titulo, FonteTitulo, util);
			if (corpo.Length > 0) h += Tema.D(4f) + Desenho.AlturaParagrafo(corpo, FonteCorpo, util);
			if (dica.Length > 0) h += Tema.D(4f) + Desenho.AlturaParagrafo(dica, FonteDica, util);
			if (Botao.Text.Length > 0) h += Tema.D(10f) + AlturaBotao;   // Visible é false com o alerta ainda oculto
			return h + Margem;
		}

		protected override void OnLayout(LayoutEventArgs levent) {
			base.OnLayout(levent);
			int largura = Botao.LarguraPreferida();
			Botao.SetBounds(Margem + Tema.D(6f), Height - Margem - AlturaBotao, largura, AlturaBotao);
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			Fundo(g);
			Color cor = Tema.Cor(tipo);
			PintarCartao(g, Tema.Tinta(cor, 0.10f), Tema.Tinta(cor, 0.45f), 8f);
			Desenho.Preencher(g, new RectangleF(0, 0, Tema.F(3f), Height), 0f, cor);
			Botao.BackColor = Tema.Tinta(cor, 0.10f);
			TextFormatFlags paragrafo = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix |
				TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
			int x = Margem + Tema.D(6f);
			int util = Math.Max(1, Width - x - Margem);
			int y = Margem;
			int h = Desenho.AlturaParagrafo(titulo, FonteTitulo, util);
			Desenho.Texto(g, titulo, FonteTitulo, new Rectangle(x, y, util, h), cor, paragrafo);
			y += h;
			if (corpo.Length > 0) {
				y += Tema.D(4f);
				h = Desenho.AlturaParagrafo(corpo, FonteCorpo, util);
				Desenho.Texto(g, corpo, FonteCorpo, new Rectangle(x, y, util, h), Tema.TextoPrimario, paragrafo);
				y += h;
			}
			if (dica.Length > 0) {
				y += Tema.D(4f);
				h = Desenho.AlturaParagrafo(dica, FonteDica, util);
				Desenho.Texto(g, dica, FonteDica, new Rectangle(x, y, util, h), Tema.TextoSecundario, paragrafo);
			}
		}
	}

	#endregion

	#region Dica e menu escuros

	public class DicaEscura : ToolTip {

		public DicaEscura() {
			OwnerDraw = true;
			BackColor = Tema.FundoDica;
			ForeColor = Tema.TextoPrimario;
			Popup += (s, e) => {
				Size t = TextRenderer.MeasureText(GetToolTip(e.AssociatedControl) ?? "", Tema.Sans(9f));
				e.ToolTipSize = new Size(t.Width + Tema.D(16f), t.Height + Tema.D(10f));
			};
			Draw += (s, e) => {
				Desenho.Preencher(e.Graphics, e.Bounds, 0f, Tema.FundoDica);
				Desenho.Contornar(e.Graphics, e.Bounds, 0f, Tema.BordaBotao, 1f);
				TextRenderer.DrawText(e.Graphics, e.ToolTipText, Tema.Sans(9f), e.Bounds, Tema.TextoPrimario,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
			};
		}
	}

	public class MenuEscuro : ToolStripProfessionalRenderer {

		public MenuEscuro() : base(new CoresMenu()) {
			RoundedEdges = false;
		}

		public static void Aplicar(ToolStrip menu) {
			menu.Renderer = new MenuEscuro();
			menu.BackColor = Tema.FundoDica;
			menu.ForeColor = Tema.TextoPrimario;
			menu.Font = Tema.Sans(9f);
			foreach (ToolStripItem item in menu.Items) {
				item.ForeColor = Tema.TextoPrimario;
				item.Font = Tema.Sans(9f);
			}
		}

		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
			e.TextColor = e.Item.Enabled ? Tema.TextoPrimario : Tema.TextoMudo;
			base.OnRenderItemText(e);
		}

		private class CoresMenu : ProfessionalColorTable {
			public override Color ToolStripDropDownBackground { get { return Tema.FundoDica; } }
			public override Color ImageMarginGradientBegin { get { return Tema.FundoDica; } }
			public override Color ImageMarginGradientMiddle { get { return Tema.FundoDica; } }
			public override Color ImageMarginGradientEnd { get { return Tema.FundoDica; } }
			public override Color MenuBorder { get { return Tema.BordaBotao; } }
			public override Color MenuItemBorder { get { return Tema.Selecao; } }
			public override Color MenuItemSelected { get { return Tema.Selecao; } }
			public override Color MenuItemSelectedGradientBegin { get { return Tema.Selecao; } }
			public override Color MenuItemSelectedGradientEnd { get { return Tema.Selecao; } }
			public override Color SeparatorDark { get { return Tema.Borda; } }
			public override Color SeparatorLight { get { return Tema.Borda; } }
		}
	}

	#endregion
}
