/*
 * Draws a row of pill-shaped tabs, left-aligned, from two parallel lists of text and color, and
 * tracks which tab is selected and which is under the mouse. The selected index can change through
 * a left click, the Left and Right arrow keys, or the Selecionada setter. Every path goes through
 * the setter, which clamps the index and raises SelecaoMudou only on a real change. Retangulo
 * works out each tab's bounds on demand, and both hit-testing and painting use it, so clicks
 * always match what is drawn. Definir grows the lists and Limitar trims them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SellaTro;

/// <summary>
/// Abas de seleção: pílulas lado a lado, à esquerda, com a selecionada marcada
/// por um fundo próprio. Substituem o <c>TabControl</c> nativo; a relação
/// índice↔página é de quem usa.
/// </summary>
/// <remarks>
/// Focável, navegável pelas setas, com estado desabilitado e medidas que
/// seguem a escala do <c>Tema</c>.
/// </remarks>
public class Abas : Elemento
{
    public event EventHandler SelecaoMudou;

    /// <summary>
    /// textos and cores always have the same length, because Definir and Limitar change both
    /// together. OnPaint reads cores[i] for every i in textos.
    /// </summary>
    private readonly List<string> textos = new List<string>();
    private readonly List<Color> cores = new List<Color>();
    /// <summary>
    /// selecionada starts at 0 even when there are no tabs yet. hover is -1 when the mouse is over
    /// no tab.
    /// </summary>
    private int selecionada, hover = -1;

    public Abas()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>Define a aba de índice <paramref name="indice"/> (expande até alcançá-lo).</summary>
    public void Definir(int indice, string texto, Color cor)
    {
        // Gaps are filled with empty placeholders. For example, Definir(3, ...) on an empty
        // control first adds four entries with empty text and TextoSecundario, then overwrites
        // index 3.
        while (textos.Count <= indice) { textos.Add(""); cores.Add(Tema.TextoSecundario); }
        textos[indice] = texto ?? "";
        cores[indice] = cor;
        Invalidate();
    }

    /// <summary>Mantém só as <paramref name="total"/> primeiras abas.</summary>
    public void Limitar(int total)
    {
        // A negative total is treated as 0, which removes every tab.
        total = Math.Max(0, total);
        if (textos.Count <= total) { return; }
        textos.RemoveRange(total, textos.Count - total);
        cores.RemoveRange(total, cores.Count - total);
        hover = -1;
        Invalidate();
        // The setter's clamp picks the last remaining tab. With 5 tabs, selection 4 and
        // Limitar(2), the selection becomes 1 and the event fires. With total 0, -1 clamps to 0.
        if (selecionada >= total) { Selecionada = total - 1; }
    }

    /// <summary>Índice da aba selecionada.</summary>
    public int Selecionada
    {
        get { return selecionada; }
        set
        {
            // Clamps to [0, Count-1], and to 0 when there are no tabs. With 3 tabs, -1 becomes 0
            // and 5 becomes 2, so the arrow keys stop at the ends instead of wrapping.
            int v = Math.Max(0, Math.Min(value, Math.Max(0, textos.Count - 1)));
            // Returns early on no change, so pressing an arrow at either end raises no
            // SelecaoMudou and triggers no repaint.
            if (v == selecionada) { return; }
            selecionada = v; Invalidate();
            if (SelecaoMudou != null) { SelecaoMudou(this, EventArgs.Empty); }
        }
    }

    private Font FonteAba { get { return Tema.SansSemi(9f); } }

    /// <summary>Texto da aba selecionada.</summary>
    public string TextoSelecionado { get { return selecionada >= 0 && selecionada < textos.Count ? textos[selecionada] : ""; } }

    private Rectangle Retangulo(int i)
    {
        int x = 0, h = Tema.D(28f), pad = Tema.D(12f);
        // x is the sum of the widths of all earlier tabs, each being text width plus 2*pad, plus a
        // 4-unit gap after each one. Each tab is 28 units tall and centered vertically.
        for (int k = 0; k < i; k++) { x += Desenho.Largura(textos[k], FonteAba) + 2 * pad + Tema.D(4f); }
        return new Rectangle(x, (Height - h) / 2, Desenho.Largura(textos[i], FonteAba) + 2 * pad, h);
    }

    private int IndiceEm(Point p)
    {
        // Returns the first tab containing the point, or -1 for the gaps between tabs and the
        // empty area to the right.
        for (int i = 0; i < textos.Count; i++) { if (Retangulo(i).Contains(p)) { return i; } }
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = IndiceEm(e.Location);
        // Repaints only when the hovered index actually changes, not on every mouse move.
        if (h != hover) { hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = -1; Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        int i = IndiceEm(e.Location);
        // Clicks in gaps and non-left buttons leave the selection unchanged.
        if (e.Button == MouseButtons.Left && i >= 0) { Selecionada = i; }
        base.OnMouseDown(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Marks Left and Right as input keys so they reach OnKeyDown rather than being used for
        // focus navigation.
        return keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // No bounds check is needed here, because the Selecionada setter clamps the index.
        if (e.KeyCode == Keys.Left) { Selecionada = selecionada - 1; e.Handled = true; }
        else if (e.KeyCode == Keys.Right) { Selecionada = selecionada + 1; e.Handled = true; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// The focus ring is drawn only while focused, so focus changes force a repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Fundo(g);
        for (int i = 0; i < textos.Count; i++)
        {
            Rectangle r = Retangulo(i);
            Color txt = cores[i];
            if (i == selecionada)
            {
                Desenho.Preencher(g, r, Tema.F(7f), Tema.Selecao);
                // Only the default secondary color is promoted to primary on the selected tab. A
                // custom color set through Definir is kept.
                if (txt == Tema.TextoSecundario) { txt = Tema.TextoPrimario; }
                if (Focused && ShowFocusCues) { Desenho.Contornar(g, r, Tema.F(7f), Tema.Foco, Tema.F(1.2f)); }
            }
            else if (i == hover)
            {
                // Hover lightens the text 35% toward white, and only on tabs that are not
                // selected.
                txt = Tema.Mistura(txt, Color.White, 0.35f);
            }
            // Applied after the selection and hover colors, so a disabled control halves every
            // tab's color toward BackColor.
            if (!Enabled) { txt = Tema.Mistura(txt, BackColor, 0.5f); }
            Desenho.Texto(g, textos[i], FonteAba, r, txt,
                          TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                          | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                          | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        }
    }
}
