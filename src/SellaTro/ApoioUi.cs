/*
 * Builds a Windows Forms dialog where the user picks one Wi-Fi and one Ethernet network adapter,
 * plus data holders for a services view. JanelaPlacas stacks a header, explanatory text, a
 * scrollable body holding two GrupoOpcoes radio groups, an optional block message and a footer
 * with buttons. Callers fill it through DefinirOpcoes and DefinirBloqueio, then read the chosen
 * GUIDs when SalvarPedido fires. Positions are computed by hand in OnLayout, and AjustarAltura
 * grows the window to fit before it is shown. FatiaServico, LinhaServico and VisaoServicos turn
 * null strings into empty ones and clamp a few numbers as they are stored.
 */
using System.Collections.Generic;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro
{
    // ===================== Diálogo das placas =====================

    public class JanelaPlacas : Form
    {
        /// <summary>Tempo em que o aviso fica visível (ms).</summary>
        public const int DuracaoAvisoMs = 3000;
        /// <summary>
        /// Shown inside any group that has no options, and also part of that group's accessible
        /// name.
        /// </summary>
        public const string TextoSemPlacas = "Nenhuma placa encontrada";
        public const string TextoExplicacao =
            "A Sellatro usa uma placa Wi-Fi para o Firefox (sellatro) e uma placa "
            + "Ethernet para o resto do Windows (rede da empresa). Quando há mais de uma de "
            + "cada tipo, escolha qual é qual. A escolha fica salva neste computador.";

        /// <summary>
        /// Both groups share AoMudarEscolha as their change callback, so Save is re-evaluated
        /// whenever either selection changes.
        /// </summary>
        private readonly GrupoOpcoes grupoWifi;
        private readonly GrupoOpcoes grupoEthernet;

        /// <summary>
        /// The instances never change, but callers can reach them, for example to read whether Save
        /// is enabled.
        /// </summary>
        public readonly Botao BotaoSalvar = new Botao();
        public readonly Botao BotaoCancelar = new Botao();

        private readonly Label rotuloCabecalho = new Label();
        private readonly Label rotuloExplicacao = new Label();
        private readonly Label rotuloBloqueio = new Label();
        private readonly Label rotuloAviso = new Label();
        private readonly Panel corpo = new Panel();
        /// <summary>
        /// Works as a one-shot timer: MostrarAviso starts it and AoFimDoAviso stops it on the first
        /// tick, so a notice clears after DuracaoAvisoMs.
        /// </summary>
        private readonly Timer avisoTimer = new Timer();
        /// <summary>
        /// Empty means no block. Any non-empty text disables Save and reserves a strip above the
        /// footer.
        /// </summary>
        private string textoBloqueio = "";

        /// <summary>
        /// Raised only when Save is clicked while enabled. The form neither closes nor stores
        /// anything here; the handler reads GuidWifiEscolhido and GuidEthernetEscolhido.
        /// </summary>
        public event EventHandler SalvarPedido;

        public JanelaPlacas()
        {
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            // Lets OnKeyDown see Escape even when a radio button or a button has focus.
            KeyPreview = true;
            // Automatic form scaling is off; every size in this class goes through Tema.D instead.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Tema.Fundo;
            ForeColor = Tema.TextoPrimario;
            Font = Tema.Sans(9f);
            Text = "Escolher placas — Sellatro";
            ClientSize = new Size(Tema.D(540f), Tema.D(480f));
            MinimumSize = new Size(Tema.D(440f), Tema.D(380f));

            grupoWifi = new GrupoOpcoes("Wi-Fi pessoal", AoMudarEscolha);
            grupoEthernet = new GrupoOpcoes("Ethernet da empresa", AoMudarEscolha);

            ConfigurarRotulo(rotuloCabecalho, "Escolher placas", Tema.SansSemi(13f), Tema.TextoPrimario);
            ConfigurarRotulo(rotuloExplicacao, TextoExplicacao, Tema.Sans(9f), Tema.TextoSecundario);
            ConfigurarRotulo(rotuloBloqueio, "", Tema.SansSemi(9f), Tema.Ambar);
            ConfigurarRotulo(rotuloAviso, "", Tema.Sans(8.25f), Tema.Verde);
            rotuloBloqueio.Visible = false;
            // Marked as an alert for accessibility clients, since it explains why Save is
            // unavailable.
            rotuloBloqueio.AccessibleRole = AccessibleRole.Alert;

            // Scrolls when the groups are taller than the space left between the explanation and
            // the block strip.
            corpo.AutoScroll = true;
            corpo.BackColor = Tema.Fundo;
            corpo.AccessibleName = "Placas disponíveis";
            corpo.TabStop = false;
            corpo.Controls.Add(grupoWifi);
            corpo.Controls.Add(grupoEthernet);

            BotaoSalvar.Text = "Salvar";
            BotaoSalvar.Estilo = EstiloBotao.Primario;
            BotaoSalvar.AccessibleName = "Salvar";
            BotaoSalvar.Click += AoClicarSalvar;
            BotaoCancelar.Text = "Cancelar";
            BotaoCancelar.AccessibleName = "Cancelar";
            BotaoCancelar.Click += AoClicarCancelar;

            avisoTimer.Interval = DuracaoAvisoMs;
            avisoTimer.Tick += AoFimDoAviso;

            // Ordem "corpo → rodapé"
            corpo.TabIndex = 0;
            // TabIndex is relative to each parent, so 0 and 1 order the groups inside corpo, while
            // corpo, Save and Cancel are ordered at form level. The labels are out of the tab
            // order.
            grupoWifi.TabIndex = 0;
            grupoEthernet.TabIndex = 1;
            BotaoSalvar.TabIndex = 1;
            BotaoCancelar.TabIndex = 2;

            Controls.AddRange(new Control[] { rotuloCabecalho, rotuloExplicacao, corpo,
                rotuloBloqueio, rotuloAviso, BotaoSalvar, BotaoCancelar });

            // Both groups start empty with nothing checked, so Save starts disabled.
            AtualizarSalvar();
        }

        private static void ConfigurarRotulo(Label l, string texto, Font fonte, Color cor)
        {
            l.Text = texto;
            l.Font = fonte;
            l.ForeColor = cor;
            l.BackColor = Tema.Fundo;
            l.AutoSize = false;
            // An ampersand in the text shows literally instead of marking an access key;
            // AlturaTexto measures with NoPrefix to match.
            l.UseMnemonic = false;
            l.TabStop = false;
        }

        // ---------------- Estado ----------------

        private int Margem { get { return Tema.D(18); } }
        /// <summary>
        /// Height of the footer band under the separator line drawn in OnPaint. The buttons are
        /// centred vertically inside it.
        /// </summary>
        private int AlturaRodape { get { return Tema.D(60); } }

        /// <summary>
        /// Empty string when nothing is checked in that group.
        /// </summary>
        public string GuidWifiEscolhido { get { return grupoWifi.Escolhido; } }
        public string GuidEthernetEscolhido { get { return grupoEthernet.Escolhido; } }
        public string TextoBloqueio { get { return textoBloqueio; } }

        /// <summary>
        /// Null arrays become empty. Each GUID array must match its text array in length, otherwise
        /// ArgumentException is thrown before any control changes. After both groups are rebuilt,
        /// Save is re-evaluated, the height is grown if the form is not yet visible, and one layout
        /// pass runs.
        /// </summary>
        public void DefinirOpcoes(string[] guidsWifi, string[] textosWifi, string guidWifiAtual, string[] guidsEthernet, string[] textosEthernet, string guidEthernetAtual)
        {
            string[] alvosWifi = guidsWifi ?? new string[0];
            string[] aposWifi = textosWifi ?? new string[0];
            string[] alvosEthernet = guidsEthernet ?? new string[0];
            string[] aposEthernet = textosEthernet ?? new string[0];

            if (alvosWifi.Length != aposWifi.Length)
                throw new ArgumentException("guidsWifi e textosWifi têm tamanhos diferentes.");
            if (alvosEthernet.Length != aposEthernet.Length)
                throw new ArgumentException("guidsEthernet e textosEthernet têm tamanhos diferentes.");

            // Keeps OnLayout from running for every radio button added. ResumeLayout in finally
            // restores layout even if Definir throws, and the explicit PerformLayout below does
            // the single pass.
            SuspendLayout();
            try
            {
                grupoWifi.Definir(alvosWifi, aposWifi, guidWifiAtual);
                grupoEthernet.Definir(alvosEthernet, aposEthernet, guidEthernetAtual);
            }
            finally { ResumeLayout(false); }

            AtualizarSalvar();
            // Runs before PerformLayout so the layout uses the new client height.
            AjustarAltura();
            PerformLayout();
        }

        /// <summary>
        /// Null or empty clears the block and hides the label. Any text shows it, disables Save and
        /// lays out again, because the body shrinks to make room.
        /// </summary>
        public void DefinirBloqueio(string motivo)
        {
            textoBloqueio = motivo ?? "";
            rotuloBloqueio.Text = textoBloqueio;
            // O texto do rótulo é decorativo: as caixas de exibição recalculam quebras e
            // reticências conforme a janela. Quem precisa do texto íntegro lê este sinal.
            rotuloBloqueio.AccessibleName = textoBloqueio.Length > 0 ? "Bloqueio: " + textoBloqueio : "";
            rotuloBloqueio.Visible = textoBloqueio.Length > 0;
            AtualizarSalvar();
            PerformLayout();
        }

        /// <summary>
        /// Stopping first restarts the countdown when a new notice replaces one still showing. Null
        /// or empty text clears the notice and leaves the timer off.
        /// </summary>
        public void MostrarAviso(string texto)
        {
            rotuloAviso.Text = texto ?? "";
            avisoTimer.Stop();
            if (rotuloAviso.Text.Length > 0) avisoTimer.Start();
        }

        private void AoFimDoAviso(object origem, EventArgs e)
        {
            avisoTimer.Stop();
            // Skips writing to the label once the form has been disposed.
            if (!IsDisposed) rotuloAviso.Text = "";
        }

        /// <summary>Salvar só fica ativo sem bloqueio e com ao menos um grupo escolhido.</summary>
        private void AtualizarSalvar()
        {
            // For example, with no block, Wi-Fi chosen and Ethernet empty, Save is enabled. Any
            // block text disables it whatever is chosen.
            BotaoSalvar.Enabled = textoBloqueio.Length == 0 && (grupoWifi.Escolhido.Length > 0 || grupoEthernet.Escolhido.Length > 0);
        }

        private void AoMudarEscolha(object origem, EventArgs e)
        {
            AtualizarSalvar();
        }

        private void AoClicarSalvar(object origem, EventArgs e)
        {
            // Rechecks the enabled state so the event is never raised while Save is disabled.
            if (!BotaoSalvar.Enabled) return;
            SalvarPedido?.Invoke(this, EventArgs.Empty);
        }

        private void AoClicarCancelar(object origem, EventArgs e)
        {
            // Closes without raising SalvarPedido, so the caller sees no save.
            Close();
        }

        // ---------------- Layout ----------------

        /// <summary>Altura de uma caixa com o texto dado, na largura dada.</summary>
        private int AlturaTexto(Label l, int largura)
        {
            // Empty text takes no space; this is how the block label collapses.
            if (l.Text.Length == 0) return 0;
            // A fixed width and zero height let WordBreak wrap the text and report the height it
            // needs. The width is floored at Tema.D(40), and Tema.D(4) of slack is added to the
            // result.
            Size medida = TextRenderer.MeasureText(l.Text, l.Font,
                new Size(Math.Max(Tema.D(40), largura), 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            return medida.Height + Tema.D(4);
        }

        private int AlturaCorpo(int largura)
        {
            // Organizar also resizes each group, so measuring has that side effect. OnLayout calls
            // it again with the final width.
            return grupoWifi.Organizar(largura) + Tema.D(10) + grupoEthernet.Organizar(largura);
        }

        /// <summary>Aumenta a altura da janela conforme o conteúdo, até 85% da área útil
        /// da tela. Só age enquanto a janela não está visível.</summary>
        private void AjustarAltura()
        {
            // Once the form is shown, a size the user chose is not overridden.
            if (Visible) return;

            int margem = Margem;
            Size cliente = ClientSize;

            int largura = cliente.Width - 2 * margem;
            // Adds the same fixed pieces OnLayout stacks: top margin 14, header 32, explanation,
            // gap 10, gap 8 above the block or footer, the block plus 6 when present, and the
            // footer.
            int altura = Tema.D(14) + Tema.D(32) + AlturaTexto(rotuloExplicacao, largura)
                + Tema.D(10) + Tema.D(8)
                + (textoBloqueio.Length > 0 ? AlturaTexto(rotuloBloqueio, largura) + Tema.D(6) : 0)
                + AlturaRodape;
            int desejada = altura + AlturaCorpo(largura);

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Client-height cap: 85% of the primary screen's work area minus the window chrome.
            // For example, a 1000 px work area with 40 px of chrome gives 850 − 40 = 810.
            int teto = (int)(area.Height * 0.85) - (Height - ClientSize.Height);
            // Clamps the wanted height between the minimum client height and the cap; the minimum
            // wins if the cap is below it. For example, wanted 700, cap 810 and minimum 340 give
            // 700.
            int alvo = Math.Max(MinimumSize.Height - (Height - ClientSize.Height), Math.Min(desejada, teto));
            // Only grows, so a 480 client becomes 700, but the window never shrinks below the size
            // set in the constructor.
            if (alvo > ClientSize.Height) ClientSize = new Size(ClientSize.Width, alvo);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Setting ClientSize in the constructor triggers layout before the groups are
            // assigned, so those early passes stop here.
            if (grupoEthernet == null) return;

            int margem = Margem;
            Size cliente = ClientSize;
            // Clamped at zero so a very narrow window gives no negative widths.
            int largura = Math.Max(0, cliente.Width - 2 * margem);
            int altura = cliente.Height;

            int topo = Tema.D(14);
            rotuloCabecalho.SetBounds(margem, topo, largura, Tema.D(32));
            topo += Tema.D(32);

            int alturaExplicacao = AlturaTexto(rotuloExplicacao, largura);
            rotuloExplicacao.SetBounds(margem, topo, largura, alturaExplicacao);
            topo += alturaExplicacao + Tema.D(10);

            // Laid out from the bottom up: the footer is pinned to the bottom, the block sits
            // above it, and corpo takes what is left.
            int topoRodape = altura - AlturaRodape;
            int alturaBloqueio = textoBloqueio.Length > 0 ? AlturaTexto(rotuloBloqueio, largura) : 0;
            // For example, a client height of 480 with a 60 footer and a 30 block gives topoRodape
            // 420 and topoBloqueio 384, so corpo ends at 376.
            int topoBloqueio = topoRodape - (alturaBloqueio > 0 ? alturaBloqueio + Tema.D(6) : 0);
            rotuloBloqueio.SetBounds(margem, topoBloqueio, largura, alturaBloqueio);

            corpo.SetBounds(margem, topo, largura, Math.Max(0, topoBloqueio - Tema.D(8) - topo));

            Size areaCorpo = corpo.ClientSize;
            int larguraCorpo = areaCorpo.Width;
            // When the content is taller than the body, the groups are narrowed by the scrollbar
            // width so the bar does not cover them, but never below Tema.D(120).
            if (AlturaCorpo(larguraCorpo) > corpo.ClientSize.Height)
                larguraCorpo = Math.Max(Tema.D(120), larguraCorpo - SystemInformation.VerticalScrollBarWidth);

            int alturaWifi = grupoWifi.Organizar(larguraCorpo);
            grupoWifi.Location = new Point(0, 0);
            grupoEthernet.Organizar(larguraCorpo);
            // Uses the same 10 gap that AlturaCorpo counts.
            grupoEthernet.Location = new Point(0, alturaWifi + Tema.D(10));

            int alturaBotao = Tema.D(36);
            int larguraCancelar = Math.Max(Tema.D(96), BotaoCancelar.LarguraPreferida());
            int larguraSalvar = Math.Max(Tema.D(96), BotaoSalvar.LarguraPreferida());
            // Centres the buttons in the footer: (60 − 36) / 2 = 12 at unit scale.
            int yRodape = topoRodape + (AlturaRodape - alturaBotao) / 2;
            // Buttons are right-aligned: Cancel sits at the right margin and Save 8 to its left.
            // The notice takes the remaining width to the left, minus 12.
            BotaoCancelar.SetBounds(ClientSize.Width - margem - larguraCancelar, yRodape, larguraCancelar, alturaBotao);
            BotaoSalvar.SetBounds(BotaoCancelar.Left - Tema.D(8) - larguraSalvar, yRodape, larguraSalvar, alturaBotao);
            rotuloAviso.SetBounds(margem, yRodape, Math.Max(0, BotaoSalvar.Left - Tema.D(12) - margem), alturaBotao);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Desenho.Preparar(g);
            g.Clear(BackColor);
            // Separator line along the top edge of the footer.
            Desenho.Traco(g, Tema.Borda, 0, ClientSize.Height - AlturaRodape, ClientSize.Width);
        }

        // ---------------- Janela ----------------

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A missing DLL or entry point is ignored, so the window still opens.
            try
            {
                int escuro = 1;
                Nativo.DwmSetWindowAttribute(Handle, 20, ref escuro, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape acts like Cancel; Handled stops further key processing.
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                Close();   // Cancelar: armazena nada
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Detaches the button handlers and stops and disposes the timer, which is not part of the
        /// control tree.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                avisoTimer.Stop();
                avisoTimer.Tick -= AoFimDoAviso;
                avisoTimer.Dispose();
                BotaoSalvar.Click -= AoClicarSalvar;
                BotaoCancelar.Click -= AoClicarCancelar;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Card panel holding a title, a "no adapters" label and one radio button per option. Radio
        /// buttons are exclusive only within their container, so each group keeps its own single
        /// selection.
        /// </summary>
        private sealed class GrupoOpcoes : Panel
        {
            private readonly Label titulo = new Label();
            private readonly Label vazio = new Label();
            private readonly List<RadioButton> opcoes =
                new List<RadioButton>();
            /// <summary>
            /// Hooked to CheckedChanged on every current option.
            /// </summary>
            private readonly EventHandler aoMudar;

            public GrupoOpcoes(string nome, EventHandler aoMudar)
            {
                this.aoMudar = aoMudar;
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Tema.Cartao;
                ForeColor = Tema.TextoPrimario;
                AccessibleName = nome;
                AccessibleRole = AccessibleRole.Grouping;

                titulo.Text = nome;
                titulo.Font = Tema.SansSemi(10f);
                titulo.ForeColor = Tema.TextoPrimario;
                titulo.BackColor = Tema.Cartao;
                titulo.AutoSize = false;
                titulo.UseMnemonic = false;
                titulo.AccessibleName = nome;

                vazio.Text = TextoSemPlacas;
                vazio.Font = Tema.Sans(9f);
                vazio.ForeColor = Tema.TextoMudo;
                vazio.BackColor = Tema.Cartao;
                vazio.AutoSize = false;
                vazio.AccessibleName = nome + ": " + TextoSemPlacas;

                Controls.Add(titulo);
                Controls.Add(vazio);
            }

            private int Pad { get { return Tema.D(14); } }

            public int Quantidade { get { return opcoes.Count; } }
            /// <summary>
            /// Returns the Tag of the first checked option, or empty when none is checked.
            /// </summary>
            public string Escolhido
            {
                get
                {
                    foreach (RadioButton opcao in opcoes)
                        if (opcao.Checked) return (string)opcao.Tag;
                    return "";
                }
            }

            /// <summary>Refaz as opções. A marcada é a que tem GUID igual; sem ela, nenhuma.</summary>
            public void Definir(string[] guids, string[] textos, string atual)
            {
                // Old options are unhooked before removal and disposal, so tearing them down never
                // fires aoMudar.
                foreach (RadioButton antiga in opcoes)
                {
                    antiga.CheckedChanged -= aoMudar;
                    Controls.Remove(antiga);
                    antiga.Dispose();
                }
                opcoes.Clear();

                RadioButton marcado = null;
                for (int i = 0; i < guids.Length; i++)
                {
                    RadioButton opcao = new RadioButton();
                    opcao.Text = textos[i] ?? "";
                    opcao.Tag = guids[i] ?? "";
                    opcao.AutoSize = false;
                    opcao.UseMnemonic = false;
                    opcao.Font = Tema.Sans(9f);
                    opcao.FlatStyle = FlatStyle.Standard;
                    opcao.BackColor = Tema.Cartao;
                    opcao.ForeColor = Tema.TextoPrimario;
                    opcao.AccessibleName = opcao.Text;
                    opcao.TextAlign = ContentAlignment.MiddleLeft;
                    opcao.CheckAlign = ContentAlignment.MiddleLeft;
                    Controls.Add(opcao);
                    opcoes.Add(opcao);
                    // Matching is case-insensitive and the first match wins, so "abc" selects an
                    // option tagged "ABC". A null or empty atual leaves every option unchecked.
                    if (marcado == null && !string.IsNullOrEmpty(atual) && string.Equals((string)opcao.Tag, atual, StringComparison.OrdinalIgnoreCase))
                        marcado = opcao;
                }
                // The check is set before handlers are attached, so the initial selection raises
                // no aoMudar; DefinirOpcoes calls AtualizarSalvar itself.
                if (marcado != null) marcado.Checked = true;
                foreach (RadioButton opcao in opcoes) opcao.CheckedChanged += aoMudar;

                // The empty-text label is visible only when there are no options.
                vazio.Visible = opcoes.Count == 0;
            }

            /// <summary>
            /// Stacks the title, then either the empty label or the options, sizes the panel to the
            /// given width and the total height, and returns that height. With no options at unit
            /// scale this is 10 + 26 + 24 + 10 = 70.
            /// </summary>
            public int Organizar(int largura)
            {
                int pad = Pad;
                int util = Math.Max(Tema.D(60), largura - 2 * pad);
                int y = Tema.D(10);
                titulo.SetBounds(pad, y, util, Tema.D(22));
                y += Tema.D(26);

                if (opcoes.Count == 0)
                {
                    vazio.SetBounds(pad, y, util, Tema.D(24));
                    y += Tema.D(24);
                }
                else
                {
                    // Width reserved for the radio glyph, so the text is measured narrower than
                    // the row.
                    int recuo = Tema.D(24);
                    foreach (RadioButton opcao in opcoes)
                    {
                        Size medida = TextRenderer.MeasureText(opcao.Text, opcao.Font,
                            new Size(Math.Max(Tema.D(40), util - recuo), 0),
                            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                        // Each row is at least 26 tall, or the text height plus 10 if that is
                        // more; rows are 2 apart.
                        int alturaLinha = Math.Max(Tema.D(26), medida.Height + Tema.D(10));
                        opcao.SetBounds(pad, y, util, alturaLinha);
                        y += alturaLinha + Tema.D(2);
                    }
                }

                y += Tema.D(10);
                Size = new Size(largura, y);
                return y;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Desenho.Preparar(g);
                g.Clear(BackColor);
                // The half-pixel inset puts the 1 px outline on pixel centres so it stays inside
                // the panel.
                Desenho.Contornar(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Tema.F(6f), Tema.BordaInterna, 1f);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    foreach (RadioButton opcao in opcoes) opcao.CheckedChanged -= aoMudar;
                base.Dispose(disposing);
            }
        }
    }

    // ===================== Modelo da visão -- serviços =====================

    /// <summary>Uma fatia do rodapé ou da faixa (categoria, protocolo ou rota).</summary>
    public class FatiaServico
    {
        private readonly string nome;
        private readonly string texto;
        private readonly int slot;
        private readonly double valor;

        public FatiaServico(string nome, int slot, double valor, string texto)
        {
            this.nome = nome ?? "";
            this.slot = slot;
            this.texto = texto ?? "";
            // Zero, negative and NaN values are all stored as 0, since each fails the > 0 test.
            this.valor = valor > 0 ? valor : 0;
        }

        public string Nome { get { return nome; } }
        public int Slot { get { return slot; } }
        public double Valor { get { return valor; } }
        public string Texto { get { return texto; } }
    }

    /// <summary>Uma linha das tabelas.</summary>
    public class LinhaServico
    {
        private readonly string chave;
        private readonly string nome;
        private readonly string sub;
        private readonly string categoria;
        private readonly string rota;
        private readonly string portas;
        private readonly int slot;
        private readonly int conexoes;
        private readonly bool peloProxy;
        private readonly double rxAgora, txAgora, rx, tx;
        private readonly float[] serie;
        /// <summary>
        /// Starts empty and is filled through AdicionarDetalhe, which ignores null.
        /// </summary>
        private readonly List<LinhaAdaptador> detalhes = new List<LinhaAdaptador>();
        private int outrosDominios;
        private string dominioPrincipal = "";
        private string sinalMaior = "";
        private string textoSinais = "";

        public LinhaServico(string chave, string nome, string sub, string categoria, int slot, string rota, bool peloProxy, string portas, int conexoes, double rxAgora, double txAgora, double rx, double tx, float[] serie)
        {
            this.chave = chave ?? "";
            this.nome = nome ?? "";
            this.sub = sub ?? "";
            this.categoria = categoria ?? "";
            this.slot = slot;
            this.rota = rota ?? "";
            this.peloProxy = peloProxy;
            this.portas = portas ?? "";
            this.conexoes = conexoes;
            this.rxAgora = rxAgora;
            this.txAgora = txAgora;
            this.rx = rx;
            this.tx = tx;
            // A null series becomes an empty array. Otherwise the array is cloned, so later writes
            // to the caller's array do not reach this line.
            this.serie = serie == null ? new float[0] : (float[])serie.Clone();
        }

        public string Chave { get { return chave; } }
        public string Nome { get { return nome; } }
        public string Sub { get { return sub; } }
        public string Categoria { get { return categoria; } }
        public int Slot { get { return slot; } }
        public string Rota { get { return rota; } }
        public bool PeloProxy { get { return peloProxy; } }
        public string Portas { get { return portas; } }
        public int Conexoes { get { return conexoes; } }
        public double RxAgora { get { return rxAgora; } }
        public double TxAgora { get { return txAgora; } }
        public double Rx { get { return rx; } }
        public double Tx { get { return tx; } }
        public float[] Serie { get { return serie; } }
        /// <summary>
        /// Sum of received and sent totals.
        /// </summary>
        public double Total { get { return rx + tx; } }
        public List<LinhaAdaptador> Detalhes { get { return detalhes; } }

        public void AdicionarDetalhe(LinhaAdaptador linha)
        {
            if (linha != null) detalhes.Add(linha);
        }

        public string DominioPrincipal { get { return dominioPrincipal; } set { dominioPrincipal = value ?? ""; } }
        /// <summary>
        /// Negative counts are stored as 0.
        /// </summary>
        public int OutrosDominios { get { return outrosDominios; } set { outrosDominios = value > 0 ? value : 0; } }
        /// <summary>
        /// Only "alta" or "media" are kept, after trimming and lowercasing, so " Alta " becomes
        /// "alta" and "baixa" becomes empty.
        /// </summary>
        public string SinalMaior { get { return sinalMaior; } set { string v = (value ?? "").Trim().ToLowerInvariant(); sinalMaior = v == "alta" || v == "media" ? v : ""; } }
        public string TextoSinais { get { return textoSinais; } set { textoSinais = value ?? ""; } }
        public string TextoDominio
        {
            get
            {
                if (dominioPrincipal.Length == 0) return "";
                // For example, "exemplo.com" with 3 others gives "exemplo.com · +3"; invariant
                // culture keeps plain digits.
                return outrosDominios > 0 ? dominioPrincipal + " · +" + outrosDominios.ToString(CultureInfo.InvariantCulture) : dominioPrincipal;
            }
        }
    }

    /// <summary>Dados da visão de serviços.</summary>
    public class VisaoServicos
    {
        /// <summary>
        /// The lists start empty and are returned directly, so callers fill them in place.
        /// </summary>
        private readonly bool ativo;
        private readonly string estado;
        private readonly List<LinhaServico> linhas = new List<LinhaServico>();
        private readonly List<FatiaServico> porCategoria = new List<FatiaServico>();
        private readonly List<FatiaServico> porRota = new List<FatiaServico>();
        private readonly List<FatiaServico> porProtocolo = new List<FatiaServico>();

        public VisaoServicos(bool ativo, string estado)
        {
            this.ativo = ativo;
            this.estado = estado ?? "";
        }

        public bool Ativo { get { return ativo; } }
        public string Estado { get { return estado; } }
        public List<LinhaServico> Linhas { get { return linhas; } }
        public List<FatiaServico> PorCategoria { get { return porCategoria; } }
        public List<FatiaServico> PorRota { get { return porRota; } }
        public List<FatiaServico> PorProtocolo { get { return porProtocolo; } }
    }
}
