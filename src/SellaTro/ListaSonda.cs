/*
 * Shows the whole alert history as a scrollable list of variable-height rows, newest first, with a
 * custom scrollbar thumb on the right. Atualizar takes a reversed copy from HistoricoSonda and
 * invalidates the cached layout. Recalcular then measures each row's height for the current width
 * and sums them into total. The scroll offset topo is kept between zero and total minus Height by
 * LimitarTopo, and wheel, page clicks and thumb drags all adjust topo and re-clamp it. Painting
 * starts at minus topo and skips rows outside the view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro {
  // Histórico dos alertas da sonda: selo do nível, hora, texto e um traço fininho
  // separando os eventos (mais recente no topo). Pendentes aparecem em destaque;
  // reconhecidos, apagados. Rolagem com a roda ou pela barra à direita.
  public class ListaSonda : Elemento {
    private HistoricoSonda historico;
    /// <summary>
    /// Sum of all row heights in pixels, valid only after Recalcular.
    /// </summary>
    private int total;
    /// <summary>
    /// Pixel offset of the content scrolled above the top edge.
    /// </summary>
    private int topo;
    private int arrasteY0;
    private int arrasteTopo0;
    private bool arrastando;
    private List<AlertaSonda> itens = new List<AlertaSonda>();
    private int[] alturas = new int[0];
    /// <summary>
    /// Width the row heights were measured for; -1 forces the next Recalcular to measure again.
    /// </summary>
    private int larguraCalculada = -1;

    public ListaSonda() {
      SetStyle(ControlStyles.Selectable, true);
      TabStop = true;
    }

    public HistoricoSonda Historico {
      get { return historico; }
      set {
        historico = value;
        Atualizar();
      }
    }

    public int TotalLinhas { get { return itens.Count; } }

    private static Font FonteSelo { get { return Tema.SansSemi(7.5f); } }
    private static Font FonteHora { get { return Tema.Mono(8.25f); } }
    private static Font FonteTexto { get { return Tema.Sans(9f); } }
    private static Font FonteTextoForte { get { return Tema.SansSemi(9f); } }
    private static int LarguraBarra { get { return Tema.D(10); } }
    private static int Recuo { get { return Tema.D(12); } }
    private int LarguraSelo { get { return Desenho.Largura("CRÍTICO", FonteSelo) + Tema.D(14); } }
    private int LarguraHora { get { return Desenho.Largura("00/00 00:00", FonteHora); } }
    private int XHora { get { return Recuo + LarguraSelo + Tema.D(10); } }
    private int XTexto { get { return XHora + LarguraHora + Tema.D(12); } }
    private int LarguraTexto { get { return Math.Max(Tema.D(40), Width - LarguraBarra - XTexto - Recuo); } }

    public void Atualizar() {
      itens = historico == null ? new List<AlertaSonda>() : historico.Lista();
      larguraCalculada = -1;
      Invalidate();
    }

    private void Recalcular() {
      // The cache is reused while the width and item count match, so a change of content with the
      // same count needs Atualizar to reset the width.
      if (larguraCalculada == Width && alturas.Length == itens.Count) return;
      larguraCalculada = Width;
      alturas = new int[itens.Count];
      total = 0;
      int larguraTexto = LarguraTexto;
      for (int i = 0; i < itens.Count; i++) {
        // Each row is at least 36 scaled units tall. Text is measured with the bold font used for
        // pending rows, whatever the row's state, plus room for padding.
        alturas[i] = Math.Max(Tema.D(36), Desenho.AlturaParagrafo(itens[i].Texto, FonteTextoForte, larguraTexto) + Tema.D(18));
        total += alturas[i];
      }
      LimitarTopo();
    }

    private void LimitarTopo() {
      // For example, with total 500 and Height 200, topo is held between 0 and 300. When the
      // content fits, it is held at 0.
      topo = Math.Max(0, Math.Min(topo, Math.Max(0, total - Height)));
    }

    private Rectangle Polegar() {
      // No thumb when everything fits or the control has no height.
      if (total <= Height || Height <= 0) return Rectangle.Empty;
      // The thumb length is proportional to the visible share, with a minimum size. For example,
      // Height 200 and total 500 give 80, and at topo 150 the thumb sits at y = 120 × 150 / 300 =
      // 60. The long casts keep the products from overflowing.
      int comprimento = Math.Max(Tema.D(24), (int)((long)Height * Height / total));
      int y = (int)((long)(Height - comprimento) * topo / (total - Height));
      return new Rectangle(Width - LarguraBarra + Tema.D(3), y, Tema.D(4), comprimento);
    }

    protected override void OnResize(EventArgs e) {
      // Resetting here makes the next Recalcular run even on a height-only resize, so topo is
      // re-clamped to the new height.
      larguraCalculada = -1;
      base.OnResize(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e) {
      // Measures first so total is current before clamping.
      Recalcular();
      // Scrolls 48 scaled pixels per standard notch of 120; turning the wheel towards the user, a
      // negative delta, moves down.
      topo -= e.Delta * Tema.D(48) / 120;
      LimitarTopo();
      Invalidate();
      base.OnMouseWheel(e);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      Focus();
      Recalcular();
      // Only left clicks in the scrollbar column act, and only when there is something to scroll.
      if (e.Button == MouseButtons.Left && e.X >= Width - LarguraBarra && total > Height) {
        Rectangle p = Polegar();
        if (e.Y >= p.Top && e.Y < p.Bottom) {
          arrastando = true;
          arrasteY0 = e.Y;
          arrasteTopo0 = topo;
        } else {
          // A click above or below the thumb pages by one control height.
          topo += (e.Y < p.Top ? -1 : 1) * Height;
          LimitarTopo();
        }
        Invalidate();
      }
      base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      if (arrastando) {
        Rectangle p = Polegar();
        float faixa = Math.Max(1, Height - p.Height);
        // Converts the pointer offset since the press into a content offset. For example, Height
        // 200 and a thumb of 80 leave 120 pixels of travel for 300 of content, so 40 pixels of
        // drag scroll 100.
        topo = arrasteTopo0 + (int)Math.Round((e.Y - arrasteY0) / faixa * (total - Height));
        LimitarTopo();
        Invalidate();
      }
      base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      if (arrastando) {
        arrastando = false;
        Invalidate();
      }
      base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Fundo(g);
      Recalcular();
      if (itens.Count == 0) {
        Desenho.Texto(g, "Nenhum alerta registrado.", FonteTexto, ClientRectangle, Tema.TextoMudo, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        return;
      }
      DateTime agora = DateTime.Now;
      int y = -topo;
      for (int i = 0; i < itens.Count; i++) {
        // Rows below the view end the loop; rows entirely above it are skipped but still advance
        // y.
        if (y >= Height) break;
        if (y + alturas[i] > 0) PintarLinha(g, itens[i], new Rectangle(0, y, Width - LarguraBarra, alturas[i]), agora);
        y += alturas[i];
      }
      Rectangle polegar = Polegar();
      if (!polegar.IsEmpty) Desenho.Preencher(g, polegar, polegar.Width / 2f, arrastando ? Tema.TextoMudo : Tema.BordaInterna);
    }

    private void PintarLinha(Graphics g, AlertaSonda a, Rectangle r, DateTime agora) {
      Color cor = AlertaSonda.Cor(a.Nivel);
      // Linha pendente sobe o tom levemente — pede atenção sem gritar.
      if (a.Pendente) {
        using (SolidBrush fundo = new SolidBrush(Tema.Tinta(cor, 0.07f))) g.FillRectangle(fundo, r);
      }
      Desenho.Traco(g, Tema.Separador, 0, r.Bottom - 1, r.Right);
      int meio = r.Y + Tema.D(9);
      // Selo com a cor do nível desbotada ao fundo.
      Rectangle selo = new Rectangle(Recuo, meio, LarguraSelo, Tema.D(18));
      Desenho.Preencher(g, selo, Tema.F(4), Tema.Tinta(cor, 0.16f));
      Desenho.Texto(g, AlertaSonda.Rotulo(a.Nivel).ToUpper(CultureInfo.InvariantCulture), FonteSelo, selo, cor, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
      // Alerts from today show only the time. Older ones add day and month, which LarguraHora's
      // sample string is sized to fit.
      string hora = a.Hora.Date == agora.Date ? a.Hora.ToString("HH:mm", CultureInfo.InvariantCulture) : a.Hora.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
      Desenho.Texto(g, hora, FonteHora, new Rectangle(XHora, meio, LarguraHora + 2, Tema.D(18)), Tema.TextoMudo);
      // The text box runs from the badge line to just above the separator, so wrapped text stays
      // inside the measured row height.
      Rectangle texto = new Rectangle(XTexto, meio + Tema.D(1), LarguraTexto, r.Bottom - meio - Tema.D(6));
      Desenho.Texto(g, a.Texto, a.Pendente ? FonteTextoForte : FonteTexto, texto, a.Pendente ? Tema.TextoPrimario : Tema.TextoSecundario, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
    }
  }
}
