/*
 * Draws a clickable, focusable card for one network flow. A colored dot, a label and the current
 * value sit on the left, two right-aligned lines sit on the right, and a smoothed area chart of
 * the series fills the space between them. DefinirTextos and DefinirSerie only store data and
 * request a repaint. OnPaint measures the texts on every pass to size both columns, and the chart
 * takes whatever width is left. Hover or keyboard focus tints the card, colors its border and
 * shows an expand marker in the chart's top-right corner. A mouse click, Space or Enter all raise
 * Click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SellaTro;

/// <summary>
/// Um cartão de fluxo de rede: rótulo e velocidade atual à esquerda, dois
/// textos sobrepostos na direita e, entre eles, a curva da série recente,
/// desenhada dentro do próprio cartão.
/// </summary>
/// <remarks>
/// O cartão é clicável e focável: clique, Espaço ou Enter disparam o Click.
/// </remarks>
public class CartaoFluxo : Elemento
{
    public static int AlturaPadrao { get { return Tema.D(48f); } }

    /// <summary>
    /// An empty series means no chart is drawn until at least two samples arrive.
    /// </summary>
    private float[] serie = new float[0];
    private string rotulo = "", valor = "—", direita1 = "", direita2 = "";
    private Color cor = Tema.Verde, corValor = Tema.TextoMudo, corDireita1 = Tema.TextoMudo;
    private bool hover;

    public CartaoFluxo()
    {
        // StandardClick lets a mouse click raise Click, and Selectable lets the card take focus
        // through Tab.
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>Cor do ponto, do traço e do preenchimento do gráfico.</summary>
    public Color Cor { get { return cor; } set { cor = value; Invalidate(); } }

    /// <summary>Textos e respectivas cores; repinta.</summary>
    public void DefinirTextos(string rotulo, string valor, Color corValor, string direita1, Color corDireita1, string direita2)
    {
        this.rotulo = rotulo ?? ""; this.valor = valor ?? "";
        this.corValor = corValor;
        this.direita1 = direita1 ?? ""; this.corDireita1 = corDireita1;
        this.direita2 = direita2 ?? "";
        Invalidate();
    }

    /// <summary>Série de bytes/s (a mais antiga primeiro).</summary>
    public void DefinirSerie(float[] s)
    {
        // Cloning means later writes to the caller's array do not change the chart until
        // DefinirSerie is called again. Null is stored as an empty series.
        serie = s == null ? new float[0] : (float[])s.Clone();
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override bool IsInputKey(Keys keyData)
    {
        // Return is marked as an input key so it reaches OnKeyDown and can act as a click.
        return keyData == Keys.Return || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Keyboard activation calls OnClick directly, so subscribers get the same event as a mouse
        // click.
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { e.Handled = true; OnClick(EventArgs.Empty); }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Fundo(g);
        // Hover is treated like visible focus, both for the border color and for the expand
        // marker.
        bool mostrarFoco = hover || (Focused && ShowFocusCues);
        PintarCartao(g,
                     hover ? Tema.Mistura(Tema.Cartao, cor, 0.05f) : Tema.Cartao,
                     mostrarFoco ? Tema.Mistura(Tema.Borda, cor, 0.55f) : Tema.Borda,
                     10f);

        int margem = Tema.D(12f);
        Font fonteRotulo = Tema.Mono(7.5f), fonteValor = Tema.MonoSemi(9.75f), fonteDir = Tema.Mono(8.25f);
        int gapRotulo = Tema.D(10f); // entre o ponto e o texto
        // The left column is at least as wide as the sample "0000 KB/s" in the value font. As long
        // as a value fits that width, the chart's left edge stays put when the value changes.
        int larguraRotulo = Math.Max(Desenho.Largura(rotulo, fonteRotulo) + gapRotulo, Desenho.Largura("0000 KB/s", fonteValor));
        // The right column is as wide as the longer of its two lines, with a floor of 64 units.
        int larguraDir = Math.Max(Math.Max(Desenho.Largura(direita1, fonteDir), Desenho.Largura(direita2, fonteDir)), Tema.D(64f));
        // meio splits the card into halves. The label and direita1 go in the upper half, and the
        // value and direita2 go in the lower half.
        int meio = Height / 2;

        // Texto da esquerda.
        Desenho.Ponto(g, margem + Tema.F(3f), Tema.F(5f) + (meio - Tema.D(5f)) / 2f, Tema.F(3f), cor);
        Desenho.Texto(g, rotulo, fonteRotulo,
                      new Rectangle(margem + gapRotulo, Tema.D(5f), larguraRotulo - gapRotulo, meio - Tema.D(5f)), Tema.TextoSecundario);
        Desenho.Texto(g, valor, fonteValor,
                      new Rectangle(margem, meio, larguraRotulo + Tema.D(8f), meio - Tema.D(5f)), corValor);

        // Textos da direita (linhas sobrepostas).
        Desenho.Texto(g, direita1, fonteDir, new Rectangle(Width - margem - larguraDir, Tema.D(5f), larguraDir, meio - Tema.D(5f)), corDireita1,
                      TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine
                      | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        Desenho.Texto(g, direita2, fonteDir, new Rectangle(Width - margem - larguraDir, meio, larguraDir, meio - Tema.D(5f)), Tema.TextoMudo,
                      TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine
                      | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);

        // Gráfico entre o texto da esquerda e os textos da direita.
        RectangleF rg = new RectangleF(margem + larguraRotulo + Tema.D(14f), Tema.D(9f),
                                       Width - 2 * margem - larguraRotulo - larguraDir - Tema.D(28f),
                                       Height - Tema.D(18f));
        // The chart sits between the two columns with a 14-unit gap on each side and 9 units above
        // and below. On a narrow card its width can be small or negative, and PintarGrafico then
        // draws nothing.
        PintarGrafico(g, rg);

        if (mostrarFoco)
        {
            // The marker is an 11-unit square aligned with the chart's top-right corner.
            PintarExpandir(g, new RectangleF(rg.Right - Tema.F(11f), rg.Y, Tema.F(11f), Tema.F(11f)));
        }
    }

    /// <summary>Marcador de expandir: dois cantos opostos sobre um fundo discreto.</summary>
    private void PintarExpandir(Graphics g, RectangleF r)
    {
        // The background extends 3 units beyond the marker on every side, with 4-unit rounded
        // corners.
        Desenho.Preencher(g, RectangleF.Inflate(r, Tema.F(3f), Tema.F(3f)), Tema.F(4f), Tema.Mistura(Tema.Cartao, Tema.Selecao, 0.9f));
        // Each corner arm is 42% of the side. For example, a side of 11 gives arms of about 4.6.
        float l = r.Width * 0.42f;
        using (Pen pen = new Pen(Tema.TextoPrimario, Tema.F(1.3f)))
        {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            // Top-right corner first, then the bottom-left corner, so the two arms point away from
            // each other.
            g.DrawLines(pen, new[] { new PointF(r.Right - l, r.Y), new PointF(r.Right, r.Y), new PointF(r.Right, r.Y + l) });
            g.DrawLines(pen, new[] { new PointF(r.X, r.Bottom - l), new PointF(r.X, r.Bottom), new PointF(r.X + l, r.Bottom) });
        }
    }

    /// <summary>Área do gráfico: preenchimento degradê, traço único do Pen,
    /// recorte.</summary>
    private void PintarGrafico(Graphics g, RectangleF r)
    {
        // Skips the chart when the area is under 20×8 units or there are fewer than two samples,
        // since a curve needs at least two points.
        if (r.Width < Tema.D(20f) || r.Height < Tema.D(8f) || serie.Length < 2) { return; }
        // The scale never drops below 1024 bytes/s, so a quiet link, even all zeros, stays low
        // instead of filling the height. A peak of 2000 gives a top of 2300.
        float max = 1024f;
        foreach (float v in serie) { max = Math.Max(max, v); }
        max *= 1.15f; // margem: o pico não encosta no topo

        // The saved state is restored at the end, so the clip does not affect anything drawn
        // afterward.
        GraphicsState save = g.Save();
        // The clip is 1 pixel taller above and below so that a stroke running along the top or
        // bottom edge is not cut off.
        g.SetClip(RectangleF.Inflate(r, 0f, Tema.F(1f)));

        // GraficoFluxo.Pontos maps the series into the rectangle using max as the top of the
        // scale.
        PointF[] pontos = GraficoFluxo.Pontos(serie, 0, r, max);

        // Preenchimento degradê: cor atenuada por cima, transparente (mesma cor) embaixo.
        using (GraphicsPath caminho = new GraphicsPath())
        {
            // Uses the same 0.4 tension as the stroke below, so the edge of the fill follows the
            // line exactly.
            caminho.AddCurve(pontos, 0.4f);
            // Goes down to the bottom-right corner and back to the bottom-left. CloseFigure then
            // joins that corner to the first point.
            caminho.AddLine(pontos[pontos.Length - 1], new PointF(r.Right, r.Bottom));
            caminho.AddLine(new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom));
            caminho.CloseFigure();
            // The gradient runs top to bottom at 90 degrees, from alpha 80 to 0, over a rectangle
            // 1 pixel taller on each side.
            RectangleF rc = new RectangleF(r.X, r.Y - 1f, r.Width, r.Height + 2f);
            using (LinearGradientBrush degrade = new LinearGradientBrush(rc,
                       Color.FromArgb(80, cor), Color.FromArgb(0, cor), 90f))
            {
                g.FillPath(degrade, caminho);
            }
        }
        // Traço bem fino.
        using (Pen linha = new Pen(cor, Tema.F(1.7f)))
        {
            linha.LineJoin = LineJoin.Round;
            // The stroke is drawn after the fill so it sits on top of it.
            g.DrawCurve(linha, pontos, 0.4f);
        }
        g.Restore(save);
    }
}
