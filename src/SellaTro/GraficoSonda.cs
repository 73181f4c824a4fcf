/*
 * Stores probe alerts and draws them as a 24-hour timeline. AlertaSonda normalises the level and
 * decides whether an alert is pending. HistoricoSonda keeps up to 500 alerts in insertion order,
 * raises Mudou whenever one is added or acknowledged, and hands out reversed copies and
 * time-window queries. GraficoSonda reads a HistoricoSonda, maps each alert in the last 24 hours
 * to a horizontal position by time and a band by level, and uses the same mapping for painting and
 * for finding the alert under the mouse, which it shows in a tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro {
  // Um alerta registrado pela sonda.
  public class AlertaSonda {
    public const string Critico = "critico";
    public const string Aviso = "aviso";
    // Fica no histórico e no gráfico, mas NÃO conta como pendência.
    public const string Info = "info";

    public AlertaSonda(DateTime hora, string nivel, string chave, string texto, bool reconhecido) {
      Hora = hora;
      // Any other level, including null, becomes Info, so Nivel always holds one of the three
      // constants.
      Nivel = nivel == Critico || nivel == Aviso ? nivel : Info;
      Chave = chave ?? "";
      Texto = texto ?? "";
      Reconhecido = reconhecido;
    }

    public DateTime Hora { get; private set; }
    public string Nivel { get; private set; }
    // Chave que identifica o alerta (pode ser vazia).
    public string Chave { get; private set; }
    public string Texto { get; private set; }
    /// <summary>
    /// The setter is internal so HistoricoSonda can acknowledge alerts it holds.
    /// </summary>
    public bool Reconhecido { get; internal set; }
    /// <summary>
    /// Info alerts never count as pending, even if not acknowledged.
    /// </summary>
    public bool Pendente { get { return !Reconhecido && Nivel != Info; } }

    public static string Rotulo(string nivel) {
      return nivel == Critico ? "Crítico" : nivel == Aviso ? "Aviso" : "Info";
    }

    public static Color Cor(string nivel) {
      return nivel == Critico ? Tema.Vermelho : nivel == Aviso ? Tema.Ambar : Tema.TextoSecundario;
    }
  }

  // Todos os alertas conhecidos, até MaximoAlertas (os mais antigos saem primeiro).
  public class HistoricoSonda {
    // Janela do gráfico.
    public static readonly TimeSpan JanelaPadrao = TimeSpan.FromHours(24);
    public const int MaximoAlertas = 500;

    public event EventHandler Mudou;

    private readonly List<AlertaSonda> itens = new List<AlertaSonda>();

    public int Total { get { return itens.Count; } }

    public int Pendentes {
      get {
        int n = 0;
        foreach (AlertaSonda a in itens) if (a.Pendente) n++;
        return n;
      }
    }

    public int PendentesCriticos {
      get {
        int n = 0;
        foreach (AlertaSonda a in itens) if (a.Pendente && a.Nivel == AlertaSonda.Critico) n++;
        return n;
      }
    }

    public void Adicionar(AlertaSonda alerta) {
      if (alerta == null) return;
      // Info alerts are acknowledged on arrival, so acknowledge-all never finds them outstanding
      // and they draw hollow on the chart.
      if (alerta.Nivel == AlertaSonda.Info) alerta.Reconhecido = true;
      itens.Add(alerta);
      // Trims from the front, the earliest inserted. For example, a 501st alert removes exactly
      // one old entry.
      if (itens.Count > MaximoAlertas) itens.RemoveRange(0, itens.Count - MaximoAlertas);
      Notificar();
    }

    // Mais recente primeiro.
    public List<AlertaSonda> Lista() {
      // Returns a new list, so callers can reorder it without touching the history, though the
      // alert objects themselves are shared.
      List<AlertaSonda> r = new List<AlertaSonda>(itens);
      r.Reverse();
      return r;
    }

    /// <summary>
    /// Walks from the last inserted to the first, so results come newest-inserted first. Both ends
    /// of the window are inclusive, and alerts stamped after agora are excluded.
    /// </summary>
    public List<AlertaSonda> Recentes(DateTime agora, TimeSpan janela) {
      DateTime de = agora - janela;
      List<AlertaSonda> r = new List<AlertaSonda>();
      for (int i = itens.Count - 1; i >= 0; i--) {
        if (itens[i].Hora >= de && itens[i].Hora <= agora) r.Add(itens[i]);
      }
      return r;
    }

    /// <summary>
    /// Raises Mudou only if at least one alert changed, avoiding needless repaints when everything
    /// is already acknowledged.
    /// </summary>
    public void ReconhecerTodos() {
      bool mudou = false;
      foreach (AlertaSonda a in itens) {
        if (!a.Reconhecido) { a.Reconhecido = true; mudou = true; }
      }
      if (mudou) Notificar();
    }

    private void Notificar() { if (Mudou != null) Mudou(this, EventArgs.Empty); }
  }

  // Gráfico de linha do tempo das últimas 24 h: cada alerta é um ponto na faixa do
  // seu nível, na hora em que aconteceu. Ainda não reconhecidos aparecem cheios;
  // reconhecidos, ocos.
  public class GraficoSonda : Elemento {
    // Faixas de cima para baixo; níveis desconhecidos vão para a última.
    private static readonly string[] NiveisFaixa = { AlertaSonda.Critico, AlertaSonda.Aviso, AlertaSonda.Info };
    public const string TextoVazio = "Nenhum alerta nas últimas 24 h. A sonda confere a cada minuto.";

    private HistoricoSonda historico;
    /// <summary>
    /// The alert currently under the mouse, compared by reference. It is also drawn with a
    /// highlight ring.
    /// </summary>
    private AlertaSonda marcado;
    private readonly DicaEscura dica = new DicaEscura();
    private string textoDica = "";

    public GraficoSonda() {
      Height = Tema.D(140);
    }

    public HistoricoSonda Historico {
      get { return historico; }
      set {
        historico = value;
        // The marked alert belonged to the previous history, so it is dropped.
        marcado = null;
        Invalidate();
      }
    }

    public AlertaSonda Marcado { get { return marcado; } }

    // Faixa de traçado: uma faixa por nível; rótulos à esquerda, instantes na base.
    private Rectangle AreaPlot() {
      int esq = Tema.D(72);
      int dir = Tema.D(22);
      int topo = Tema.D(10);
      int baixo = Tema.D(26);
      // Leaves room for level labels on the left and time labels below. Each size is at least 1,
      // so the scale math never divides by zero.
      return new Rectangle(esq, topo, Math.Max(1, Width - esq - dir), Math.Max(1, Height - topo - baixo));
    }

    private static int Faixa(string nivel) {
      for (int i = 0; i < NiveisFaixa.Length; i++) if (NiveisFaixa[i] == nivel) return i;
      // Falls back to the last band, Info, for any level not in the list.
      return NiveisFaixa.Length - 1;
    }

    private static float Y(int faixa, Rectangle area) {
      // Centre of the band. For example, with an area at Y 10 and height 90, bands 0, 1 and 2 sit
      // at 25, 55 and 85.
      return area.Y + area.Height * (faixa + 0.5f) / NiveisFaixa.Length;
    }

    private static float X(DateTime hora, DateTime agora, Rectangle area) {
      // Fraction of the window elapsed at that time. For example, an alert 6 hours ago in a
      // 24-hour window gives 18/24 = 0.75 of the width. It is clamped so out-of-window times stick
      // to the edges.
      double f = (hora - (agora - HistoricoSonda.JanelaPadrao)).TotalSeconds / HistoricoSonda.JanelaPadrao.TotalSeconds;
      f = Math.Max(0, Math.Min(1, f));
      return area.X + (float)f * area.Width;
    }

    private PointF Posicao(AlertaSonda al, DateTime agora, Rectangle area) {
      return new PointF(X(al.Hora, agora, area), Y(Faixa(al.Nivel), area));
    }

    // Alerta cujo marcador está sob o ponto (mais recente quando empilham).
    public AlertaSonda AlertaEm(Point p) {
      if (historico == null) return null;
      DateTime agora = DateTime.Now;
      Rectangle area = AreaPlot();
      float raio = Tema.F(8);
      // Starting at the radius squared limits hits to 8 scaled units, and comparing squared
      // distances avoids a square root.
      float melhorD = raio * raio;
      AlertaSonda melhor = null;
      foreach (AlertaSonda al in historico.Recentes(agora, HistoricoSonda.JanelaPadrao)) {
        PointF q = Posicao(al, agora, area);
        float d = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);
        // A strict comparison keeps the first alert at equal distance. Since Recentes lists newest
        // first, exact overlaps resolve to the newest.
        if (d < melhorD) { melhorD = d; melhor = al; }
      }
      return melhor;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      AlertaSonda novo = AlertaEm(e.Location);
      // The tooltip is touched only when the alert under the pointer changes, so ordinary mouse
      // movement does not keep resetting it.
      if (!ReferenceEquals(novo, marcado)) {
        marcado = novo;
        string texto = novo == null ? "" : Formato.Hora(novo.Hora, DateTime.Now) + " · " + AlertaSonda.Rotulo(novo.Nivel) + "\n" + novo.Texto;
        // The old tip is hidden before the new text is set, so stale text does not stay visible.
        dica.Hide(this);
        textoDica = texto;
        dica.SetToolTip(this, texto);
        Invalidate();
      }
      base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) {
      if (marcado != null) { marcado = null; Invalidate(); }
      // The tooltip is cleared only when it holds text, which skips redundant work on repeated
      // leaves.
      if (textoDica.Length > 0) {
        textoDica = "";
        dica.Hide(this);
        dica.SetToolTip(this, "");
      }
      base.OnMouseLeave(e);
    }

    protected override void Dispose(bool disposing) {
      // The tooltip is owned by this control, so it is disposed with it.
      if (disposing) dica.Dispose();
      base.Dispose(disposing);
    }

    // oco: reconhecido; cheio: ainda não reconhecido; anel extra: o alerta marcado.
    private static void Marcador(Graphics g, float x, float y, Color cor, bool cheio, bool destaque, Color fundo) {
      float raio = Tema.F(5);
      float pad = Tema.F(2);
      if (destaque) {
        using (Pen anel = new Pen(Tema.Foco, Tema.F(1.5f)))
          g.DrawEllipse(anel, x - raio - pad - Tema.F(2), y - raio - pad - Tema.F(2), 2 * (raio + pad + Tema.F(2)), 2 * (raio + pad + Tema.F(2)));
      }
      // A background-coloured disc slightly larger than the marker separates overlapping markers
      // visually.
      Desenho.Ponto(g, x, y, raio + pad, fundo);
      if (cheio) Desenho.Ponto(g, x, y, raio, cor);
      else using (Pen corda = new Pen(cor, Tema.F(1.75f))) g.DrawEllipse(corda, x - raio + corda.Width / 2, y - raio + corda.Width / 2, 2 * raio - corda.Width, 2 * raio - corda.Width);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Fundo(g);
      Color fundo = Tema.CartaoInterno;
      PintarCartao(g, fundo, Tema.BordaInterna, 8);
      DateTime agora = DateTime.Now;
      List<AlertaSonda> recentes = historico == null ? new List<AlertaSonda>() : historico.Recentes(agora, HistoricoSonda.JanelaPadrao);
      // With no alert in the window, only the empty-state text is drawn, with no axes.
      if (recentes.Count == 0) {
        Desenho.Texto(g, TextoVazio, Tema.Sans(9f), ClientRectangle, Tema.TextoSecundario, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        return;
      }
      Rectangle area = AreaPlot();
      Font escala = Tema.Sans(8.25f);
      // Faixas de nível do eixo vertical.
      for (int i = 0; i < NiveisFaixa.Length; i++) {
        int y = (int)Math.Round(Y(i, area));
        using (Pen guia = new Pen(Tema.BordaInterna)) g.DrawLine(guia, area.X, y, area.Right, y);
        Desenho.Texto(g, AlertaSonda.Rotulo(NiveisFaixa[i]), escala, new Rectangle(Tema.D(12), y - Tema.D(9), area.X - Tema.D(12) - Tema.D(10), Tema.D(18)), Tema.TextoSecundario);
      }
      // Eixo temporal: marcas a cada 6 h dentro da janela e o instante atual à direita.
      DateTime de = agora - HistoricoSonda.JanelaPadrao;
      int larguraAgora = Desenho.Largura("agora", escala);
      // Ticks start at midnight of the window's first day and step 6 hours for up to 10 ticks,
      // which covers any 24-hour window. For example, at 15:20 the ticks at 00:00, 06:00 and 12:00
      // of the previous day come before the window start, 18:00, 00:00, 06:00 and 12:00 are drawn,
      // and 18:00 today is after now.
      DateTime marca = de.Date;
      for (int k = 0; k < 10; k++) {
        DateTime quando = marca.AddHours(6 * k);
        if (quando < de || quando > agora) continue;
        int x = (int)Math.Round(X(quando, agora, area));
        // Ticks too close to the right edge are skipped so their label does not overlap the
        // "agora" label.
        if (area.Right - x < larguraAgora + Tema.D(14)) continue;
        using (Pen guia = new Pen(Tema.BordaInterna)) g.DrawLine(guia, x, area.Y, x, area.Bottom);
        string rotulo = quando.ToString("HH:mm", CultureInfo.InvariantCulture);
        int largura = Desenho.Largura(rotulo, escala);
        Desenho.Texto(g, rotulo, escala, new Rectangle(x - largura / 2, area.Bottom + Tema.D(4), largura + 2, Tema.D(16)), Tema.TextoMudo);
      }
      using (Pen traco = new Pen(Tema.BordaBotao)) g.DrawLine(traco, area.Right, area.Y, area.Right, area.Bottom);
      Desenho.Texto(g, "agora", escala, new Rectangle(area.Right - larguraAgora / 2, area.Bottom + Tema.D(4), larguraAgora + 2, Tema.D(16)), Tema.TextoMudo);
      // Marcadores: do mais antigo ao mais recente, que fica por cima.
      for (int i = recentes.Count - 1; i >= 0; i--) {
        AlertaSonda al = recentes[i];
        PointF q = Posicao(al, agora, area);
        Marcador(g, q.X, q.Y, AlertaSonda.Cor(al.Nivel), !al.Reconhecido, al == marcado, fundo);
      }
    }
  }
}
