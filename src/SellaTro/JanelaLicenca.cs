using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace SellaTro
{
    /// <summary>
    /// A janela de licença e compras do Sellatro: mostra o estado da licença, aceita a chave
    /// e oferece Ativar, Liberar a licença e Comprar. Não fala com a internet nem com o armazém:
    /// cada botão avisa a raiz com um evento e a raiz decide o que fazer e com quais textos.
    /// </summary>
    public class JanelaLicenca : Form
    {
        /// <summary>Todas as chaves começam por este prefixo.</summary>
        public const string PrefixoChave = "RP";
        /// <summary>Caracteres do corpo da chave, depois do prefixo.</summary>
        public const int CaracteresCorpoChave = 20;
        /// <summary>De quantos em quantos caracteres do corpo o formatador acrescenta um traço.</summary>
        public const int TamanhoGrupoChave = 5;
        /// <summary>Texto do rodapé enquanto a consulta à internet corre e os botões travam.</summary>
        public const string TextoConectando = "Conectando…";
        /// <summary>Texto do rodapé enquanto espera a segunda confirmação de "Liberar".</summary>
        public const string TextoConfirmaLiberar =
            "Liberar este computador? A vaga volta para a sua licença e este computador fica sem "
            + "licença ativada. Clique em Confirmar liberação para continuar, ou em Cancelar.";
        /// <summary>Rótulo do botão "Liberar" no estado normal (sem confirmação pendente).</summary>
        public const string TextoBotaoLiberar = "Liberar este computador";
        /// <summary>Rótulo do botão "Liberar" enquanto espera a segunda confirmação.</summary>
        public const string TextoBotaoConfirmarLiberacao = "Confirmar liberação";

        /// <summary>O feedback corrente é de sucesso: pinta o rodapé em verde em vez de âmbar.</summary>
        private bool feedbackSucesso;
        /// <summary>O feedback corrente foi escrito por <see cref="DefinirOcupado"/>.</summary>
        private bool feedbackDoOcupado;
        /// <summary>A consulta está no ar: os botões ficam parados e o estado é mostrado.</summary>
        private bool ocupado = false;
        /// <summary>A primeira pergunta de confirmação de "Liberar" está à espera: o primeiro clique
        /// escreve a pergunta no rodapé e troca o rótulo para <see cref="TextoBotaoConfirmarLiberacao"/>,
        /// e o segundo clique no mesmo botão confirma.</summary>
        private bool confirmando = false;
        /// <summary>Existe uma licença ativada neste computador.</summary>
        private bool temLicenca = false;
        /// <summary>A caixa está a ser reescrita por esta janela para o formato da chave: a
        /// reescrita dispara <c>TextChanged</c> de novo, que sem esta marca entraria em ciclo.</summary>
        private bool formatando = false;
        /// <summary>Posições (y, em pixels) das faixas da janela; ver <see cref="OnLayout"/> e
        /// <see cref="OnPaint"/>.</summary>
        private int yEstado;
        private int yMensagem;
        private int yDetalhes;
        private int yRotuloChave;
        private int yFeedback;

        private EventHandler ativarPedido;
        /// <summary>O utilizador clicou em Ativar. A raiz lê <see cref="ChaveDigitada"/>, liga
        /// <see cref="DefinirOcupado"/> para travar os botões e depois responde com
        /// <see cref="MostrarResultado"/>.</summary>
        public event EventHandler AtivarPedido
        {
            add { ativarPedido += value; }
            remove { ativarPedido -= value; }
        }

        private EventHandler liberarPedido;
        /// <summary>O utilizador confirmou que quer liberar este computador.</summary>
        public event EventHandler LiberarPedido
        {
            add { liberarPedido += value; }
            remove { liberarPedido -= value; }
        }

        private EventHandler compraPedida;
        /// <summary>O utilizador clicou em Comprar.</summary>
        public event EventHandler CompraPedida
        {
            add { compraPedida += value; }
            remove { compraPedida -= value; }
        }

        /// <summary>A caixa onde o utilizador escreve a chave.</summary>
        public readonly TextBox CaixaChave = new TextBox();
        public readonly Botao BotaoAtivar = new Botao();
        public readonly Botao BotaoLiberar = new Botao();
        /// <summary>Fica visível só enquanto o estado é "confirmando": desfaz a pergunta em curso
        /// sem mudar o que está ativado neste computador.</summary>
        public readonly Botao BotaoCancelarLiberar = new Botao();
        public readonly Botao BotaoComprar = new Botao();
        public readonly Botao BotaoFechar = new Botao();

        private string estado = "Verificando…";
        private string corEstado = "mudo";
        private string mensagem = "";
        private string chaveMascarada = "";
        private string plano = "";
        private string cobertura = "";
        private string ultimaRevalidacao = "";

        /// <summary>O texto do rodapé. Começa vazio.</summary>
        private string feedback = "";

        /// <summary>Cria a janela já com os botões, a caixa da chave e os eventos.</summary>
        public JanelaLicenca()
        {
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = true;
            this.KeyPreview = true;             // Esc chega antes dos botões.
            this.AutoScaleMode = AutoScaleMode.None;
            this.DoubleBuffered = true;

            this.BackColor = Tema.Fundo;
            this.ForeColor = Tema.TextoPrimario;
            this.Font = Tema.Sans(9.0f);
            this.Text = "Licença — Sellatro";
            this.ClientSize = new Size(Tema.D(600), Tema.D(470));

            // A caixa onde se escreve a chave: a única coisa do formulário em monoespaçado.
            this.CaixaChave.Font = Tema.Mono(10.5f);
            this.CaixaChave.BackColor = Tema.FundoBotao;
            this.CaixaChave.ForeColor = Tema.TextoPrimario;
            this.CaixaChave.BorderStyle = BorderStyle.FixedSingle;
            this.CaixaChave.MaxLength =
                PrefixoChave.Length + 1 + CaracteresCorpoChave + 4;   // prefixo + corpo + traços do grupo
            this.CaixaChave.TabIndex = 0;
            this.CaixaChave.AccessibleName = "Chave de licença";
            this.CaixaChave.TextChanged += this.AoMudarChave;
            this.CaixaChave.KeyDown += this.AoTeclarNaChave;

            ConfigurarBotao(this.BotaoAtivar, "Ativar", "Ativar a licença com a chave digitada",
                1, EstiloBotao.Primario);
            ConfigurarBotao(this.BotaoLiberar, TextoBotaoLiberar,
                "Liberar este computador para usar a licença em outro", 2, EstiloBotao.Neutro);
            ConfigurarBotao(this.BotaoCancelarLiberar, "Cancelar",
                "Cancelar a liberação deste computador", 3, EstiloBotao.Neutro);
            ConfigurarBotao(this.BotaoComprar, "Comprar licença",
                "Abrir a página de compra no navegador", 4, EstiloBotao.Neutro);
            ConfigurarBotao(this.BotaoFechar, "Fechar", "Fechar esta janela", 5, EstiloBotao.Neutro);
            this.BotaoCancelarLiberar.Visible = false;
            this.BotaoAtivar.Click += this.AoClicarAtivar;
            this.BotaoLiberar.Click += this.AoClicarLiberar;
            this.BotaoCancelarLiberar.Click += this.AoClicarCancelarLiberar;
            this.BotaoComprar.Click += this.AoClicarComprar;
            this.BotaoFechar.Click += this.AoClicarFechar;

            this.Controls.AddRange(new Control[]
            {
                this.CaixaChave, this.BotaoAtivar, this.BotaoLiberar,
                this.BotaoCancelarLiberar, this.BotaoComprar, this.BotaoFechar
            });
            // Sets the initial controls: Ativar off with an empty box, Liberar off without a
            // license, Cancelar hidden.
            this.AtualizarBotoes();
        }

        private static void ConfigurarBotao(Botao b, string texto, string nomeAcessivel,
                                            int ordem, EstiloBotao estilo)
        {
            b.Text = texto;
            b.AccessibleName = nomeAcessivel;
            b.Raio = 8f;
            b.TabIndex = ordem;
            b.Estilo = estilo;
        }

        /// <summary>
        /// Arruma o texto digitado no formato que a chave usa: tudo em maiúsculas, ignorando o que
        /// não for letra nem número ASCII, e com o corpo depois do prefixo separado em traços de
        /// cinco. Não valida nada: chave boa e errada aqui ficam na mesma forma.
        /// </summary>
        public static string FormatarChave(string entrada)
        {
            if (entrada == null)
            {
                return "";
            }
            StringBuilder limpo = new StringBuilder();
            foreach (char c in entrada)
            {
                // Only ASCII letters and digits are kept, so accented letters, spaces and the
                // dashes this method adds are all dropped; that makes formatting an already
                // formatted key return it unchanged.
                if (c < 128 && char.IsLetterOrDigit(c))
                {
                    limpo.Append(char.ToUpperInvariant(c));
                }
            }
            string simples = limpo.ToString();
            // Text that does not start with the prefix comes back cleaned but ungrouped, for
            // example "ab-12" becomes "AB12".
            if (!simples.StartsWith(PrefixoChave, StringComparison.Ordinal) || simples.Length == PrefixoChave.Length)
            {
                return simples;                 // texto colado que não é chave: não se inventa formato
            }
            string corpo = simples.Substring(PrefixoChave.Length);
            // Anything beyond 20 body characters is discarded.
            if (corpo.Length > CaracteresCorpoChave)
            {
                corpo = corpo.Substring(0, CaracteresCorpoChave);
            }
            StringBuilder formatada = new StringBuilder(PrefixoChave);
            // A dash goes before every group of five, the last group possibly shorter: "rp
            // abcde12345f" gives "RP-ABCDE-12345-F", and a full 20-character body gives a
            // 26-character key.
            for (int i = 0; i < corpo.Length; i += TamanhoGrupoChave)
            {
                formatada.Append('-').Append(corpo.Substring(i, Math.Min(TamanhoGrupoChave, corpo.Length - i)));
            }
            return formatada.ToString();
        }

        /// <summary>
        /// O que mostrar no quadro do estado, mais os detalhes da licença: a chave mascarada
        /// (vazia = sem licença ativada), o plano, até quando as atualizações estão cobertas e a
        /// última revalidação.
        /// </summary>
        public void DefinirSituacao(string textoEstado, string cor, string textoMensagem,
                                    string chave, string textoPlano, string textoCobertura,
                                    string textoUltimaRevalidacao)
        {
            estado = textoEstado ?? "";
            // Null texts become empty, and a null color falls back to "mudo".
            corEstado = cor ?? "mudo";
            mensagem = textoMensagem ?? "";
            chaveMascarada = chave ?? "";
            plano = textoPlano ?? "";
            cobertura = textoCobertura ?? "";
            ultimaRevalidacao = textoUltimaRevalidacao ?? "";
            // Whether Liberar is available is derived only from the masked key: an empty or null
            // key means no license here.
            this.temLicenca = this.chaveMascarada.Length > 0;
            this.AtualizarBotoes();
            // The message height decides where the detail rows and the key field go, so layout
            // runs before the repaint.
            this.PerformLayout();       // arruma o tamanho da mensagem do estado antes de pintar
            this.Invalidate();
        }

        /// <summary>
        /// Liga ou desliga o trabalho de fora (a consulta à internet): com os botões parados e o
        /// rodapé a mostrar <paramref name="texto"/>. Ao terminar, o rodapé só é apagado se o
        /// texto ainda for o que esta chamada escreveu.
        /// </summary>
        public void DefinirOcupado(bool valor, string texto)
        {
            this.ocupado = valor;
            if (valor)
            {
                // A pending Liberar question is dropped first so its text cannot remain under the
                // busy text.
                this.CancelarConfirmacao();
                this.feedback = string.IsNullOrEmpty(texto) ? TextoConectando : texto;
                this.feedbackSucesso = false;
                this.feedbackDoOcupado = true;
            }
            else if (this.feedbackDoOcupado)
            {
                this.feedback = "";
                this.feedbackDoOcupado = false;
            }
            this.AtualizarBotoes();
            this.Invalidate();
        }

        /// <summary>O trabalho terminou e <paramref name="texto"/> diz o resultado, pintado em tom
        /// de sucesso ou de aviso conforme <paramref name="sucesso"/>.</summary>
        public void MostrarResultado(string texto, bool sucesso)
        {
            this.ocupado = false;
            // Clearing this flag means a later DefinirOcupado(false) leaves the result text in
            // place instead of wiping it.
            this.feedbackDoOcupado = false;
            // Runs before the result text is written; it only erases the footer when that still
            // holds the question.
            this.CancelarConfirmacao();
            this.feedback = texto ?? "";
            this.feedbackSucesso = sucesso;
            this.AtualizarBotoes();
            this.Invalidate();
        }

        /// <summary>Limpa a chave digitada.</summary>
        public void LimparChave()
        {
            this.CaixaChave.Text = "";
        }

        /// <summary>O texto da caixa da chave.</summary>
        public string ChaveDigitada
        {
            get { return this.CaixaChave.Text; }
        }

        /// <summary>O texto do estado que o quadro está a mostrar.</summary>
        public string TextoEstado
        {
            get { return this.estado; }
        }

        /// <summary>O texto do rodapé de resultado.</summary>
        public string TextoFeedback
        {
            get { return this.feedback; }
        }

        /// <summary>A consulta está a correr: os botões estão parados.</summary>
        public bool Ocupado
        {
            get { return this.ocupado; }
        }

        /// <summary>Está a decorrer a primeira pergunta da confirmação de "Liberar": o rodapé
        /// mostra <see cref="TextoConfirmaLiberar"/> até o utilizador clicar outra vez em
        /// <c>BotaoLiberar</c>.</summary>
        public bool Confirmando
        {
            get { return this.confirmando; }
        }

        private void AtualizarBotoes()
        {
            // While busy the box is read-only, so typing cannot change the key that was read for
            // the request in flight.
            this.CaixaChave.ReadOnly = this.ocupado;
            // Ativar needs a non-empty box, and Liberar needs a key shown as active; Comprar and
            // Fechar are never disabled here.
            this.BotaoAtivar.Enabled = !this.ocupado && this.CaixaChave.Text.Length > 0;
            this.BotaoLiberar.Enabled = !this.ocupado && this.temLicenca;
            this.BotaoCancelarLiberar.Visible = this.confirmando;
            this.BotaoLiberar.Text = this.confirmando ? TextoBotaoConfirmarLiberacao
                                                      : TextoBotaoLiberar;
            this.BotaoLiberar.Estilo = this.confirmando ? EstiloBotao.Perigo : EstiloBotao.Neutro;
            // The Liberar label changes width between its two texts, and Cancelar is placed right
            // after it, so the layout is redone.
            this.PerformLayout();
        }

        /// <summary>Sai da pergunta sem agir. Só apaga o feedback se for
        /// <see cref="TextoConfirmaLiberar"/>; o que o chamador escreveu fica onde está.</summary>
        private void CancelarConfirmacao()
        {
            if (!this.confirmando)
            {
                return;
            }
            this.confirmando = false;
            // Only the question text is erased; any other footer text written by the caller stays.
            // This method does not refresh buttons or repaint, so callers do that themselves.
            if (this.feedback == TextoConfirmaLiberar)
            {
                this.feedback = "";
            }
        }

        private void AoMudarChave(object origem, EventArgs e)
        {
            if (this.formatando)
            {
                return;
            }
            string formatada = FormatarChave(this.CaixaChave.Text);
            if (formatada != this.CaixaChave.Text)
            {
                // Assigning Text raises TextChanged again synchronously; the flag makes that
                // nested call return at once, and finally resets it even if the assignment throws.
                this.formatando = true;
                try
                {
                    this.CaixaChave.Text = formatada;
                    // The caret is always moved to the end after a rewrite, so an edit in the
                    // middle of the key sends the caret to the end.
                    this.CaixaChave.SelectionStart = formatada.Length;
                }
                finally
                {
                    this.formatando = false;
                }
            }
            this.AtualizarBotoes();
        }

        private void AoTeclarNaChave(object origem, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            e.Handled = true;               // a caixa não faz um bip nem uma linha em branco
            // Also stops the key from reaching the box as a character.
            e.SuppressKeyPress = true;
            this.AoClicarAtivar(this, EventArgs.Empty);
        }

        private void AoClicarAtivar(object origem, EventArgs e)
        {
            // Also reached from Enter in the key box, so the same rule applies: an empty box or a
            // busy window does nothing.
            if (!this.BotaoAtivar.Enabled)
            {
                return;
            }
            // Pedir a ativação cancela uma pergunta de "Liberar" por responder.
            this.CancelarConfirmacao();
            if (this.ativarPedido != null)
            {
                this.ativarPedido(this, EventArgs.Empty);
            }
        }

        private void AoClicarLiberar(object origem, EventArgs e)
        {
            // A disabled button (busy, or no license) makes the click, and a pending confirmation,
            // do nothing.
            if (!this.BotaoLiberar.Enabled)
            {
                return;
            }
            // The first click only asks; LiberarPedido is raised only by a second click while the
            // question is still pending.
            if (!this.confirmando)
            {
                // Primeiro clique: escreve a pergunta no rodapé e troca o rótulo do botão.
                this.confirmando = true;
                this.feedback = TextoConfirmaLiberar;
                this.feedbackSucesso = false;
                this.AtualizarBotoes();
                this.Invalidate();
                return;
            }
            // Segundo clique: confirmado.
            this.confirmando = false;
            this.feedback = "";
            this.AtualizarBotoes();
            this.Invalidate();
            if (this.liberarPedido != null)
            {
                this.liberarPedido(this, EventArgs.Empty);
            }
        }

        /// <summary>"Cancelar" só aparece durante a confirmação de "Liberar" e volta ao estado
        /// normal sem agir.</summary>
        private void AoClicarCancelarLiberar(object origem, EventArgs e)
        {
            this.CancelarConfirmacao();
            this.AtualizarBotoes();
            this.Invalidate();
        }

        /// <summary>
        /// Raised even while busy, since Comprar is never disabled.
        /// </summary>
        private void AoClicarComprar(object origem, EventArgs e)
        {
            if (this.compraPedida != null)
            {
                this.compraPedida(this, EventArgs.Empty);
            }
        }

        private void AoClicarFechar(object origem, EventArgs e)
        {
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Every handler subscribed in the constructor is removed here; a new one needs its
                // own line.
                this.CaixaChave.TextChanged -= this.AoMudarChave;
                this.CaixaChave.KeyDown -= this.AoTeclarNaChave;
                this.BotaoAtivar.Click -= this.AoClicarAtivar;
                this.BotaoLiberar.Click -= this.AoClicarLiberar;
                this.BotaoCancelarLiberar.Click -= this.AoClicarCancelarLiberar;
                this.BotaoComprar.Click -= this.AoClicarComprar;
                this.BotaoFechar.Click -= this.AoClicarFechar;
            }
            base.Dispose(disposing);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Runs on every handle creation, so a recreated handle gets the dark bar again.
            base.OnHandleCreated(e);
            // Barra de título escura onde o DWM a suporta.
            try
            {
                int escuro = 1;
                // 4 is the byte size of the int passed by reference.
                Nativo.DwmSetWindowAttribute(this.Handle, 20, ref escuro, 4);   // DWMWA_USE_IMMERSIVE_DARK_MODE
            }
            catch (DllNotFoundException)
            {
                // Sem dwmapi.dll: fica a barra padrão.
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                // With KeyPreview on, Esc reaches the form first: it cancels a pending Liberar
                // question and only closes the window when none is pending.
                if (this.confirmando)
                {
                    this.AoClicarCancelarLiberar(this, EventArgs.Empty);
                }
                else
                {
                    this.Close();
                }
                return;
            }
            base.OnKeyDown(e);
        }

        // ------------------------------------------------------------------ o desenho da janela

        private int Margem
        {
            get { return Tema.D(20); }
        }

        private int AlturaRodape
        {
            get { return Tema.D(60); }
        }

        private int LarguraUtil
        {
            get { return Math.Max(0, this.ClientSize.Width - (2 * this.Margem)); }
        }

        private int LarguraRotulo
        {
            get { return Tema.D(210); }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int w = this.ClientSize.Width;
            int h = this.ClientSize.Height;
            int margem = this.Margem;
            int alturaLinha = Tema.D(24);

            // Cabeçalho em faixas que dependem do tamanho da mensagem do estado.
            int alturaLinhaCampo = Tema.D(34);
            int gapUtil = Tema.D(8);
            this.yEstado = Tema.D(60);
            this.yMensagem = this.yEstado + Tema.D(32);
            // This height formula must stay identical to the one in OnPaint, or the message
            // overlaps the detail rows or leaves a gap. Worked with each Tema.D value at face
            // value and an empty message: yEstado 60, yMensagem 92, yDetalhes 104, yRotuloChave
            // 104 + 4*24 + 16 = 216, field row at 240, yFeedback 240 + 34 + 10 = 284.
            int alturaMensagem = this.mensagem.Length == 0
                ? 0 : Desenho.AlturaParagrafo(this.mensagem, this.Font, this.LarguraUtil) + Tema.D(4);
            this.yDetalhes = this.yMensagem + alturaMensagem + Tema.D(12);
            // Must match the four entries of the label and value arrays in OnPaint, and
            // alturaLinha must match its 24-unit row step.
            int linhasDetalhes = 4;                         // chave, plano, cobertura, revalidação
            this.yRotuloChave = this.yDetalhes + (linhasDetalhes * alturaLinha) + Tema.D(16);
            int yCampo = this.yRotuloChave + alturaLinha;

            // A caixa da chave e o "Ativar" na mesma linha, separados por um vão.
            int larguraBotaoAtivar = this.BotaoAtivar.LarguraPreferida();
            this.BotaoAtivar.SetBounds(w - margem - larguraBotaoAtivar, yCampo,
                larguraBotaoAtivar, alturaLinhaCampo);
            // The box is centred vertically in the 34-unit row shared with Ativar and takes the
            // width left of it, never below zero.
            this.CaixaChave.SetBounds(margem, yCampo + ((alturaLinhaCampo - this.CaixaChave.Height) / 2),
                Math.Max(0, w - (2 * margem) - larguraBotaoAtivar - gapUtil),
                this.CaixaChave.Height);
            this.yFeedback = yCampo + alturaLinhaCampo + Tema.D(10);

            // Rodapé: Liberar e Cancelar à esquerda, Comprar e Fechar à direita.
            int yBotoesRodape = h - this.AlturaRodape + ((this.AlturaRodape - alturaLinhaCampo) / 2);
            int larguraFechar = this.BotaoFechar.LarguraPreferida();
            int larguraComprar = this.BotaoComprar.LarguraPreferida();
            int larguraLiberar = this.BotaoLiberar.LarguraPreferida();
            int larguraCancelarLiberar = this.BotaoCancelarLiberar.LarguraPreferida();
            this.BotaoFechar.SetBounds(w - margem - larguraFechar, yBotoesRodape,
                larguraFechar, alturaLinhaCampo);
            this.BotaoComprar.SetBounds(this.BotaoFechar.Left - gapUtil - larguraComprar, yBotoesRodape,
                larguraComprar, alturaLinhaCampo);
            this.BotaoLiberar.SetBounds(margem, yBotoesRodape, larguraLiberar, alturaLinhaCampo);
            // Cancelar sits immediately right of Liberar's current preferred width, so its place
            // depends on Liberar's label.
            this.BotaoCancelarLiberar.SetBounds(margem + larguraLiberar + gapUtil, yBotoesRodape,
                larguraCancelarLiberar, alturaLinhaCampo);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Desenho.Preparar(g);
            g.Clear(this.BackColor);
            int margem = this.Margem;
            TextFormatFlags paragrafo = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak
                | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;

            // Linha que separa o rodapé e o título.
            Desenho.Traco(g, Tema.Borda, 0, this.ClientSize.Height - this.AlturaRodape, this.ClientSize.Width);
            Desenho.Texto(g, "Licença", Tema.SansSemi(18.0f),
                new Rectangle(margem, Tema.D(14), this.LarguraUtil, Tema.D(36)), Tema.TextoPrimario);

            // O estado, com um ponto na cor dele.
            Color corDoEstado = Tema.Cor(this.corEstado);
            Desenho.Ponto(g, margem + Tema.F(5f), this.yEstado + Tema.D(14), Tema.F(5f), corDoEstado);
            Desenho.Texto(g, this.estado, Tema.SansSemi(12.0f),
                new Rectangle(margem + Tema.D(18), this.yEstado,
                    Math.Max(0, this.LarguraUtil - Tema.D(18)), Tema.D(28)),
                corDoEstado);

            if (this.mensagem.Length > 0)
            {
                int alturaMensagem = Desenho.AlturaParagrafo(this.mensagem, this.Font, this.LarguraUtil) + Tema.D(4);
                Desenho.Texto(g, this.mensagem, this.Font,
                    new Rectangle(margem, this.yMensagem, this.LarguraUtil, alturaMensagem),
                    Tema.TextoSecundario, paragrafo);
            }

            // Os quatro detalhes da licença, rótulo à esquerda e valor à direita; a chave em monoespaçado.
            string[] rotulos = { "Chave", "Plano", "Atualizações cobertas até", "Última revalidação" };
            string[] valores = { this.chaveMascarada, this.plano, this.cobertura, this.ultimaRevalidacao };
            Font fonteChave = Tema.Mono(9.5f);
            for (int i = 0; i < rotulos.Length; i++)
            {
                int yLinha = this.yDetalhes + (i * Tema.D(24));
                Desenho.Texto(g, rotulos[i], this.Font,
                    new Rectangle(margem, yLinha, this.LarguraRotulo, Tema.D(22)),
                    Tema.TextoSecundario);
                // An empty value is drawn as a dash in the muted colour; only the key row uses the
                // monospaced font.
                Desenho.Texto(g, valores[i].Length == 0 ? "—" : valores[i],
                    i == 0 ? fonteChave : this.Font,
                    new Rectangle(margem + this.LarguraRotulo, yLinha,
                        Math.Max(0, this.LarguraUtil - this.LarguraRotulo), Tema.D(22)),
                    valores[i].Length == 0 ? Tema.TextoMudo : Tema.TextoPrimario);
            }

            // O rótulo da caixa da chave.
            Desenho.Texto(g, "Chave de licença", Tema.SansSemi(9.5f),
                new Rectangle(margem, this.yRotuloChave, this.LarguraUtil, Tema.D(20)),
                Tema.TextoSecundario);

            // O feedback: secundário enquanto trabalha, verde no sucesso, âmbar no aviso.
            if (this.feedback.Length > 0)
            {
                // Busy wins over success: while busy the footer is always secondary colour,
                // whatever feedbackSucesso holds.
                Color cor = this.ocupado ? Tema.TextoSecundario
                            : this.feedbackSucesso ? Tema.Verde : Tema.Ambar;
                int yMensagemFeedback = this.yFeedback;
                // The footer text gets all the room down to the footer line, at least 20 units,
                // and is cut with an ellipsis beyond that.
                int alturaMensagem = Math.Max(Tema.D(20),
                    this.ClientSize.Height - this.AlturaRodape - yMensagemFeedback - Tema.D(4));
                Desenho.Texto(g, this.feedback, this.Font,
                    new Rectangle(margem, yMensagemFeedback, this.LarguraUtil, alturaMensagem), cor, paragrafo);
            }
        }
    }
}
