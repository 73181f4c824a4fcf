/*
 * Draws a scrollable event list by hand, reading groups of repeated entries from FiltroEventos,
 * with multi-row selection, a detail link per row, tooltips for clipped text and copying to the
 * clipboard. Adicionar only stores entries, and Reconstruir rebuilds the visible groups from them
 * and shifts the scroll position so rows already in view stay in place. Painting, hit testing and
 * tooltips all use the same column layout from ColunaHora and AreaTexto. The scroll offset,
 * cursor, anchor and hover are all screen positions, and the selection is a set of each group's
 * first entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro
{
    // Uma lista de eventos desenhada à mão: entradas filtradas, com repetições agrupadas numa linha,
    // e copiáveis.
    public class ListaEventos : Elemento
    {
        /// <summary>
        /// Every stored entry in arrival order; Adicionar drops the oldest once the count passes
        /// maxEntradas.
        /// </summary>
        private readonly List<LinhaEvento> todas = new List<LinhaEvento>();
        /// <summary>
        /// Groups for the current filter. Screen position i reads vista[Count - 1 - i], so groups
        /// appended at the end of vista are drawn at the top.
        /// </summary>
        private List<GrupoEvento> vista = new List<GrupoEvento>();
        /// <summary>
        /// Keyed by each group's first entry rather than by position, so a selection survives
        /// Reconstruir and scrolling while that entry still heads a group.
        /// </summary>
        private readonly HashSet<LinhaEvento> selecao = new HashSet<LinhaEvento>();
        private readonly DicaEscura dica = new DicaEscura();
        private int filtro;
        /// <summary>
        /// topo, hover, cursor and ancora are screen positions (0 is the top row), not vista
        /// indexes; for the last three, -1 means none.
        /// </summary>
        private int topo;
        private int hover = -1;
        private int cursor = -1;
        /// <summary>
        /// Fixed end of Shift ranges: plain and Ctrl clicks move it, Shift clicks and Shift keys do
        /// not.
        /// </summary>
        private int ancora = -1;
        private bool agrupar = true;
        private bool arrastando;
        private bool hoverLink;
        /// <summary>
        /// Mouse Y and topo at the moment the thumb was grabbed; drag offsets are measured from
        /// these, not from the previous move.
        /// </summary>
        private int arrasteY0;
        private int arrasteTopo0;
        /// <summary>
        /// Last text handed to the tooltip, so SetToolTip is only called when it changes.
        /// </summary>
        private string textoDica = "";
        private int maxEntradas = 2000;
        private string textoVazio = "Nenhum evento neste filtro.";
        private string textoLink = "Detalhes";

        /// <summary>
        /// Raised with the group of a row when its link is clicked, the row is double-clicked,
        /// Enter is pressed or the menu item is chosen.
        /// </summary>
        public event EventHandler<GrupoEventArgs> DetalheClicado;

        public ListaEventos()
        {
            // Selectable plus TabStop let the control take keyboard focus, which OnKeyDown and the
            // focus rectangle in PintarLinha rely on.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;

            // The shortcut strings are labels only; Ctrl+C and Ctrl+A are handled in OnKeyDown.
            // "Ver detalhes" acts on cursor, the row last clicked or reached by keys.
            var menu = new ContextMenuStrip();
            var copiar = new ToolStripMenuItem("Copiar seleção") { ShortcutKeyDisplayString = "Ctrl+C" };
            copiar.Click += delegate { Copiar(false); };
            var copiarTudo = new ToolStripMenuItem("Copiar tudo deste filtro");
            copiarTudo.Click += delegate { Copiar(true); };
            var selecionarTudo = new ToolStripMenuItem("Selecionar tudo") { ShortcutKeyDisplayString = "Ctrl+A" };
            selecionarTudo.Click += delegate { SelecionarTudo(); };
            var detalhes = new ToolStripMenuItem("Ver detalhes");
            detalhes.Click += delegate { AbrirDetalhe(cursor); };
            menu.Items.AddRange(new ToolStripItem[] { detalhes, new ToolStripSeparator(), copiar, copiarTudo, selecionarTudo });
            // Enabled states are recomputed each time the menu opens, so they match the selection
            // and cursor at that moment.
            menu.Opening += delegate
            {
                copiar.Enabled = selecao.Count > 0;
                detalhes.Enabled = GrupoNaPosicao(cursor) != null;
            };
            MenuEscuro.Aplicar(menu);
            ContextMenuStrip = menu;
        }

        public int MaxEntradas
        {
            get { return maxEntradas; }
            // Values below 10 become 10. A lower cap is applied on the next Adicionar, which trims
            // the excess then.
            set { maxEntradas = Math.Max(10, value); }
        }

        public string TextoVazio
        {
            get { return textoVazio; }
            set { textoVazio = value ?? ""; Invalidate(); }
        }

        public string TextoLink
        {
            get { return textoLink; }
            set { textoLink = value ?? ""; Invalidate(); }
        }

        public int AlturaLinha
        {
            get { return Tema.D(27f); }
        }

        public int TotalFalhas
        {
            // Counts over every stored entry, whatever the current filter.
            get { return FiltroEventos.ContarFalhas(todas); }
        }

        public int TotalVisivel
        {
            get { return vista.Count; }
        }

        public int TotalEntradas
        {
            get { return todas.Count; }
        }

        public int RepeticoesAgrupadas
        {
            get
            {
                // A group of n entries hides n - 1 rows: groups of 3, 1 and 2 give 2 + 0 + 1 = 3.
                var n = 0;
                foreach (var g in vista)
                {
                    n += g.Contagem - 1;
                }
                return n;
            }
        }

        public int Filtro
        {
            get { return filtro; }
            set
            {
                if (filtro == value)
                {
                    return;
                }
                // Old positions mean nothing in the new view, so the list returns to the top and
                // cursor and anchor are dropped; the selection set is kept.
                filtro = value;
                topo = 0;
                cursor = -1;
                ancora = -1;
                Reconstruir();
            }
        }

        public bool Agrupar
        {
            get { return agrupar; }
            set
            {
                if (agrupar != value)
                {
                    agrupar = value;
                    Reconstruir();
                }
            }
        }

        /// <summary>
        /// Stores without rebuilding or repainting; callers must call Reconstruir for new entries
        /// to show. Null is ignored.
        /// </summary>
        public void Adicionar(LinhaEvento e)
        {
            if (e == null)
            {
                return;
            }
            todas.Add(e);
            if (todas.Count > maxEntradas)
            {
                // Trimmed entries leave the selection first, so it never holds entries no longer
                // stored. Example: cap 2000 and 2001 stored gives tirar 1, removing index 0.
                var tirar = todas.Count - maxEntradas;
                for (var i = 0; i < tirar; i++)
                {
                    selecao.Remove(todas[i]);
                }
                todas.RemoveRange(0, tirar);
            }
        }

        // Recalcula a vista a partir do que está guardado e do filtro. Entradas que entram ou saem das
        // pontas fazem o topo derivar, para a lista continuar a ler-se no mesmo lugar.
        public void Reconstruir()
        {
            // Remembers the first entry of the group drawn at the top; the loop then walks back
            // from the end of the new vista counting groups until it meets the one headed by that
            // same entry. Example: two groups appended after it give novas 2, so it now sits at
            // position 2.
            var antes = vista.Count > 0 ? vista[vista.Count - 1].Primeira : null;
            vista = FiltroEventos.Aplicar(todas, filtro, agrupar);
            // Linhas novas acima da que estava no topo (as que saem do fim não mexem no topo).
            var novas = 0;
            while (antes != null && novas < vista.Count && vista[vista.Count - 1 - novas].Primeira != antes) novas++;
            // If that group is no longer present the loop runs to the end; novas is then reset to
            // 0 rather than shifting by the whole list.
            if (novas == vista.Count) novas = 0;
            // A list at the top stays at 0 so new groups come into view; a scrolled list shifts by
            // novas, so topo 5 with two new groups becomes 7 and the same rows stay put.
            if (topo > 0)
            {
                topo += novas;
            }
            if (cursor >= 0)
            {
                // Cursor and anchor follow their rows too, clamped to the last position.
                cursor = Math.Min(cursor + novas, vista.Count - 1);
            }
            if (ancora >= 0)
            {
                ancora = Math.Min(ancora + novas, vista.Count - 1);
            }
            LimitarTopo();
            // The row under the mouse may now be a different group; the next mouse move sets hover
            // again.
            hover = -1;
            Invalidate();
        }

        // Quantas linhas inteiras cabem em altura (sem contar com a linha do fundo cortada).
        private int LinhasInteiras
        {
            // Example: height 100 with 27 px rows gives 3. Never below 1, so a very short control
            // still scrolls row by row.
            get { return Math.Max(1, Height / Math.Max(1, AlturaLinha)); }
        }

        private void LimitarTopo()
        {
            // The largest topo leaves a full page of rows: 10 groups and 3 whole lines allow 0 to
            // 7; with fewer groups than lines topo is 0.
            topo = Math.Max(0, Math.Min(topo, Math.Max(0, vista.Count - LinhasInteiras)));
        }

        private GrupoEvento GrupoNaPosicao(int i)
        {
            if (i < 0 || i >= vista.Count)
            {
                return null;
            }
            // Out-of-range positions, including -1, give null, which callers use to end loops or
            // ignore a missing cursor.
            return vista[vista.Count - 1 - i];
        }

        private int IndiceEm(int y)
        {
            if (y < 0)
            {
                return -1;
            }
            // Example: topo 4, 27 px rows and y 60 give 4 + 2 = 6; a position past the last group
            // gives -1.
            var i = topo + y / AlturaLinha;
            return i < vista.Count ? i : -1;
        }

        private bool TemBarra
        {
            // The scrollbar strip, the rightmost LarguraBarra pixels, only takes clicks when more
            // groups exist than whole lines.
            get { return vista.Count > LinhasInteiras; }
        }

        private int LarguraBarra
        {
            get { return Tema.D(10f); }
        }

        private Rectangle RetanguloPolegar()
        {
            var total = vista.Count;
            var congela = LinhasInteiras;
            if (total <= congela)
            {
                return Rectangle.Empty;
            }
            // Thumb height is the visible share of the height, not below Tema.D(28f), and its
            // offset maps topo over 0..total - congela onto the free height. Example: height 270,
            // 40 groups, 10 lines: 270 * 10 / 40 = 67 high, and topo 15 puts it at (270 - 67) *
            // 0.5 = 101.
            var altura = Math.Max(Tema.D(28f), Height * congela / total);
            var y = (int)((Height - altura) * (topo / (float)(total - congela)));
            return new Rectangle(Width - Tema.D(8f), y, Tema.D(5f), altura);
        }

        private Font FonteHora
        {
            get { return Tema.Mono(8.25f); }
        }

        private Font FonteSelo
        {
            get { return Tema.MonoSemi(7.25f); }
        }

        private Font FonteOrigem
        {
            get { return Tema.Sans(8.25f); }
        }

        private Font FonteTexto
        {
            get { return Tema.Mono(8.25f); }
        }

        private Font FonteLink
        {
            get { return Tema.SansSublinhada(8.25f); }
        }

        // A hora aparece sempre no seu tamanho mais curto possível: só com a data (dd/MM) se alguma
        // das linhas visíveis saltar de dia — uma lista do mesmo dia não precisa de repetir a data em
        // todas as linhas.
        private int ColunaHora(DateTime agora)
        {
            var naData = true;
            // Scans the same rows OnPaint draws and compares each row's latest time with today's
            // date, stopping at the first one from another day.
            var linhas = Height / AlturaLinha + 2;
            for (var i = 0; i < linhas; i++)
            {
                var g = GrupoNaPosicao(topo + i);
                if (g == null)
                {
                    break;
                }
                if (g.Ultima.Hora.Date != agora.Date)
                {
                    naData = false;
                    break;
                }
            }
            // Measured on a template string, so every row shares one column width for the time.
            return Desenho.Largura(naData ? "00:00:00" : "00/00 00:00", FonteHora);
        }

        // Uma falha tem sempre o "Detalhes"; as outras linhas só quando trazem detalhe.
        private bool TemLink(GrupoEvento g)
        {
            return g.Ultima.Nivel == "FALHA" || !string.IsNullOrEmpty(g.Ultima.Detalhe);
        }

        // À direita da área de texto (que lhe deixa espaço), à esquerda da barra de rolagem.
        private int XLink()
        {
            // The link text ends Tema.D(6f) left of the scrollbar strip.
            return Width - LarguraBarra - Tema.D(6f) - Desenho.Largura(textoLink, FonteLink);
        }

        private Rectangle AreaTexto(GrupoEvento g, Rectangle linha, int colHora)
        {
            // These x steps must match the ones PintarLinha takes. The level and origin columns
            // are sized on "FALHA" and "bandeja", so columns line up whatever each row holds.
            var x = Tema.D(12f) + colHora + Tema.D(10f);
            x += Desenho.Largura("FALHA", FonteSelo) + Tema.D(12f) + Tema.D(8f);
            x += Desenho.Largura("bandeja", FonteOrigem) + Tema.D(8f);
            var direita = Width - LarguraBarra - Tema.D(4f);
            // Text stops Tema.D(8f) before the link, and room for the counter is taken off so the
            // counter drawn right after the text fits. Width never goes below 0.
            if (TemLink(g))
            {
                direita = XLink() - Tema.D(8f);
            }
            if (g.Contagem > 1)
            {
                direita -= LarguraContador(g) + Tema.D(6f);
            }
            return new Rectangle(x, linha.Y, Math.Max(0, direita - x), linha.Height);
        }

        private int LarguraContador(GrupoEvento g)
        {
            // PintarLinha draws this same string in this width, so both must change together.
            return Desenho.Largura("×" + g.Contagem.ToString(CultureInfo.InvariantCulture), FonteSelo) + Tema.D(10f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Fundo(g);
            if (vista.Count == 0)
            {
                // With no groups, only the empty-view message is drawn.
                const TextFormatFlags fmtVazio = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
                Desenho.Texto(g, textoVazio, Tema.Sans(9f), ClientRectangle, Tema.TextoMudo, fmtVazio);
                return;
            }
            // Read once per paint, so the time column width and every row's time use the same
            // moment.
            var agora = DateTime.Now;
            var colHora = ColunaHora(agora);
            var linha = AlturaLinha;
            // Height / row + 2 covers the partly visible bottom row and one more; the loop stops
            // at the first position with no group.
            var linhas = Height / linha + 2;
            for (var i = 0; i < linhas; i++)
            {
                var indice = topo + i;
                var gr = GrupoNaPosicao(indice);
                if (gr == null)
                {
                    break;
                }
                PintarLinha(g, gr, new Rectangle(0, i * linha, Width, linha), indice, agora, colHora);
            }
            var polegar = RetanguloPolegar();
            if (!polegar.IsEmpty)
            {
                // Drawn after the rows so it lies on top, in a stronger tone while dragged.
                Desenho.Preencher(g, polegar, polegar.Width / 2f, arrastando ? Tema.TextoMudo : Tema.BordaInterna);
            }
        }

        private void PintarLinha(Graphics g, GrupoEvento gr, Rectangle r, int indice, DateTime agora, int colHora)
        {
            var e = gr.Ultima; // o repetido expõe a hora e o texto mais recentes
            var falha = e.Nivel == "FALHA";
            // Background priority: selected, then hovered (red tint for failures), then a lighter
            // red tint for a failure, else plain.
            var fundo = Tema.Fundo;
            if (selecao.Contains(gr.Primeira))
            {
                fundo = Tema.Selecao;
            }
            else if (indice == hover)
            {
                fundo = falha ? Tema.Tinta(Tema.Vermelho, 0.14f) : Tema.Hover;
            }
            else if (falha)
            {
                fundo = Tema.Tinta(Tema.Vermelho, 0.08f);
            }
            using (var b = new SolidBrush(fundo))
            {
                g.FillRectangle(b, r);
            }
            Desenho.Traco(g, Tema.Separador, 0, r.Bottom - 1, Width);
            // Only the cursor row gets the focus outline, and only while focused with focus cues
            // shown; it stops short of the scrollbar strip.
            if (indice == cursor && Focused && ShowFocusCues)
            {
                using (var p = new Pen(Tema.Foco))
                {
                    g.DrawRectangle(p, r.X, r.Y, r.Width - LarguraBarra - 1, r.Height - 2);
                }
            }

            var x = Tema.D(12f);
            Desenho.Texto(g, Formato.Hora(e.Hora, agora), FonteHora, new Rectangle(x, r.Y, colHora + 2, r.Height), Tema.TextoMudo);
            x += colHora + Tema.D(10f);

            // Selo do nível: caixa arredondada com a cor do nível (branda), palavra na cor forte.
            const TextFormatFlags fmtCent = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            var cor = Tema.CorNivel(e.Nivel);
            // The box fits the real level word, but x then advances by the width of "FALHA",
            // keeping the next column aligned.
            var larguraSelo = Desenho.Largura(e.Nivel, FonteSelo) + Tema.D(12f);
            var alturaSelo = Tema.D(18f);
            var selo = new Rectangle(x, r.Y + (r.Height - alturaSelo) / 2, larguraSelo, alturaSelo);
            Desenho.Preencher(g, selo, Tema.F(4f), Tema.Tinta(cor, 0.16f));
            Desenho.Texto(g, e.Nivel, FonteSelo, selo, cor, fmtCent);
            x += Desenho.Largura("FALHA", FonteSelo) + Tema.D(12f) + Tema.D(8f);

            var larguraOrigem = Desenho.Largura("bandeja", FonteOrigem);
            // The origin is clipped to the "bandeja" template width plus 2 pixels.
            Desenho.Texto(g, e.Origem, FonteOrigem, new Rectangle(x, r.Y, larguraOrigem + 2, r.Height), Tema.TextoSecundario);

            var areaTexto = AreaTexto(gr, r, colHora);
            Desenho.Texto(g, e.Texto, FonteTexto, areaTexto, falha ? Tema.Mistura(Tema.TextoPrimario, Tema.Vermelho, 0.2f) : Tema.TextoPrimario);

            // The counter sits just after the text area, in the room AreaTexto reserved for it.
            var xFim = areaTexto.Right + Tema.D(6f);
            if (gr.Contagem > 1)
            {
                var largura = LarguraContador(gr);
                var alvo = new Rectangle(xFim, r.Y + (r.Height - alturaSelo) / 2, largura, alturaSelo);
                Desenho.Preencher(g, alvo, Tema.F(4f), Tema.Tinta(Tema.Verde, 0.14f));
                Desenho.Texto(g, "×" + gr.Contagem.ToString(CultureInfo.InvariantCulture), FonteSelo, alvo, Tema.Verde, fmtCent);
            }

            if (TemLink(gr))
            {
                var x2 = XLink();
                var corLink = falha ? Tema.Vermelho : Tema.AzulClaro;
                if (indice == hover && hoverLink)
                {
                    // Lightened only while the mouse is over this row's link, not just the row.
                    corLink = Tema.Mistura(corLink, Color.White, 0.35f);
                }
                Desenho.Texto(g, textoLink, FonteLink, new Rectangle(x2, r.Y, Width - LarguraBarra - x2, r.Height), corLink);
            }
        }

        private bool SobreLink(int indice, Point p)
        {
            var g = GrupoNaPosicao(indice);
            // The row is already settled by indice, so this tests only X, from Tema.D(4f) left of
            // the link to the scrollbar strip.
            return g != null && TemLink(g) && p.X >= XLink() - Tema.D(4f) && p.X < Width - LarguraBarra;
        }

        private void AbrirDetalhe(int indice)
        {
            var g = GrupoNaPosicao(indice);
            // A missing row (such as cursor -1 from the menu) or no handler makes this do nothing.
            if (g != null && DetalheClicado != null)
            {
                DetalheClicado(this, new GrupoEventArgs(g));
            }
        }

        // A mensagem inteira, só quando o texto visível foi cortado — nunca repete o que já cabe.
        private void AtualizarDica(int indice, Point p)
        {
            var texto = "";
            var g = GrupoNaPosicao(indice);
            if (g != null && !SobreLink(indice, p))
            {
                // A row at the origin is enough, since only the width of the text area is
                // compared; it uses the same layout as painting.
                var area = AreaTexto(g, new Rectangle(0, 0, Width, AlturaLinha), ColunaHora(DateTime.Now));
                if (Desenho.Largura(g.Ultima.Texto, FonteTexto) > area.Width)
                {
                    texto = g.Ultima.Texto;
                }
            }
            // An empty string clears the tooltip; skipping unchanged text keeps mouse moves from
            // resetting it.
            if (texto != textoDica)
            {
                textoDica = texto;
                dica.SetToolTip(this, texto);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (arrastando)
            {
                var total = vista.Count;
                var congela = LinhasInteiras;
                var polegar = RetanguloPolegar();
                var curso = Math.Max(1, Height - polegar.Height);
                // Pixel offset becomes rows over the thumb's travel. Example: travel 203, 30
                // scrollable positions and a 50 px drag give round(7.39) = 7 rows. Hover is not
                // updated during a drag.
                topo = arrasteTopo0 + (int)Math.Round((e.Y - arrasteY0) / (float)curso * (total - congela));
                LimitarTopo();
                Invalidate();
                return;
            }
            var idx = IndiceEm(e.Y);
            var link = idx >= 0 && SobreLink(idx, e.Location);
            // Repaints only when the hovered row or the link state changes, not on every move.
            if (idx != hover || link != hoverLink)
            {
                hover = idx;
                hoverLink = link;
                Invalidate();
            }
            Cursor = link ? Cursors.Hand : Cursors.Default;
            AtualizarDica(idx, e.Location);
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = -1;
            hoverLink = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Takes focus first, so keys and the focus outline work right after a click.
            Focus();

            // A left click in the strip grabs the thumb or, above or below it, pages by a screen
            // of whole lines. Other buttons there fall through to row handling.
            if (TemBarra && e.X >= Width - LarguraBarra && e.Button == MouseButtons.Left)
            {
                var polegar = RetanguloPolegar();
                if (e.Y >= polegar.Top && e.Y < polegar.Bottom)
                {
                    arrastando = true;
                    arrasteY0 = e.Y;
                    arrasteTopo0 = topo;
                }
                else
                {
                    topo += (e.Y < polegar.Top ? -1 : 1) * LinhasInteiras;
                    LimitarTopo();
                }
                Invalidate();
                base.OnMouseDown(e);
                return;
            }
            var i = IndiceEm(e.Y);
            if (i >= 0)
            {
                // A link click opens details and moves the cursor but leaves selection and anchor
                // untouched.
                if (e.Button == MouseButtons.Left && SobreLink(i, e.Location))
                {
                    cursor = i;
                    AbrirDetalhe(i);
                    Invalidate();
                    base.OnMouseDown(e);
                    return;
                }
                var alvo = GrupoNaPosicao(i);
                if (e.Button == MouseButtons.Right)
                {
                    // O clique direito mantém o conjunto selecionado se o alvo já lá estiver.
                    if (!selecao.Contains(alvo.Primeira))
                    {
                        selecao.Clear();
                        selecao.Add(alvo.Primeira);
                        ancora = i;
                    }
                }
                else if ((ModifierKeys & Keys.Shift) == Keys.Shift && ancora >= 0)
                {
                    // Replaces the selection with the range from the anchor; the anchor stays, so
                    // further Shift clicks pivot on it.
                    SelecionarFaixa(ancora, i);
                }
                else if ((ModifierKeys & Keys.Control) == Keys.Control)
                {
                    // Remove returns false when the group was not selected, in which case it is
                    // added: a toggle.
                    if (!selecao.Remove(alvo.Primeira))
                    {
                        selecao.Add(alvo.Primeira);
                    }
                    ancora = i;
                }
                else
                {
                    selecao.Clear();
                    selecao.Add(alvo.Primeira);
                    ancora = i;
                }
                cursor = i;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (arrastando)
            {
                // The thumb returns to its resting tone.
                arrastando = false;
                Invalidate();
            }
            base.OnMouseUp(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            var i = IndiceEm(e.Y);
            // The first click of the pair has already selected the row; clicks in the scrollbar
            // strip never open details.
            if (i >= 0 && e.Button == MouseButtons.Left && !(TemBarra && e.X >= Width - LarguraBarra))
            {
                AbrirDetalhe(i);
            }
            base.OnMouseDoubleClick(e);
        }

        /// <summary>
        /// A notch of 120 moves 3 rows; a negative Delta raises topo toward later positions. A
        /// Delta of 40 moves 1 by integer division.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // 3 linhas por clique.
            topo -= e.Delta * 3 / 120;
            LimitarTopo();
            Invalidate();
            base.OnMouseWheel(e);
        }

        protected override void OnResize(EventArgs e)
        {
            // Whole lines change with height, so topo is clamped again.
            LimitarTopo();
            base.OnResize(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, these keys would be taken for dialog navigation and never reach
            // OnKeyDown.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Prior:
                case Keys.Next:
                case Keys.Home:
                case Keys.End:
                case Keys.Return:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                Copiar(false);
                e.Handled = true;
                base.OnKeyDown(e);
                return;
            }
            if (e.Control && e.KeyCode == Keys.A)
            {
                SelecionarTudo();
                e.Handled = true;
                base.OnKeyDown(e);
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                AbrirDetalhe(cursor);
                e.Handled = true;
                base.OnKeyDown(e);
                return;
            }
            // With no cursor (-1), Down gives 0 and Up gives -2, which the clamp turns into 0.
            // Home is the top position and End the last one.
            var alvo = cursor;
            switch (e.KeyCode)
            {
                case Keys.Up: alvo = cursor - 1; break;
                case Keys.Down: alvo = cursor + 1; break;
                case Keys.Prior: alvo = cursor - LinhasInteiras; break;
                case Keys.Next: alvo = cursor + LinhasInteiras; break;
                case Keys.Home: alvo = 0; break;
                case Keys.End: alvo = vista.Count - 1; break;
                default:
                    base.OnKeyDown(e);
                    return;
            }
            // On an empty list nothing moves, but the key is still marked handled.
            if (vista.Count > 0)
            {
                alvo = Math.Max(0, Math.Min(alvo, vista.Count - 1));
                if (e.Shift && ancora >= 0)
                {
                    SelecionarFaixa(ancora, alvo);
                }
                else
                {
                    selecao.Clear();
                    selecao.Add(GrupoNaPosicao(alvo).Primeira);
                    ancora = alvo;
                }
                cursor = alvo;
                // Scrolls as little as needed to show the cursor: cursor 12 with topo 5 and 3
                // lines gives topo 10.
                if (cursor < topo)
                {
                    topo = cursor;
                }
                else if (cursor >= topo + LinhasInteiras)
                {
                    topo = cursor - LinhasInteiras + 1;
                }
                LimitarTopo();
                Invalidate();
            }
            e.Handled = true;
            base.OnKeyDown(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            // Repaint so the focus outline appears or disappears.
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                dica.Dispose();
            }
            base.Dispose(disposing);
        }

        private void SelecionarFaixa(int a, int b)
        {
            selecao.Clear();
            // Inclusive in either order; positions with no group are skipped.
            for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++)
            {
                var g = GrupoNaPosicao(i);
                if (g != null)
                {
                    selecao.Add(g.Primeira);
                }
            }
        }

        public void SelecionarTudo()
        {
            // Only groups in the current view are added; entries selected earlier but now hidden
            // by the filter are dropped.
            selecao.Clear();
            foreach (var g in vista)
            {
                selecao.Add(g.Primeira);
            }
            Invalidate();
        }

        public void Copiar(bool tudo)
        {
            var grupos = new List<GrupoEvento>();
            // Groups are taken in vista order, the reverse of screen order; tudo ignores the
            // selection.
            foreach (var g in vista)
            {
                if (tudo || selecao.Contains(g.Primeira))
                {
                    grupos.Add(g);
                }
            }
            var texto = FiltroEventos.TextoParaCopiar(grupos);
            // Empty text leaves the clipboard as it was. Copy true keeps the text after the
            // application exits, and the call retries 5 times 100 ms apart if the clipboard is
            // busy.
            if (texto.Length > 0)
            {
                Clipboard.SetDataObject(texto, true, 5, 100);
            }
        }
    }
}
