/*
 * The report dialog's display logic: it places the controls at scaled fixed positions, exposes the
 * chosen period, full-IP flag and output folder, and paints the current state. Clicking Gerar
 * checks the folder, switches to Gerando through MostrarProgresso and raises GerarPedido. The
 * generator then calls MostrarProgresso repeatedly and ends with MostrarConcluido or MostrarFalha.
 * Every state change goes through AplicarEstado, which enables or disables controls and places the
 * open buttons. OnPaint and PintarEstado draw from the shared fields estado, pct, textoEtapa,
 * mensagem, detalhe, html and pdf. Clicking the same button during generation raises
 * CancelarPedido and resets the dialog.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SellaTro
{
    // O diálogo "Relatório de rede": período, IPs completos, pasta de saída e, enquanto o gerador roda, o progresso.
    public partial class JanelaRelatorio
    {
        // ----- Medidas -----

        private static int Margem { get { return Tema.D(20f); } }
        private static int AlturaCabecalho { get { return Tema.D(60f); } }
        private static int AlturaCampo { get { return Tema.D(32f); } }
        private static int AlturaRodape { get { return Tema.D(52f); } }
        /// <summary>
        /// Client width minus a margin on each side. For example, with Margem at 20 and a 460-wide
        /// client, it is 420.
        /// </summary>
        private int LarguraUtil { get { return ClientSize.Width - 2 * Margem; } }
        /// <summary>
        /// Top edge of the footer band, which is AlturaRodape tall and sits flush with the bottom
        /// of the client area.
        /// </summary>
        private int YRodape { get { return ClientSize.Height - AlturaRodape; } }
        private static int YRotuloPeriodo { get { return Tema.D(72f); } }
        private static int YRotuloIps { get { return Tema.D(130f); } }
        private static int YRotuloPasta { get { return Tema.D(222f); } }

        // A faixa do aviso sobre os IPs completos.
        public Rectangle AreaAviso { get { return new Rectangle(Margem, Tema.D(174f), LarguraUtil, Tema.D(40f)); } }

        // A área do progresso, do resultado e da falha.
        private Rectangle AreaEstado { get { return new Rectangle(Margem, Tema.D(314f), LarguraUtil, Tema.D(88f)); } }

        // ----- Criação e layout -----

        private void Dispor()
        {
            int m = Margem;
            int largura = LarguraUtil;

            // Each control sits 16 scaled units below the label that OnPaint draws at the matching
            // YRotulo value. The tab strip is exactly as wide as its labels need.
            Periodos.SetBounds(m, YRotuloPeriodo + Tema.D(16f), PainelServicos.LarguraAbas(rotulosPeriodo), AlturaCampo);
            CaixaIps.SetBounds(m, YRotuloIps + Tema.D(16f), CaixaIps.LarguraPreferida(), Tema.D(24f));

            int larguraBotao = Tema.D(96f);
            int espaco = Tema.D(8f);
            int yPasta = YRotuloPasta + Tema.D(16f);
            // The folder field takes the width left over after the button and the gap, and the
            // button is flush with the right margin. With largura 420, the field is 420-96-8=316
            // wide and the button starts at m+324.
            CampoPasta.SetBounds(m, yPasta, largura - larguraBotao - espaco, AlturaCampo);
            BotaoAlterarPasta.SetBounds(m + largura - larguraBotao, yPasta, larguraBotao, AlturaCampo);

            CaixaAbrir.SetBounds(m, yPasta + AlturaCampo + Tema.D(10f), CaixaAbrir.LarguraPreferida(), Tema.D(24f));

            Rectangle estado = AreaEstado;
            // The bar runs along the top of the state area. PintarEstado draws the stage text and
            // the percent further down, at area.Y+22.
            Barra.SetBounds(estado.X, estado.Y + Tema.D(6f), estado.Width, Tema.D(8f));

            int larguraGerar = Tema.D(120f);
            int alturaBotao = Tema.D(34f);
            // Right-aligned and vertically centred in the footer. Unscaled, (52-34)/2 puts it 9
            // below YRodape.
            BotaoGerar.SetBounds(ClientSize.Width - m - larguraGerar, YRodape + (AlturaRodape - alturaBotao) / 2, larguraGerar, alturaBotao);
        }

        // ----- Estado inspecionável -----

        // O período selecionado (uma das chaves de ChavesPeriodo).
        public string Periodo { get { return ChavesPeriodo[Periodos.Selecionada]; } set { int i = Array.IndexOf(ChavesPeriodo, value); if (i >= 0) { Periodos.Selecionada = i; } } }

        // "Incluir IPs completos".
        public bool IpsCompletos { get { return CaixaIps.Marcada; } set { CaixaIps.Marcada = value; } }

        // A pasta de saída escolhida.
        public string Pasta
        {
            get { return CampoPasta.Caminho; }
            // Null becomes an empty string, and an empty path clears the tooltip. Setting Pasta
            // directly never raises PreferenciaMudou; only AplicarPastaEscolhida does.
            set { CampoPasta.Caminho = value ?? ""; Dicas.SetToolTip(CampoPasta, CampoPasta.Caminho.Length > 0 ? "Pasta de saída: " + CampoPasta.Caminho : ""); }
        }

        // "Abrir ao concluir"; mudar aqui não dispara PreferenciaMudou.
        public bool AbrirAoConcluir
        {
            get { return CaixaAbrir.Marcada; }
            // The flag is up only during the assignment, so the MarcadaMudou handler skips
            // PreferenciaMudou. The finally block lowers it again even if the setter throws.
            set { silenciar = true; try { CaixaAbrir.Marcada = value; } finally { silenciar = false; } }
        }

        // O que o diálogo mostra agora.
        public EstadoRelatorio Estado { get { return estado; } }
        public bool Gerando { get { return estado == EstadoRelatorio.Gerando; } }

        // ----- Ligar controles à janela e ao controlador -----

        public void AplicarPastaEscolhida(string pasta)
        {
            // A null or empty choice is ignored, so the current folder and preference stay
            // unchanged.
            if (string.IsNullOrEmpty(pasta)) { return; }
            Pasta = pasta;
            if (PreferenciaMudou != null) { PreferenciaMudou(this, EventArgs.Empty); }
        }

        // "Alterar…": o FolderBrowserDialog nativo.
        private void EscolherPasta()
        {
            using (FolderBrowserDialog dialogo = new FolderBrowserDialog())
            {
                dialogo.Description = "Pasta onde o relatório será gravado";
                dialogo.ShowNewFolderButton = true;
                // The current folder is preselected only when one exists; otherwise the dialog
                // keeps its default start.
                if (Pasta.Length > 0) { dialogo.SelectedPath = Pasta; }
                if (dialogo.ShowDialog(this) == DialogResult.OK) { AplicarPastaEscolhida(dialogo.SelectedPath); }
            }
        }

        private void AoClicarGerar()
        {
            // While generating, the main button acts as Cancelar. It raises CancelarPedido and
            // resets the dialog at once, without waiting for the generator to confirm.
            if (estado == EstadoRelatorio.Gerando)
            {
                if (CancelarPedido != null) { CancelarPedido(this, EventArgs.Empty); }
                Reiniciar();
                return;
            }
            // Without a folder, no request goes out. The dialog shows the Falha state with the
            // hint instead.
            if (Pasta.Length == 0)
            {
                MostrarFalha("Escolha a pasta onde o relatório será gravado.");
                return;
            }
            // The dialog enters Gerando (controls locked, button reading Cancelar) before the
            // event fires. If a handler calls MostrarFalha or MostrarConcluido synchronously, that
            // later state wins.
            MostrarProgresso(0, "Iniciando…");
            if (GerarPedido != null) { GerarPedido(this, new GerarRelatorioEventArgs(Periodo, IpsCompletos, Pasta)); }
        }

        private void PedirAbrir(string caminho, bool selecionar)
        {
            // An empty path raises nothing. This covers the Pasta button when neither pdf nor html
            // is set.
            if (caminho.Length > 0 && AbrirPedido != null) { AbrirPedido(this, new AbrirRelatorioEventArgs(caminho, selecionar)); }
        }

        // ----- O que o gerador manda -----

        public void MostrarProgresso(int percentual, string texto)
        {
            // The value is clamped to 0..100, so 130 shows 100% and -5 shows 0%.
            pct = Math.Max(0, Math.Min(100, percentual));
            textoEtapa = texto ?? "";
            Barra.Valor = pct;
            // Only the first progress call changes state and runs the full AplicarEstado. Later
            // calls just repaint the state area, which keeps frequent updates cheap.
            if (estado != EstadoRelatorio.Gerando) { estado = EstadoRelatorio.Gerando; AplicarEstado(); } else { Invalidate(AreaEstado); }
        }

        public void MostrarConcluido(string caminhoHtml, string caminhoPdf, string erroPdf)
        {
            html = caminhoHtml ?? "";
            detalhe = erroPdf ?? "";
            // A non-empty erroPdf blanks pdf even when caminhoPdf was given. As a result,
            // PintarEstado shows the amber HTML-only message, and Abrir PDF stays hidden.
            pdf = detalhe.Length > 0 ? "" : (caminhoPdf ?? "");
            mensagem = "";
            estado = EstadoRelatorio.Concluido;
            AplicarEstado();
        }

        public void MostrarFalha(string erro)
        {
            // A null or empty error is replaced with a generic message, so the Falha area is never
            // blank.
            mensagem = string.IsNullOrEmpty(erro) ? "O gerador terminou sem informar o motivo." : erro;
            estado = EstadoRelatorio.Falha;
            AplicarEstado();
        }

        // Volta ao estado Inicial.
        public void Reiniciar()
        {
            estado = EstadoRelatorio.Inicial;
            pct = 0;
            Barra.Valor = 0;
            // All texts and paths are cleared so that a later paint cannot show a stale result or
            // progress stage.
            textoEtapa = mensagem = detalhe = html = pdf = "";
            AplicarEstado();
        }

        // Liga/desliga os controles para cada estado e dispõe os botões de abrir; gerando, o foco vai ao Cancelar.
        private void AplicarEstado()
        {
            bool gerando = estado == EstadoRelatorio.Gerando,
                 concluido = estado == EstadoRelatorio.Concluido;
            // Every input is locked during generation; CampoPasta is read-only and needs no
            // toggle.
            Periodos.Enabled = CaixaIps.Enabled = BotaoAlterarPasta.Enabled = CaixaAbrir.Enabled = !gerando;
            BotaoGerar.Text = gerando ? "Cancelar" : "Gerar";
            BotaoGerar.Estilo = gerando ? EstiloBotao.Neutro : EstiloBotao.Primario;
            Dicas.SetToolTip(BotaoGerar, gerando ? "Interrompe a geração do relatório" : "Gerar o relatório (Enter)");
            Barra.Visible = gerando;

            // Botões de abrir: só os caminhos que vieram no resultado
            bool[] viram = { concluido && pdf.Length > 0, concluido && html.Length > 0, concluido && (pdf.Length > 0 || html.Length > 0) };
            // This array lines up with viram by index: PDF when there is a pdf path, HTML when
            // there is an html path, and the folder when either exists. Visible buttons flow left
            // to right along the bottom of the state area at their preferred widths with an 8 gap,
            // and hidden ones take no room. With html only, Abrir HTML starts at area.X and Abrir
            // pasta follows right after it.
            Botao[] botoes = { BotaoAbrirPdf, BotaoAbrirHtml, BotaoAbrirPasta };
            Rectangle area = AreaEstado;
            int x = area.X, y = AreaEstado.Bottom - Tema.D(32f);
            for (int i = 0; i < botoes.Length; i++)
            {
                Botao botao = botoes[i];
                botao.Visible = viram[i];
                if (!viram[i]) { continue; }
                int largura = botao.LarguraPreferida();
                botao.SetBounds(x, y, largura, Tema.D(32f));
                x += largura + Tema.D(8f);
            }

            // Focus is moved only once the handle exists. The constructor runs AplicarEstado
            // before the window is created.
            if (gerando && IsHandleCreated) { BotaoGerar.Focus(); }
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // Dicas is not added to Controls, so the form does not dispose it automatically and it
            // is released here.
            if (disposing) { Dicas.Dispose(); }
            base.Dispose(disposing);
        }

        // ----- Barra de título escura -----

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The native call is wrapped so that a missing dwmapi library or entry point leaves
            // the default title bar instead of failing window creation.
            try { int escuro = 1; Nativo.DwmSetWindowAttribute(Handle, 20, ref escuro, sizeof(int)); }
            catch (DllNotFoundException) { /* dwmapi ausente */ }
            catch (EntryPointNotFoundException) { /* sistema antigo */ }
        }

        // Esc fecha; Enter com o foco fora de um botão age como o aceitar do diálogo (Gerar/Cancelar). Gerando, não fecha.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyPreview is on, so the form sees keys before its controls. Esc is always consumed,
            // but during generation it does not close the form, so the run cannot be abandoned
            // that way.
            if (e.KeyCode == Keys.Escape) { e.Handled = true; if (estado != EstadoRelatorio.Gerando) { Close(); } return; }
            // When a Botao has focus, Enter is left to that button's own click. Anywhere else,
            // Enter works like the main button, and SuppressKeyPress stops the key from reaching
            // the focused control.
            if (e.KeyCode == Keys.Return && !(ActiveControl is Botao)) { e.Handled = true; e.SuppressKeyPress = true; AoClicarGerar(); return; }
            base.OnKeyDown(e);
        }

        // ----- Pintura -----

        // Um parágrafo centrado verticalmente na área.
        private static void ParagrafoCentrado(Graphics g, string texto, Font fonte, Rectangle area, Color cor)
        {
            // The height is capped at the area height so the offset never goes negative. A 24-high
            // text in a 40-high area starts 8 below its top.
            int altura = Math.Min(area.Height, Desenho.AlturaParagrafo(texto, fonte, area.Width));
            Desenho.Texto(g, texto, fonte, new Rectangle(area.X, area.Y + (area.Height - altura) / 2, area.Width, altura), cor,
                          TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        }

        private void PintarEstado(Graphics g)
        {
            Rectangle area = AreaEstado;
            // recuo is the text indent to the right of the 18-unit icon.
            int recuo = Tema.D(26f), icone = Tema.D(18f);
            switch (estado)
            {
                case EstadoRelatorio.Gerando:
                    int y = area.Y + Tema.D(22f), larguraPct = Tema.D(46f);
                    // The stage text leaves larguraPct on the right for the percentage. Math.Max
                    // stops a negative width on a narrow area.
                    Desenho.Texto(g, textoEtapa, Tema.Sans(9f), new Rectangle(area.X, y, Math.Max(0, area.Width - larguraPct), Tema.D(20f)), Tema.TextoSecundario);
                    Desenho.Texto(g, pct.ToString(CultureInfo.InvariantCulture) + "%", Tema.Mono(8.25f), new Rectangle(area.Right - larguraPct, y, larguraPct, Tema.D(20f)), Tema.TextoPrimario,
                                  TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
                    break;

                case EstadoRelatorio.Concluido:
                    // htmlSo is true whenever pdf is empty, including when MostrarConcluido
                    // blanked it because of a PDF error.
                    bool htmlSo = pdf.Length == 0;
                    Color cor = htmlSo ? Tema.Ambar : Tema.Verde;
                    Desenho.Glifo(g, htmlSo ? "\uE7BA" : "\uE73E", Tema.Icones(10.5f), new RectangleF(area.X, area.Y, icone, icone), cor);
                    Desenho.Texto(g, htmlSo ? "O HTML ficou pronto, mas o PDF não foi gerado" : "Relatório gerado", Tema.SansSemi(10f), new Rectangle(area.X + recuo, area.Y - Tema.D(1f), area.Width - recuo, Tema.D(20f)), cor);
                    if (htmlSo)
                    {
                        // detalhe holds the erroPdf text from MostrarConcluido; a fixed sentence
                        // is used when it is empty.
                        string caminho = detalhe.Length > 0 ? detalhe : "O PDF não foi gerado.";
                        Desenho.Texto(g, caminho, Tema.Sans(8.25f), new Rectangle(area.X + recuo, area.Y + Tema.D(22f), area.Width - recuo, Tema.D(30f)), Tema.TextoSecundario,
                                      TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
                    }
                    break;

                case EstadoRelatorio.Falha:
                    Desenho.Glifo(g, "\uE7BA", Tema.Icones(10.5f), new RectangleF(area.X, area.Y, icone, icone), Tema.Vermelho);
                    Desenho.Texto(g, "Não foi possível gerar o relatório", Tema.SansSemi(10f), new Rectangle(area.X + recuo, area.Y - Tema.D(1f), area.Width - recuo, Tema.D(20f)), Tema.Vermelho);
                    Desenho.Texto(g, mensagem, Tema.Sans(9f), new Rectangle(area.X + recuo, area.Y + Tema.D(24f), area.Width - recuo, Tema.D(60f)), Tema.Vermelho,
                                  TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Desenho.Preparar(g);
            // The whole client area is cleared every time, because everything except the child
            // controls is painted here.
            g.Clear(BackColor);

            int m = Margem, largura = ClientSize.Width;

            // cabeçalho: o ícone, o título e o subtítulo
            Rectangle tile = new Rectangle(m, (AlturaCabecalho - Tema.D(36f)) / 2, Tema.D(36f), Tema.D(36f));
            Desenho.Preencher(g, tile, Tema.F(10f), Tema.Tinta(Tema.Verde, 0.14f));
            Desenho.Contornar(g, tile, Tema.F(10f), Tema.Tinta(Tema.Verde, 0.45f), 1f);
            Desenho.Glifo(g, "\uE9F9", Tema.Icones(14f), tile, Tema.Verde);
            int xTitulo = tile.Right + Tema.D(12f);
            Desenho.Texto(g, "Relatório de rede", Tema.SansSemi(12.5f), new Rectangle(xTitulo, Tema.D(10f), largura - xTitulo - m, Tema.D(24f)), Tema.TextoPrimario);
            Desenho.Texto(g, "Tráfego, programas, destinos e eventos em PDF e HTML", Tema.Sans(8.25f), new Rectangle(xTitulo, Tema.D(34f), largura - xTitulo - m, Tema.D(16f)), Tema.TextoSecundario);
            // A one-pixel divider on the last row of the header band.
            Desenho.Traco(g, Tema.Borda, 0, AlturaCabecalho - 1, largura);

            // os rótulos dos três grupos
            Font mono = Tema.Mono(7.5f);
            int altRotulo = Tema.D(14f);
            Desenho.Texto(g, "PERÍODO", mono, new Rectangle(m, YRotuloPeriodo, LarguraUtil, altRotulo), Tema.TextoSecundario);
            Desenho.Texto(g, "ENDEREÇOS IP", mono, new Rectangle(m, YRotuloIps, LarguraUtil, altRotulo), Tema.TextoSecundario);
            Desenho.Texto(g, "PASTA DE SAÍDA", mono, new Rectangle(m, YRotuloPasta, LarguraUtil, altRotulo), Tema.TextoSecundario);

            // o aviso, quando os IPs completos entram no relatório
            if (CaixaIps.Marcada)
            {
                // The warning is drawn only while CaixaIps is checked. The constructor's
                // MarcadaMudou handler invalidates AreaAviso so the warning appears or disappears.
                Rectangle aviso = AreaAviso;
                Desenho.Preencher(g, aviso, Tema.F(8f), Tema.Tinta(Tema.Ambar, 0.10f));
                Desenho.Contornar(g, aviso, Tema.F(8f), Tema.Tinta(Tema.Ambar, 0.45f), 1f);
                int tamanhoIcone = Tema.D(16f), recuo = Tema.D(10f);
                Desenho.Glifo(g, "\uE7BA", Tema.Icones(9f), new RectangleF(aviso.X + recuo, aviso.Y + recuo, tamanhoIcone, tamanhoIcone), Tema.Ambar);
                int xTexto = aviso.X + recuo + tamanhoIcone + Tema.D(8f);
                ParagrafoCentrado(g, AvisoIps, Tema.Sans(8.25f), new Rectangle(xTexto, aviso.Y + Tema.D(4f), aviso.Right - xTexto - recuo, aviso.Height - Tema.D(8f)), Tema.Ambar);
            }

            PintarEstado(g);

            // rodapé: a nota à esquerda do botão Gerar
            Desenho.Traco(g, Tema.Borda, 0, YRodape, largura);
            // The note ends 16 units before the Gerar button. Math.Max keeps its width at zero or
            // more if the button reaches the margin.
            int xNota = m, larguraNota = BotaoGerar.Left - Tema.D(16f) - xNota;
            ParagrafoCentrado(g, NotaRodape, Tema.Sans(8f), new Rectangle(xNota, YRodape, Math.Max(0, larguraNota), AlturaRodape), Tema.TextoMudo);
        }
    }
}
