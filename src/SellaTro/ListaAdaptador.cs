/*
 * Holds a data card (`FichaAdaptador`) made of titled sections of labelled lines, and a
 * custom-drawn scrolling list that displays it. A line with non-empty `mascarado` text shows that
 * text instead of its value unless values are visible. The card can be flattened into copyable
 * text (`Texto`) or into a single field-by-field string (`Assinatura`). The list works in stages.
 * `Montar` flattens the card into header and row items. `Recalcular` lays them out, caching the
 * result per width. The scroll offset `topo` is kept in range by `LimitarTopo`. Mouse, wheel,
 * scrollbar and keyboard input all act on that shared state, and a click, Enter or Ctrl+C raises
 * `CopiaPedida` with the row's label and displayed text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
namespace SellaTro
{
    public class LinhaAdaptador
    {
        /// <summary>
        /// All four fields are normalised to "" so the `Length` checks and string joins never meet
        /// null.
        /// </summary>
        private readonly string rotulo, valor, mascarado, cor;
        public LinhaAdaptador(string rotulo, string valor, string mascarado, string cor)
        {
            this.rotulo = rotulo ?? ""; this.valor = valor ?? "";
            this.mascarado = mascarado ?? ""; this.cor = cor ?? "";
        }
        public string Rotulo { get { return rotulo; } }
        public string Valor { get { return valor; } }
        public string Mascarado { get { return mascarado; } }
        public string Cor { get { return cor; } }
        /// <summary>
        /// A line counts as sensitive only when it has a non-empty mask; with an empty mask its
        /// value is always shown.
        /// </summary>
        public bool Sensivel { get { return mascarado.Length > 0; } }
        /// <summary>
        /// For example, value "abc" with mask "***" yields "***" when `visivel` is false and "abc"
        /// when it is true; a non-sensitive line always yields its value.
        /// </summary>
        public string Texto(bool visivel) { return !visivel && Sensivel ? mascarado : valor; }
    }
    public class SecaoAdaptador
    {
        private readonly string titulo;
        private readonly List<LinhaAdaptador> linhas = new List<LinhaAdaptador>();
        public SecaoAdaptador(string titulo) { this.titulo = titulo ?? ""; }
        public string Titulo { get { return titulo; } }
        public List<LinhaAdaptador> Linhas { get { return linhas; } }
        /// <summary>
        /// Null lines are ignored rather than stored; `FichaAdaptador.Adicionar` treats null
        /// sections the same way.
        /// </summary>
        public void Adicionar(LinhaAdaptador linha) { if (linha != null) linhas.Add(linha); }
    }
    public class FichaAdaptador
    {
        private const char SeparadorAssinatura = '\u0001';
        private readonly string chave;
        private readonly string nome;
        private readonly string titulo;
        private readonly string estado;
        private readonly string corEstado;
        private readonly List<SecaoAdaptador> secoes = new List<SecaoAdaptador>();
        public FichaAdaptador(string chave, string nome, string titulo, string estado, string corEstado)
        {
            this.chave = chave ?? ""; this.nome = nome ?? ""; this.titulo = titulo ?? "";
            this.estado = estado ?? ""; this.corEstado = corEstado ?? "";
        }
        public string Chave { get { return chave; } }
        public string Nome { get { return nome; } }
        public string Titulo { get { return titulo; } }
        public string Estado { get { return estado; } }
        public string CorEstado { get { return corEstado; } }
        public List<SecaoAdaptador> Secoes { get { return secoes; } }
        public void Adicionar(SecaoAdaptador secao) { if (secao != null) secoes.Add(secao); }
        /// <summary>
        /// "a\r\nb" becomes "a, b". CRLF is collapsed first so that the later `\n` replacement does
        /// not leave a stray `\r` before the comma.
        /// </summary>
        private static string EmUmaLinha(string v) { return v.Replace("\r\n", "\n").Replace("\n", ", "); }
        public string Texto(bool visivel)
        {
            var linhas = new List<string>();
            // The header is "nome — titulo", or just `nome` when the title is empty. The state
            // line follows only when it is non-empty.
            linhas.Add(titulo.Length > 0 ? nome + " — " + titulo : nome);
            if (estado.Length > 0) linhas.Add(estado);
            foreach (var secao in secoes)
            {
                // Each section appears as "[Titulo]" followed by one "Rotulo: texto" line per
                // entry. The text follows the `visivel` masking and is flattened to one line.
                linhas.Add("[" + secao.Titulo + "]");
                foreach (var linha in secao.Linhas)
                    linhas.Add(linha.Rotulo + ": " + EmUmaLinha(linha.Texto(visivel)));
            }
            return string.Join("\r\n", linhas.ToArray());
        }
        /// <summary>
        /// Every field of the card, sections and lines is joined in order, with the value, the mask
        /// and the colour all included whatever the visibility. A change to any displayed field
        /// therefore changes the string. Section titles carry a '#' prefix.
        /// </summary>
        public string Assinatura()
        {
            var sb = new StringBuilder();
            sb.Append(chave).Append(SeparadorAssinatura).Append(nome).Append(SeparadorAssinatura).Append(titulo)
                .Append(SeparadorAssinatura).Append(estado).Append(SeparadorAssinatura).Append(corEstado);
            foreach (var secao in secoes)
            {
                sb.Append(SeparadorAssinatura).Append('#').Append(secao.Titulo);
                foreach (var l in secao.Linhas)
                    sb.Append(SeparadorAssinatura).Append(l.Rotulo).Append(SeparadorAssinatura).Append(l.Valor)
                        .Append(SeparadorAssinatura).Append(l.Mascarado).Append(SeparadorAssinatura).Append(l.Cor);
            }
            return sb.ToString();
        }
    }
    public class CopiaEventArgs : EventArgs
    {
        private readonly string rotulo, texto;
        public CopiaEventArgs(string rotulo, string texto) { this.rotulo = rotulo ?? ""; this.texto = texto ?? ""; }
        public string Rotulo { get { return rotulo; } }
        public string Texto { get { return texto; } }
    }
    public class ListaAdaptador : Elemento
    {
        private readonly List<ItemLista> itens = new List<ItemLista>();
        private readonly List<ItemLista> linhas = new List<ItemLista>();
        private FichaAdaptador ficha;
        private bool valoresVisiveis;
        /// <summary>
        /// The width for which row heights and `total` were last computed; -1 forces `Recalcular`
        /// to redo them.
        /// </summary>
        private int larguraCalculada = -1;
        /// <summary>
        /// `cliqueNaBarra` records whether the last press landed on a visible scrollbar, so that
        /// the following click is not treated as a row copy.
        /// </summary>
        private bool arrastando, cliqueNaBarra;
        /// <summary>
        /// `topo` is the pixel scroll offset and `total` the laid-out content height. `hover` and
        /// `selecionada` index `linhas` (rows only), with -1 meaning none.
        /// </summary>
        private int total, topo, hover = -1, selecionada = -1, arrasteY0, arrasteTopo0;
        public event EventHandler<CopiaEventArgs> CopiaPedida;
        public ListaAdaptador()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }
        public FichaAdaptador Ficha
        {
            get { return ficha; }
            set
            {
                // Reassigning a card with the same `Chave` keeps scroll, selection and hover; a
                // different key or a null on either side resets them. `Montar` runs either way.
                bool mesma = value != null && ficha != null && value.Chave == ficha.Chave;
                ficha = value; if (!mesma) { topo = 0; selecionada = -1; hover = -1; } Montar();
            }
        }
        /// <summary>
        /// An item is either a section header (`Titulo` true) or a data row. `IndiceLinha` is the
        /// row's index in `linhas`, or -1 for headers.
        /// </summary>
        class ItemLista
        {
            public bool Titulo;
            public string Texto = "";
            public LinhaAdaptador Linha;
            public string TextoValor = "";
            public int Y, Altura, AlturaRotulo, AlturaValor;
            public int IndiceLinha = -1;
        }
        /// <summary>
        /// Masked and real text can differ in height, so a visibility change discards the cached
        /// layout.
        /// </summary>
        public bool ValoresVisiveis { get { return valoresVisiveis; } set { if (valoresVisiveis == value) return; valoresVisiveis = value; larguraCalculada = -1; Invalidate(); } }
        public int TotalLinhas { get { return linhas.Count; } }
        private static Font FonteTitulo { get { return Tema.SansSemi(7.75f); } }
        private static Font FonteRotulo { get { return Tema.Sans(9f); } }
        private static Font FonteValor { get { return Tema.Mono(9f); } }
        private static int LarguraBarra { get { return Tema.D(10f); } }
        private static int Recuo { get { return Tema.D(14f); } }
        private static int AlturaTitulo { get { return Tema.D(32f); } }
        private static int AlturaMinima { get { return Tema.D(34f); } }
        private static int LadoCopiar { get { return Tema.D(14f); } }
        /// <summary>
        /// The label column takes 42% of the width left of the scrollbar, capped at `Tema.D(210f)`.
        /// </summary>
        private int LarguraRotulo { get { return Math.Min(Tema.D(210f), (int)((Width - LarguraBarra) * .42f)); } }
        private int XValor { get { return Recuo + LarguraRotulo + Tema.D(12f); } }
        /// <summary>
        /// The value column gets whatever remains after the copy icon and the padding, but never
        /// less than `Tema.D(40f)`.
        /// </summary>
        private int LarguraValor { get { return Math.Max(Tema.D(40f), Width - LarguraBarra - XValor - Recuo - LadoCopiar - Tema.D(8f)); } }
        /// <summary>
        /// Rebuilds `itens` with headers and rows in display order, and `linhas` with rows only.
        /// For sections holding 2 and 1 lines, `itens` has 5 entries and `linhas` has 3, with row
        /// indices 0, 1 and 2.
        /// </summary>
        private void Montar()
        {
            itens.Clear(); linhas.Clear();
            if (ficha != null)
                foreach (var secao in ficha.Secoes)
                {
                    var t = new ItemLista { Titulo = true, Texto = secao.Titulo }; itens.Add(t);
                    foreach (var linha in secao.Linhas)
                    {
                        var item = new ItemLista { Linha = linha, Texto = linha.Rotulo, IndiceLinha = linhas.Count };
                        itens.Add(item); linhas.Add(item);
                    }
                }
            // When the new card has fewer rows, the selection moves to the last row (or -1 if
            // there are none) and the hover is cleared.
            if (selecionada >= linhas.Count) selecionada = linhas.Count - 1;
            if (hover >= linhas.Count) hover = -1;
            larguraCalculada = -1; Invalidate();
        }
        private void Recalcular()
        {
            // Layout is cached by width. `OnResize`, `Montar` and `ValoresVisiveis` reset the
            // cache so this runs again.
            if (larguraCalculada == Width) return;
            larguraCalculada = Width;
            int y = 0;
            foreach (var i in itens)
            {
                if (i.Titulo) i.Altura = AlturaTitulo;
                else
                {
                    // Line endings are normalised to CRLF, collapsing existing CRLF first so it is
                    // not doubled, which makes the measured and drawn text break the same way.
                    i.TextoValor = i.Linha.Texto(valoresVisiveis).Replace("\r\n", "\n").Replace("\n", "\r\n");
                    // The label height is capped at two lines, where one line is the height of
                    // "Ag" measured with a very large width. Longer labels are cut with an
                    // ellipsis when painted.
                    i.AlturaRotulo = Math.Min(Desenho.AlturaParagrafo(i.Texto, FonteRotulo, LarguraRotulo), 2 * Desenho.AlturaParagrafo("Ag", FonteRotulo, 1073741823));
                    i.AlturaValor = Desenho.AlturaParagrafo(i.TextoValor, FonteValor, LarguraValor);
                    // The row height is the taller of the label and the value plus `Tema.D(16f)`
                    // padding, but at least `AlturaMinima`.
                    i.Altura = Math.Max(AlturaMinima, Math.Max(i.AlturaRotulo, i.AlturaValor) + Tema.D(16f));
                }
                i.Y = y; y += i.Altura;
            }
            // `Tema.D(8f)` of extra space is added after the last item. The offset is then
            // re-clamped because the content may have shrunk.
            total = y + Tema.D(8f); LimitarTopo();
        }
        /// <summary>
        /// Keeps `topo` within 0 to `total - Height`, and at 0 whenever the content fits.
        /// </summary>
        private void LimitarTopo() { topo = Math.Max(0, Math.Min(topo, Math.Max(0, total - Height))); }
        private Rectangle Polegar()
        {
            if (total <= Height || Height <= 0) return Rectangle.Empty;
            // The thumb size is proportional to the visible share of the content: with `Height`
            // 200 and `total` 800 it is 50, but never below `Tema.D(24f)`. `long` keeps the
            // product from overflowing.
            int altura = Math.Max(Tema.D(24f), (int)((long)Height * Height / total));
            // With a 50-pixel thumb, `topo` 600 (the maximum) gives y = 150 × 600 / 600 = 150, so
            // the thumb sits at the bottom.
            int y = (int)((long)(Height - altura) * topo / (total - Height));
            return new Rectangle(Width - LarguraBarra + Tema.D(3f), y, Tema.D(4f), altura);
        }
        private int LinhaEm(Point p)
        {
            // Points over the scrollbar strip or outside the control hit nothing, and headers are
            // never reported as hits.
            if (p.X < 0 || p.X >= Width - LarguraBarra) return -1;
            foreach (var i in itens)
                if (!i.Titulo && p.Y >= i.Y - topo && p.Y < i.Y - topo + i.Altura) return i.IndiceLinha;
            return -1;
        }
        private void Copiar(int indice)
        {
            // Does nothing for -1 or an out-of-range index, or when nobody handles the event.
            if (indice < 0 || indice >= linhas.Count || CopiaPedida == null) return;
            var linha = linhas[indice].Linha;
            // Copies the text as displayed, so a hidden sensitive value yields its mask.
            CopiaPedida(this, new CopiaEventArgs(linha.Rotulo, linha.Texto(valoresVisiveis)));
        }
        private void Mover(int delta)
        {
            if (linhas.Count == 0) return;
            // With no selection, Down picks the first row and Up picks the last; otherwise the new
            // index is clamped to the row range.
            selecionada = selecionada < 0 ? (delta > 0 ? 0 : linhas.Count - 1) : Math.Max(0, Math.Min(selecionada + delta, linhas.Count - 1));
            var item = linhas[selecionada];
            // Selecting the first row scrolls to 0 so its section header shows too. A row above
            // the view is aligned to the top, and a row past the bottom is aligned to the bottom.
            if (selecionada == 0 || item.Y < topo) topo = selecionada == 0 ? 0 : item.Y;
            else if (item.Y + item.Altura > topo + Height) topo = item.Y + item.Altura - Height;
            LimitarTopo(); Invalidate();
        }
        protected override void OnResize(EventArgs e) { larguraCalculada = -1; base.OnResize(e); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One wheel notch (`Delta` 120) moves the content by `Tema.D(48f)`. The hover is
            // recomputed from the cursor because the content has moved under it.
            Recalcular(); topo -= e.Delta * Tema.D(48f) / 120; LimitarTopo();
            hover = LinhaEm(PointToClient(Control.MousePosition)); Invalidate(); base.OnMouseWheel(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // `cliqueNaBarra` is only true when a scrollbar exists, i.e. `total > Height`.
            Focus(); Recalcular(); cliqueNaBarra = e.X >= Width - LarguraBarra && total > Height;
            if (e.Button == MouseButtons.Left && cliqueNaBarra)
            {
                var polegar = Polegar();
                // A press on the thumb starts a drag and records the starting y and `topo`. A
                // press elsewhere in the bar scrolls one page toward the press.
                if (e.Y >= polegar.Top && e.Y < polegar.Bottom) { arrastando = true; arrasteY0 = e.Y; arrasteTopo0 = topo; }
                else { topo += (e.Y < polegar.Top ? -1 : 1) * Height; LimitarTopo(); }
                Invalidate();
            }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // While not dragging, movement only updates `hover` and the cursor, and repaints only
            // when the hovered row changes.
            if (arrastando)
            {
                // `curso` is the track length left for the thumb. For example, with `Height` 200,
                // a thumb of 50 and `total` 800, dragging 75 pixels moves `topo` by 75 / 150 × 600
                // = 300. The `Math.Max(1, ...)` prevents division by zero.
                var polegar = Polegar(); float curso = Math.Max(1, Height - polegar.Height);
                topo = arrasteTopo0 + (int)Math.Round((e.Y - arrasteY0) / curso * (total - Height));
                LimitarTopo(); Invalidate();
            }
            else { Recalcular(); int i = LinhaEm(e.Location); if (i != hover) { hover = i; Cursor = i >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); } }
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { if (arrastando) { arrastando = false; Invalidate(); } base.OnMouseUp(e); }
        protected override void OnMouseLeave(EventArgs e) { if (hover != -1) { hover = -1; Cursor = Cursors.Default; Invalidate(); } base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only left clicks copy, and never a click that began on the scrollbar.
            if (e.Button != MouseButtons.Left || cliqueNaBarra) return;
            Recalcular(); int i = LinhaEm(e.Location);
            // A click both selects the row and copies it.
            if (i >= 0) { selecionada = i; Invalidate(); Copiar(i); }
        }
        /// <summary>
        /// Claiming these keys keeps them from being used for focus navigation, so they reach
        /// `OnKeyDown`.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up: case Keys.Down: case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End: case Keys.Enter: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Layout is refreshed first so `item.Y` and `total` are current for `Mover` and
            // paging.
            Recalcular(); bool trata = true;
            // PageUp and PageDown move by one control height. Home sets 0 directly. End sets
            // `total` and relies on the clamp to reach the last page. Enter and Ctrl+C with no
            // selection pass -1, which `Copiar` ignores.
            if (e.KeyCode == Keys.Up) Mover(-1);
            else if (e.KeyCode == Keys.Down) Mover(1);
            else if (e.KeyCode == Keys.PageUp) { topo -= Height; LimitarTopo(); Invalidate(); }
            else if (e.KeyCode == Keys.PageDown) { topo += Height; LimitarTopo(); Invalidate(); }
            else if (e.KeyCode == Keys.Home) { topo = 0; Invalidate(); }
            else if (e.KeyCode == Keys.End) { topo = total; LimitarTopo(); Invalidate(); }
            else if (e.KeyCode == Keys.Enter || (e.Control && e.KeyCode == Keys.C)) Copiar(selecionada);
            else trata = false;
            if (trata) e.Handled = true;
            base.OnKeyDown(e);
        }
        /// <summary>
        /// The focus outline is drawn only while `Focused`, so gaining or losing focus must
        /// repaint.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Fundo(g); Recalcular();
            // The empty state shows "Coletando informações…" when there is no card. A card without
            // sections shows its `Estado`, or "Sem informações." when that is empty.
            if (ficha == null || ficha.Secoes.Count == 0)
            {
                string texto = ficha == null ? "Coletando informações…" : (ficha.Estado.Length > 0 ? ficha.Estado : "Sem informações.");
                Desenho.Texto(g, texto, FonteRotulo, ClientRectangle, Tema.TextoMudo, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
                return;
            }
            foreach (var i in itens)
            {
                int y = i.Y - topo;
                // Items are laid out in ascending Y, so drawing stops at the first item below the
                // view and skips those above it.
                if (y >= Height) break; if (y + i.Altura <= 0) continue;
                if (i.Titulo) PintarTitulo(g, i, y); else PintarLinha(g, i, y);
            }
            Rectangle p = Polegar();
            // The thumb uses a stronger colour while it is being dragged.
            if (!p.IsEmpty) Desenho.Preencher(g, p, p.Width / 2f, arrastando ? Tema.TextoMudo : Tema.BordaInterna);
        }
        private void PintarTitulo(Graphics g, ItemLista it, int y)
        {
            TextFormatFlags t = TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
            // Section titles are upper-cased with the invariant culture and drawn bottom-aligned,
            // `Tema.D(6f)` above the row's end.
            Desenho.Texto(g, it.Texto.ToUpper(CultureInfo.InvariantCulture), FonteTitulo, new Rectangle(Recuo, y, Width - LarguraBarra - 2 * Recuo, it.Altura - Tema.D(6f)), Tema.TextoMudo, t);
        }
        private void PintarLinha(Graphics g, ItemLista it, int y)
        {
            var area = new Rectangle(0, y, Width - LarguraBarra, it.Altura);
            // Only the hovered row gets the highlight background and, further down, the copy
            // glyph.
            if (hover == it.IndiceLinha)
                using (var b = new SolidBrush(Tema.Hover)) g.FillRectangle(b, area);
            Desenho.Traco(g, Tema.Separador, 0, area.Bottom - 1, area.Right);
            // The label and the value are each centred vertically using the heights measured in
            // `Recalcular`.
            Desenho.Texto(g, it.Texto, FonteRotulo, new Rectangle(Recuo, y + (it.Altura - it.AlturaRotulo) / 2, LarguraRotulo, it.AlturaRotulo), Tema.TextoSecundario, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
            Desenho.Texto(g, it.TextoValor, FonteValor, new Rectangle(XValor, y + (it.Altura - it.AlturaValor) / 2, LarguraValor, it.AlturaValor), Tema.Cor(it.Linha.Cor), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
            if (hover == it.IndiceLinha)
                Desenho.Glifo(g, "\uE8C8", Tema.Icones(8.25f), new RectangleF(area.Right - Recuo - LadoCopiar, y + (it.Altura - LadoCopiar) / 2f, LadoCopiar, LadoCopiar), Tema.TextoMudo);
            // The selected row is outlined only while the control has focus.
            if (selecionada == it.IndiceLinha && Focused)
                Desenho.Contornar(g, new RectangleF(Tema.D(4f), y + 1, area.Width - Tema.D(8f), it.Altura - 2), Tema.F(4f), Tema.Foco, Tema.F(1.2f));
        }
    }
}
