/*
 * A borderless side-panel window that lays out its header, strip, two route cards, two traffic
 * cards, a row of buttons, tabs, an alert and an event list by hand in Dispor on every layout
 * pass. It can be collapsed to a fixed height that hides the tabs, grouping box, list and alert.
 * While anchored it hugs the bottom-right corner of the primary screen's working area. Changes
 * worth saving (pin, collapse, resize, transparency, tab, grouping) raise PreferenciaMudou through
 * Avisar. Other button clicks are forwarded as events. Transparency lives in a RealceOpacidade
 * helper and is edited through a slider hosted in a dropdown menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro {
    public class PainelRede : Form {
        public readonly Cabecalho Cabecalho = new Cabecalho();
        public readonly Faixa Faixa = new Faixa();
        public readonly CartaoRota CartaoChrome = new CartaoRota();
        public readonly CartaoRota CartaoFirefox = new CartaoRota();
        public readonly CartaoFluxo FluxoWifi = new CartaoFluxo();
        public readonly CartaoFluxo FluxoEthernet = new CartaoFluxo();
        public readonly Botao BotaoTestar = new Botao();
        public readonly Botao BotaoKill = new Botao();
        public readonly Botao BotaoPasta = new Botao();
        public readonly Botao BotaoOlho = new Botao();
        public readonly Botao BotaoCopiarIps = new Botao();
        public readonly Botao BotaoRedes = new Botao();
        public readonly Botao BotaoEventos = new Botao();
        public readonly Botao BotaoRelatorio = new Botao();
        public readonly Botao BotaoLicenca = new Botao();
        public readonly Abas Abas = new Abas();
        public readonly Caixa Agrupar = new Caixa();
        public readonly Alerta Alerta = new Alerta();
        public readonly ListaEventos Lista = new ListaEventos();
        public readonly Rodape Rodape = new Rodape();
        public readonly DicaEscura Dicas = new DicaEscura();
        public readonly AjusteTransparencia AjusteTransparencia = new AjusteTransparencia();
        /// <summary>
        /// Holds the current transparency and highlight setting for this form; the public
        /// Transparencia and RealcarComMouse properties read from it.
        /// </summary>
        readonly RealceOpacidade realce;
        /// <summary>
        /// Dropdown that hosts AjusteTransparencia; while it is open, realce is told an adjustment
        /// is in progress.
        /// </summary>
        readonly ToolStripDropDown menuTransparencia = new ToolStripDropDown();

        /// <summary>
        /// alertaPedido remembers that an alert was requested even while collapsed, so expanding
        /// can show it again. bordaPropria is true when the form must paint its own 1-pixel border
        /// because the system did not round the corners.
        /// </summary>
        bool recolhido, fixado, alertaPedido, ancorado = true, bordaPropria = true, ipsVisiveis;
        /// <summary>
        /// Height to restore when expanding; it is kept while collapsed because Height then holds
        /// the fixed collapsed size.
        /// </summary>
        int alturaExpandida;
        /// <summary>
        /// Y positions of horizontal rules, rebuilt by Dispor and drawn by OnPaint.
        /// </summary>
        readonly List<int> separadores = new List<int>();
        /// <summary>
        /// Stays -1 until the first full layout, so OnPaint skips the traffic label before Dispor
        /// has placed that row.
        /// </summary>
        int yLinhaTrafego = -1;
        /// <summary>
        /// Set by Dispor and read by OnPaint so the traffic label stops either at the licence
        /// button or at the report button.
        /// </summary>
        bool licencaVisivel;

        /// <summary>
        /// Raised only through Avisar, for changes that callers typically persist.
        /// </summary>
        public event EventHandler PreferenciaMudou;
        public event EventHandler IpsVisiveisMudou;

        public event EventHandler SondaClicada;
        public event EventHandler RelatorioPedido;
        public event EventHandler LicencaPedida;

        /// <summary>
        /// Builds the child controls, sizes the window and wires every click to a property toggle
        /// or a forwarded event.
        /// </summary>
        public PainelRede() {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            MaximizeBox = MinimizeBox = false;
            // KeyPreview lets OnKeyDown see Esc and Ctrl+arrows even when a child control has
            // focus.
            KeyPreview = true;
            // Automatic scaling is off; every size comes from Tema.D instead.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Tema.Fundo;
            ForeColor = Tema.TextoPrimario;
            Font = Tema.Sans(9.0f);
            Text = "Sellatro";

            BotaoTestar.Glifo = "\uE72C";
            BotaoKill.Glifo = "\uEA18";
            BotaoKill.Estilo = EstiloBotao.Alerta;
            BotaoPasta.Glifo = "\uE8B7";
            BotaoPasta.Compacto = true;
            BotaoOlho.Compacto = true;
            // Sets the eye glyph and tooltip for the initial state, where IPs are masked.
            AtualizarOlho();
            BotaoCopiarIps.Glifo = "\uE8C8";
            BotaoCopiarIps.Compacto = true;
            BotaoRedes.Glifo = "\uE701";
            BotaoRedes.Compacto = true;
            Dicas.SetToolTip(BotaoCopiarIps, "Copiar os IPs completos");
            Dicas.SetToolTip(BotaoRedes, "Redes Wi-Fi permitidas");
            BotaoEventos.Text = "Eventos";
            BotaoEventos.GlifoDireita = "\uE70E";
            Agrupar.Marcada = true;
            Alerta.Visible = false;
            FluxoWifi.Cor = Tema.Verde;
            FluxoEthernet.Cor = Tema.Azul;
            BotaoRelatorio.Text = "Relatório";
            BotaoRelatorio.Glifo = "\uE9F9";
            BotaoRelatorio.Raio = 6;
            BotaoRelatorio.Click += (s, e) => { if (RelatorioPedido != null) RelatorioPedido(this, EventArgs.Empty); };
            Dicas.SetToolTip(BotaoRelatorio, "Gerar o relatório de rede em PDF e HTML: tráfego, programas, destinos, redes e eventos");
            BotaoLicenca.Text = "Licença";
            BotaoLicenca.Glifo = "\uE72E";
            BotaoLicenca.Raio = 6;
            BotaoLicenca.Estilo = EstiloBotao.Fantasma;
            BotaoLicenca.AccessibleName = "Licença: abrir a janela de licença";
            BotaoLicenca.Click += (s, e) => { if (LicencaPedida != null) LicencaPedida(this, EventArgs.Empty); };
            Dicas.SetToolTip(BotaoLicenca, "Abrir a janela de licença");

            Controls.AddRange(new Control[] {
                Cabecalho, Faixa, CartaoChrome, CartaoFirefox,
                BotaoRelatorio, BotaoLicenca,
                FluxoWifi, FluxoEthernet,
                BotaoTestar, BotaoKill, BotaoPasta, BotaoOlho, BotaoCopiarIps, BotaoRedes, BotaoEventos,
                Abas, Agrupar, Alerta, Lista, Rodape
            });

            // The limits depend on recolhido and the scaled heights, so they are applied only
            // after the initial size is set.
            alturaExpandida = Tema.D(720);
            Size = new Size(Tema.D(480), alturaExpandida);
            AplicarLimites();

            // The header's collapse button and the Eventos button toggle the same state.
            Cabecalho.BotaoRecolher.Click += (s, e) => Recolhido = !Recolhido;
            BotaoEventos.Click += (s, e) => Recolhido = !Recolhido;
            // Unlike the IpsVisiveis setter, a click also raises IpsVisiveisMudou.
            BotaoOlho.Click += (s, e) => {
                ipsVisiveis = !ipsVisiveis;
                AtualizarOlho();
                if (IpsVisiveisMudou != null) IpsVisiveisMudou(this, EventArgs.Empty);
            };
            Cabecalho.BotaoFixar.Click += (s, e) => Fixado = !Fixado;
            Cabecalho.BotaoFechar.Click += (s, e) => Close();

            // realce needs this form; EmAjuste lets it ask whether the slider menu is currently
            // open.
            realce = new RealceOpacidade(this);
            realce.EmAjuste = () => menuTransparencia.Visible;
            // AutoSize is off and the size is copied, so the dropdown is exactly as large as the
            // hosted control.
            var hostAjuste = new ToolStripControlHost(AjusteTransparencia);
            hostAjuste.Margin = Padding.Empty;
            hostAjuste.Padding = Padding.Empty;
            hostAjuste.AutoSize = false;
            hostAjuste.Size = AjusteTransparencia.Size;
            menuTransparencia.Padding = Padding.Empty;
            menuTransparencia.Renderer = new MenuEscuro();
            menuTransparencia.Items.Add(hostAjuste);
            // Closing the menu refreshes the header button state and tooltip, and marks the
            // preview in realce.
            menuTransparencia.Closed += (s, e) => { AtualizarBotaoTransparencia(); realce.MarcarPrevia(); };
            // Every slider move is previewed live. Avisar runs only once the adjustment is
            // finished, so persisting does not happen on each step.
            AjusteTransparencia.Controle.ValorMudou += (s, e) => { realce.Transparencia = AjusteTransparencia.Controle.Valor; realce.MarcarPrevia(); };
            AjusteTransparencia.Controle.AjusteConcluido += (s, e) => Avisar();
            AjusteTransparencia.Realce.MarcadaMudou += (s, e) => { realce.Realcar = AjusteTransparencia.Realce.Marcada; Avisar(); };
            Cabecalho.BotaoTransparencia.Click += (s, e) => AbrirMenuTransparencia();
            Cabecalho.BotaoSonda.Click += (s, e) => { if (SondaClicada != null) SondaClicada(this, EventArgs.Empty); };
            // Gives the probe button its "no pending alert" tooltip from the start.
            DefinirSonda(0, false);
            AtualizarBotaoTransparencia();

            // The tab choice and grouping flag are pushed into the list and reported as
            // preferences.
            Abas.SelecaoMudou += (s, e) => { Lista.Filtro = Abas.Selecionada; Avisar(); };
            Agrupar.MarcadaMudou += (s, e) => { Lista.Agrupar = Agrupar.Marcada; Avisar(); };
        }

        /// <summary>
        /// Setting this from code updates the glyph and tooltip but does not raise
        /// IpsVisiveisMudou.
        /// </summary>
        public bool IpsVisiveis { get { return ipsVisiveis; } set { ipsVisiveis = value; AtualizarOlho(); } }
        void AtualizarOlho() {
            BotaoOlho.Glifo = ipsVisiveis ? "\uE7B3" : "\uED1A";
            Dicas.SetToolTip(BotaoOlho, ipsVisiveis ? "Mascarar IPs" : "Mostrar IPs completos");
        }

        void Avisar() { if (PreferenciaMudou != null) PreferenciaMudou(this, EventArgs.Empty); }

        /// <summary>
        /// The value goes into the slider first and is read back, so realce stores whatever the
        /// slider kept rather than the raw argument. Any preview is then cancelled and the result
        /// applied.
        /// </summary>
        public int Transparencia {
            get { return realce.Transparencia; }
            set {
                AjusteTransparencia.Controle.Valor = value;
                realce.Transparencia = AjusteTransparencia.Controle.Valor;
                realce.CancelarPrevia();
                realce.Aplicar(false);
                AtualizarBotaoTransparencia();
            }
        }

        public bool RealcarComMouse {
            get { return realce.Realcar; }
            set { AjusteTransparencia.Realce.Marcada = value; realce.Realcar = value; }
        }

        /// <summary>
        /// Reads Pendentes back after setting it and words the tooltip from that value. For
        /// example, 3 gives "Sonda: 3 alertas não reconhecidos", while 0 or less gives the "nenhum
        /// alerta pendente" text.
        /// </summary>
        public void DefinirSonda(int pendentes, bool critico) {
            Cabecalho.BotaoSonda.Pendentes = pendentes;
            Cabecalho.BotaoSonda.Critico = critico;
            int n = Cabecalho.BotaoSonda.Pendentes;
            Dicas.SetToolTip(Cabecalho.BotaoSonda, n <= 0 ? "Sonda: nenhum alerta pendente"
                : n == 1 ? "Sonda: 1 alerta não reconhecido"
                         : "Sonda: " + n.ToString(CultureInfo.InvariantCulture) + " alertas não reconhecidos");
        }

        /// <summary>
        /// A null or empty text falls back to "Licença". "falha" selects the alert style, "aviso"
        /// selects the warning style, and anything else, null included, selects the ghost style.
        /// Layout is rerun because the button width depends on its text.
        /// </summary>
        public void DefinirLicenca(string texto, string cor) {
            BotaoLicenca.Text = string.IsNullOrEmpty(texto) ? "Licença" : texto;
            BotaoLicenca.Estilo = cor == "falha" ? EstiloBotao.Alerta
                                : cor == "aviso" ? EstiloBotao.Aviso : EstiloBotao.Fantasma;
            PerformLayout();
        }

        public bool MenuTransparenciaAberto { get { return menuTransparencia.Visible; } }

        /// <summary>
        /// Opens the slider so its right edge lines up with the button's right edge, 4 scaled
        /// pixels below it. Focus goes to the slider so the arrow keys act on it at once.
        /// </summary>
        public void AbrirMenuTransparencia() {
            var botao = Cabecalho.BotaoTransparencia;
            menuTransparencia.Show(botao, new Point(botao.Width - AjusteTransparencia.Width, botao.Height + Tema.D(4)));
            AjusteTransparencia.Controle.Focus();
        }

        /// <summary>
        /// The header button shows as active only when transparency is above zero.
        /// </summary>
        void AtualizarBotaoTransparencia() {
            int n = AjusteTransparencia.Controle.Valor;
            Cabecalho.BotaoTransparencia.Ativo = n > 0;
            Dicas.SetToolTip(Cabecalho.BotaoTransparencia,
                n > 0 ? "Transparência: " + n.ToString(CultureInfo.InvariantCulture) + "% · Ctrl+↑/↓ ajusta"
                      : "Transparência do painel · Ctrl+↑/↓ ajusta");
        }

        /// <summary>
        /// realce and the menu are not in Controls, so they are disposed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                realce.Dispose();
                menuTransparencia.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds the class-level drop shadow, since the window has no standard frame.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                var cp = base.CreateParams;
                cp.ClassStyle |= Nativo.CS_DROPSHADOW;
                return cp;
            }
        }

        /// <summary>
        /// DwmSetWindowAttribute returns an HRESULT, where 0 means success. When rounding is
        /// accepted, the system draws the corners and the border colour is set natively, packed as
        /// 0x00BBGGRR. If rounding fails, or dwmapi is missing, the form keeps drawing its own
        /// border. Layout is rerun because Borda changes the inset.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            try {
                int pref = Nativo.DWMWCP_ROUND;
                bordaPropria = Nativo.DwmSetWindowAttribute(Handle, Nativo.DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, 4) != 0;
                if (!bordaPropria) {
                    int cor = Tema.BordaBotao.R | (Tema.BordaBotao.G << 8) | (Tema.BordaBotao.B << 16);
                    Nativo.DwmSetWindowAttribute(Handle, Nativo.DWMWA_BORDER_COLOR, ref cor, 4);
                }
                int escuro = 1;
                Nativo.DwmSetWindowAttribute(Handle, Nativo.DWMWA_USE_IMMERSIVE_DARK_MODE, ref escuro, 4);
            } catch (DllNotFoundException) { bordaPropria = true; }
            PerformLayout();
        }
        /// <summary>
        /// Setting this only changes the flag; nothing moves until MudarAltura or Reposicionar
        /// runs.
        /// </summary>
        public bool Ancorado { get { return ancorado; } set { ancorado = value; } }

        /// <summary>
        /// Pinning maps straight onto TopMost and swaps the header button glyph.
        /// </summary>
        public bool Fixado {
            get { return fixado; }
            set {
                fixado = value;
                TopMost = value;
                Cabecalho.BotaoFixar.Ativo = value;
                Cabecalho.BotaoFixar.Glifo = value ? "\uE840" : "\uE718";
                Avisar();
            }
        }

        /// <summary>
        /// Reports the stored height while collapsed and the live Height otherwise. Writes are
        /// clamped to the expanded minimum and applied at once only when expanded.
        /// </summary>
        public int AlturaExpandida {
            get { return recolhido ? alturaExpandida : Height; }
            set { alturaExpandida = Math.Max(AlturaMinimaExpandida(), value); if (!recolhido) MudarAltura(alturaExpandida); }
        }

        /// <summary>
        /// Toggling to the same value does nothing, which prevents the current height from being
        /// saved twice.
        /// </summary>
        public bool Recolhido {
            get { return recolhido; }
            set {
                if (recolhido == value) return;
                // Saves the current height before it is replaced by the collapsed height.
                if (value) alturaExpandida = Height;
                recolhido = value;
                Abas.Visible = !value;
                Agrupar.Visible = !value;
                Lista.Visible = !value;
                // The alert returns on expand only if one is still requested.
                Alerta.Visible = alertaPedido && !value;
                Cabecalho.BotaoRecolher.Glifo = value ? "\uE70D" : "\uE70E";
                BotaoEventos.GlifoDireita = value ? "\uE70D" : "\uE70E";
                // The limits must change before the height, because the old MinimumSize and
                // MaximumSize would otherwise clamp the new height.
                AplicarLimites();
                // Expanding restores the saved height, but never less than the expanded minimum.
                MudarAltura(value ? AlturaFixa() : Math.Max(alturaExpandida, AlturaMinimaExpandida()));
                PerformLayout();
                Invalidate();
                Avisar();
            }
        }

        public bool AlertaVisivel { get { return alertaPedido; } }

        /// <summary>
        /// Stores the request. While collapsed, the alert stays hidden until the panel is expanded.
        /// </summary>
        public void MostrarAlerta(string tipo, string titulo, string corpo, string dica, string textoBotao) {
            Alerta.Definir(tipo, titulo, corpo, dica, textoBotao);
            alertaPedido = true;
            Alerta.Visible = !recolhido;
            PerformLayout();
            Invalidate();
        }

        public void OcultarAlerta() {
            if (!alertaPedido) return;
            alertaPedido = false;
            Alerta.Visible = false;
            PerformLayout();
            Invalidate();
        }

        /// <summary>
        /// One pixel is reserved on each side only when the form paints its own border.
        /// </summary>
        int Borda { get { return bordaPropria ? 1 : 0; } }
        int AlturaCabecalho { get { return Tema.D(46); } }
        static int AlturaLinhaTrafego { get { return Tema.D(28); } }
        static int VaoLinhaTrafego { get { return Tema.D(6); } }
        int AlturaFaixa { get { return Tema.D(60); } }
        int AlturaBotoes { get { return Tema.D(34); } }
        int AlturaAbas { get { return Tema.D(42); } }
        int AlturaRodape { get { return Tema.D(32); } }
        int Margem { get { return Tema.D(12); } }
        int VaoFluxo { get { return Tema.D(8); } }

        /// <summary>
        /// Adds up, in the same order, every vertical step Dispor takes down to the footer when
        /// collapsed, including the top and bottom borders. Changing a gap in Dispor without
        /// changing it here would make the collapsed window clip or leave empty space.
        /// </summary>
        public int AlturaFixa() {
            return 2 * Borda + AlturaCabecalho + AlturaFaixa + Margem
                 + CartaoRota.AlturaPadrao + Tema.D(10)
                 + AlturaLinhaTrafego + VaoLinhaTrafego
                 + 2 * CartaoFluxo.AlturaPadrao + VaoFluxo + Margem + Tema.D(10)
                 + AlturaBotoes + Tema.D(10) + AlturaRodape;
        }

        /// <summary>
        /// The collapsed height plus the tab row and four steps of 27 scaled pixels below it.
        /// </summary>
        public int AlturaMinimaExpandida() {
            return AlturaFixa() + AlturaAbas + 4 * Tema.D(27);
        }

        /// <summary>
        /// Width is locked at 480 scaled pixels. When collapsed, the minimum and maximum heights
        /// are equal, so the height cannot change. When expanded, the maximum is never below the
        /// minimum, even on a short screen.
        /// </summary>
        void AplicarLimites() {
            int w = Tema.D(480);
            if (recolhido) { MinimumSize = new Size(w, AlturaFixa()); MaximumSize = new Size(w, AlturaFixa()); }
            else { MaximumSize = new Size(w, Math.Max(AlturaMinimaExpandida(), Screen.PrimaryScreen.WorkingArea.Height)); MinimumSize = new Size(w, AlturaMinimaExpandida()); }
        }

        static Rectangle AreaTrabalho() { return Screen.PrimaryScreen.WorkingArea; }

        /// <summary>
        /// When anchored, the height is capped at the working area minus 24 scaled pixels. The
        /// window is then placed 12 from the right and bottom edges. For example, with a working
        /// area bottom of 1040, a scale of 1 and a height of 720, the top lands at 308. When not
        /// anchored, only Height changes and the top edge stays where it is.
        /// </summary>
        void MudarAltura(int altura) {
            if (ancorado) {
                Rectangle area = AreaTrabalho();
                altura = Math.Min(altura, area.Height - Tema.D(24));
                Bounds = new Rectangle(area.Right - Width - Tema.D(12), area.Bottom - altura - Tema.D(12), Width, altura);
            } else {
                Height = altura;
            }
        }

        /// <summary>
        /// An anchored panel simply snaps back into its corner. A free one is kept only if its top
        /// 40 scaled pixels touch some screen's working area; otherwise it is re-anchored.
        /// </summary>
        public void Reposicionar() {
            if (ancorado) { MudarAltura(Height); return; }
            foreach (var tela in Screen.AllScreens) {
                if (tela.WorkingArea.IntersectsWith(new Rectangle(Left, Top, Width, Tema.D(40)))) return;
            }
            ancorado = true;
            MudarAltura(Height);
        }

        /// <summary>
        /// Runs after the user finishes a move or resize. A bottom edge more than 2 pixels from the
        /// anchored bottom drops the anchoring. For example, an expected bottom of 1028 and an
        /// actual bottom of 1000 differ by 28, so the panel becomes free.
        /// </summary>
        protected override void OnResizeEnd(EventArgs e) {
            base.OnResizeEnd(e);
            if (!recolhido) alturaExpandida = Height;
            if (ancorado && Math.Abs(Bottom - (AreaTrabalho().Bottom - Tema.D(12))) > 2) ancorado = false;
            Avisar();
        }

        /// <summary>
        /// Esc closes the panel. Ctrl+Down adds 5 to the transparency and Ctrl+Up subtracts 5; for
        /// example, 20 becomes 25 after Ctrl+Down.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); return; }
            if (e.Control) {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) {
                    AjusteTransparencia.Controle.Valor = Transparencia + (e.KeyCode == Keys.Down ? 5 : -5);
                    AtualizarBotaoTransparencia();
                    Avisar();
                    e.Handled = true;
                    return;
                }
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Every layout pass repositions all children by hand.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent) { base.OnLayout(levent); Dispor(); }

        /// <summary>
        /// Walks a y cursor from the top down, placing each row and recording the separator
        /// positions.
        /// </summary>
        void Dispor() {
            int b = Borda, x = b, w = ClientSize.Width - 2 * b;
            int m = Margem, y = b;
            // Before the client area has a width there is nothing to place, and the previous
            // separators are kept.
            if (w <= 0) return;
            separadores.Clear();

            Cabecalho.SetBounds(x, y, w, AlturaCabecalho); y += AlturaCabecalho;
            Faixa.SetBounds(x, y, w, AlturaFaixa); y += AlturaFaixa;
            y += m;
            int g = Tema.D(10);
            // The right card takes the remainder, so it receives any odd pixel. For example, with
            // w=479, m=12 and g=10, the left card is 222 wide and the right card 223.
            int cw = (w - 2 * m - g) / 2;
            CartaoChrome.SetBounds(x + m, y, cw, CartaoRota.AlturaPadrao);
            CartaoFirefox.SetBounds(x + m + cw + g, y, w - 2 * m - g - cw, CartaoRota.AlturaPadrao);
            y += CartaoRota.AlturaPadrao + g;
            yLinhaTrafego = y;
            // Os botões da linha de tráfego vêm da direita: o Relatório colado à borda,
            // a Licença à esquerda dele.
            int wRel = BotaoRelatorio.LarguraPreferida();
            BotaoRelatorio.SetBounds(x + w - m - wRel, y, wRel, AlturaLinhaTrafego);
            // Caps the licence button so at least 148 scaled pixels stay free for the traffic
            // label to the left of it.
            int wLic = Math.Min(BotaoLicenca.LarguraPreferida(), BotaoRelatorio.Left - (x + m) - Tema.D(140) - Tema.D(8));
            // Below 70 scaled pixels the licence button is hidden, and OnPaint then lets the label
            // run up to the report button.
            licencaVisivel = wLic >= Tema.D(70);   // estreito demais? some
            BotaoLicenca.Visible = licencaVisivel;
            if (licencaVisivel) BotaoLicenca.SetBounds(BotaoRelatorio.Left - Tema.D(8) - wLic, y, wLic, AlturaLinhaTrafego);
            y += AlturaLinhaTrafego + VaoLinhaTrafego;

            FluxoWifi.SetBounds(x + m, y, w - 2 * m, CartaoFluxo.AlturaPadrao);
            y += CartaoFluxo.AlturaPadrao + VaoFluxo;
            FluxoEthernet.SetBounds(x + m, y, w - 2 * m, CartaoFluxo.AlturaPadrao);
            y += CartaoFluxo.AlturaPadrao + m;
            separadores.Add(y);
            y += Tema.D(10);

            int bh = AlturaBotoes;
            int bx = x + m;
            int gb = Tema.D(8);
            int larguraEventos = BotaoEventos.LarguraPreferida();
            // Width left for Testar and Kill after the four square buttons, the Eventos button and
            // the six gaps between the seven slots.
            int disponivel = w - 2 * m - 4 * bh - larguraEventos - 6 * gb;
            // Compact mode is cleared first so the full preferred width is measured again on every
            // pass.
            if (BotaoTestar.Compacto) BotaoTestar.Compacto = false;
            int wTestar = BotaoTestar.LarguraPreferida();
            int wKill = BotaoKill.LarguraPreferida();
            // If both text buttons do not fit, Testar shrinks to a square icon.
            if (wTestar + wKill > disponivel) {
                BotaoTestar.Compacto = true;
                wTestar = bh;
            }
            // Kill gets what remains, but never less than one square button width.
            wKill = Math.Max(bh, Math.Min(wKill, disponivel - wTestar));
            BotaoTestar.SetBounds(bx, y, wTestar, bh); bx += wTestar + gb;
            BotaoKill.SetBounds(bx, y, wKill, bh); bx += wKill + gb;
            BotaoPasta.SetBounds(bx, y, bh, bh); bx += bh + gb;
            BotaoOlho.SetBounds(bx, y, bh, bh); bx += bh + gb;
            BotaoCopiarIps.SetBounds(bx, y, bh, bh); bx += bh + gb;
            BotaoRedes.SetBounds(bx, y, bh, bh);
            BotaoEventos.SetBounds(x + w - m - larguraEventos, y, larguraEventos, bh);
            y += bh + Tema.D(10);

            // Collapsed, the footer sits directly under the buttons and the tab and list rows are
            // skipped.
            if (recolhido) {
                Rodape.SetBounds(x, y, w, AlturaRodape);
                Invalidate();
                return;
            }

            // Rules are drawn both above and below the tab row.
            separadores.Add(y);
            int wAgrupar = Agrupar.LarguraPreferida();
            Agrupar.SetBounds(x + w - m - wAgrupar, y, wAgrupar, AlturaAbas);
            Abas.SetBounds(x + m, y, w - 2 * m - wAgrupar - Tema.D(8), AlturaAbas);
            y += AlturaAbas;
            separadores.Add(y);

            // The alert's height follows its content at the current width, and it pushes the list
            // down.
            if (Alerta.Visible) {
                y += Tema.D(10);
                int hAlerta = Alerta.AlturaPara(w - 2 * m);
                Alerta.SetBounds(x + m, y, w - 2 * m, hAlerta);
                y += hAlerta + Tema.D(8);
            }

            // The footer is pinned to the bottom and the list fills the space between. A height of
            // zero is used when a tall alert leaves no room.
            int fimLista = ClientSize.Height - b - AlturaRodape;
            Lista.SetBounds(x, y, w, Math.Max(0, fimLista - y));
            Rodape.SetBounds(x, fimLista, w, AlturaRodape);
            Invalidate();
        }

        /// <summary>
        /// Repaints the background, the full-width separators, the traffic label and, when needed,
        /// the self-drawn border.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            foreach (int sy in separadores) Desenho.Traco(g, Tema.Borda, 0, sy, Width);
            // The label ends 8 scaled pixels before whichever right-hand button is leftmost, and
            // is clamped at zero width.
            if (yLinhaTrafego >= 0) {
                int lx = Borda + Margem;
                Desenho.Texto(g, "TRÁFEGO POR PLACA", Tema.Mono(7.5f),
                    new Rectangle(lx, yLinhaTrafego, Math.Max(0, (licencaVisivel ? BotaoLicenca.Left : BotaoRelatorio.Left) - lx - Tema.D(8)), AlturaLinhaTrafego), Tema.TextoSecundario);
            }
            if (bordaPropria) using (var p = new Pen(Tema.BordaBotao)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// After the default hit test, when expanded, the top and bottom 5-scaled-pixel bands of
        /// the client area report HTTOP and HTBOTTOM. This lets the borderless window be resized
        /// vertically by dragging its edges. WM_NCHITTEST carries a screen point in lParam, so it
        /// is converted to client coordinates first.
        /// </summary>
        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            if (m.Msg == Nativo.WM_NCHITTEST && !recolhido && m.Result.ToInt64() == Nativo.HTCLIENT) {
                Point p = PointToClient(Nativo.Ponto(m.LParam));
                int sombra = Tema.D(5);
                if (p.Y < sombra) m.Result = (IntPtr)Nativo.HTTOP;
                else if (p.Y >= ClientSize.Height - sombra) m.Result = (IntPtr)Nativo.HTBOTTOM;
            }
        }
    }
}
