using System;
using System.Drawing;
using System.Windows.Forms;

namespace SellaTro {
    /// <summary>
    /// Faixa de AJUSTES DO HISTÓRICO. Concentra as escolhas de persistência:
    /// <see cref="Caixa"/> “Gravar o histórico em disco (cifrado)”,
    /// <see cref="Abas"/> de retenção (7 dias / 30 dias / 90 dias / nunca
    /// apagar), o resumo atual do arquivo, o destrutivo
    /// <see cref="Botao"/> “Apagar o histórico agora…”, a localização dos
    /// destinos com atualização da base e uma nota de privacidade.
    ///
    /// Os setters de <see cref="Gravar"/> e <see cref="RetencaoDias"/>
    /// silenciam os eventos de estado, para que a carga de preferências
    /// não se passe por decisão do usuário. O botão Apagar não é
    /// silenciado: é ação do usuário, não estado.
    /// </summary>
    public class AjusteHistorico : Elemento
    {
        /// <summary>Retenção padrão, em dias.</summary>
        public const int RetencaoPadraoDias = 30;

        private const string NotaPrivacidade = "Os endereços ficam só neste computador. Localização: DB-IP.com (CC BY 4.0)";

        /// <summary>
        /// Disparado quando a caixa gravar muda por ação do usuário.
        /// </summary>
        public event EventHandler GravarMudou;

        /// <summary>
        /// Disparado quando a retenção muda por ação do usuário;
        /// <see cref="RetencaoDias"/> já traz o valor convertido
        /// (7/30/90; 0 = nunca apagar).
        /// </summary>
        public event EventHandler RetencaoMudou;

        /// <summary>
        /// O botão “Apagar o histórico agora…” foi clicado; este controle
        /// só emite o pedido.
        /// </summary>
        public event EventHandler ApagarPedido;

        /// <summary>
        /// O usuário pediu para atualizar a base de localização.
        /// </summary>
        public event EventHandler BaseGeoPedida;

        /// <summary>Caixa “Gravar o histórico em disco (cifrado)”.</summary>
        public readonly Caixa CaixaGravar = new Caixa();

        /// <summary>
        /// Abas da retenção: 7/30/90 dias e Nunca.
        /// </summary>
        public readonly Abas AbasRetencao = new Abas();

        /// <summary>
        /// Botão destrutivo “Apagar o histórico agora…”; este controle só
        /// emite o pedido.
        /// </summary>
        public readonly Botao BotaoApagar = new Botao();

        /// <summary>
        /// Botão “Atualizar base”. Este controle apenas emite o pedido ao
        /// clicar.
        /// </summary>
        public readonly Botao BotaoBaseGeo = new Botao();

        private int retencaoDias = RetencaoPadraoDias;
        private string resumo = "";
        private string baseGeo = "";
        /// <summary>
        /// While true, the handlers ignore state changes made by code. Only the Gravar and
        /// RetencaoDias setters set it.
        /// </summary>
        private bool silenciar;

        public AjusteHistorico()
        {
            BackColor = Tema.FundoDica;

            CaixaGravar.BackColor = Tema.FundoDica;
            CaixaGravar.Text = "Gravar o histórico em disco (cifrado)";
            CaixaGravar.MarcadaMudou += (s, e) =>
            {
                if (!silenciar && GravarMudou != null) GravarMudou(this, EventArgs.Empty);
            };

            AbasRetencao.BackColor = Tema.FundoDica;
            // The order must match retencoes {7, 30, 90, 0}. Tab i stands for retencoes[i].
            string[] rotulos = { "7 dias", "30 dias", "90 dias", "Nunca" };
            for (int i = 0; i < rotulos.Length; i++)
                AbasRetencao.Definir(i, rotulos[i], Tema.TextoSecundario);
            // This runs before SelecaoMudou is subscribed, so the initial selection raises no
            // event. The default 30 selects tab 1.
            AbasRetencao.Selecionada = IndiceRetencao(retencaoDias);
            AbasRetencao.SelecaoMudou += (s, e) =>
            {
                if (silenciar) return;
                // Tab index maps to days through retencoes, so the labels above and retencoes must
                // stay in the same order. Example: tab 3 gives 0, meaning never delete.
                retencaoDias = retencoes[AbasRetencao.Selecionada];
                if (RetencaoMudou != null) RetencaoMudou(this, EventArgs.Empty);
            };

            BotaoApagar.BackColor = Tema.FundoDica;
            // Destrutivo leva o sinal de cor Perigo (Botao.Estilo), NÃO uma
            // cor nua.
            BotaoApagar.Text = "Apagar o histórico agora…";
            BotaoApagar.Estilo = EstiloBotao.Perigo;
            BotaoApagar.Click += (s, e) =>
            {
                // This is not gated by silenciar, because the click is always a user action.
                if (ApagarPedido != null) ApagarPedido(this, EventArgs.Empty);
            };

            BotaoBaseGeo.BackColor = Tema.FundoDica;
            BotaoBaseGeo.Text = "Atualizar base";
            BotaoBaseGeo.Click += (s, e) =>
            {
                if (BaseGeoPedida != null) BaseGeoPedida(this, EventArgs.Empty);
            };

            Controls.AddRange(new Control[] {
                CaixaGravar, AbasRetencao, BotaoApagar, BotaoBaseGeo });

            // The height is the note's top plus its wrapped height plus a bottom margin. The wrap
            // width, largura - 2 * Pad, matches the width the note is painted in.
            int largura = Tema.D(340f);
            Size = new Size(largura,
                YNota
                + Desenho.AlturaParagrafo(NotaPrivacidade, Tema.Sans(8f), largura - 2 * Pad)
                + Tema.D(14f));
        }

        private static int Pad { get { return Tema.D(14f); } }

        /// <summary>
        /// This must stay below BotaoBaseGeo, which ends at 254 + 32 = 286, leaving a 10-unit gap.
        /// </summary>
        private static int YNota { get { return Tema.D(296f); } }

        /// <summary>
        /// Retenção ∈ {7, 30, 90, 0 = nunca}; qualquer outro cai em
        /// RetencaoPadraoDias (30).
        /// </summary>
        public static int NormalizarRetencao(int dias)
        {
            // Only exact members of retencoes pass through. For example, 14 becomes 30 while 0
            // stays 0.
            return IndiceRetencao(dias) < 0 ? RetencaoPadraoDias : dias;
        }

        private static readonly int[] retencoes = { 7, 30, 90, 0 };

        private static int IndiceRetencao(int dias)
        {
            for (int i = 0; i < retencoes.Length; i++)
                if (retencoes[i] == dias) return i;
            return -1;
        }

        /// <summary>Estado da Caixa “Gravar o histórico em disco (cifrado)”.</summary>
        public bool Gravar
        {
            get { return CaixaGravar.Marcada; }
            set
            {
                // The try/finally clears the flag even on failure, so later clicks on the box
                // still raise GravarMudou.
                silenciar = true;
                try { CaixaGravar.Marcada = value; }
                finally { silenciar = false; }
            }
        }

        /// <summary>
        /// Valor EM DIAS da retenção (7/30/90; 0 = nunca apagar). Valores
        /// fora de {7,30,90,0} são normalizados para 30 dias
        /// (NormalizarRetencao).
        /// </summary>
        public int RetencaoDias
        {
            get { return retencaoDias; }
            set
            {
                // Normalizing first means IndiceRetencao never returns -1 here. Example: 45 is
                // stored as 30 and selects tab 1.
                retencaoDias = NormalizarRetencao(value);
                // The try/finally clears silenciar even if the setter throws. Otherwise the flag
                // would stay set and swallow every later user change.
                silenciar = true;
                try { AbasRetencao.Selecionada = IndiceRetencao(retencaoDias); }
                finally { silenciar = false; }
            }
        }

        /// <summary>
        /// O resumo do que o arquivo guarda agora. Só legenda — quem
        /// preenche é o dono do controle.
        /// </summary>
        public string Resumo
        {
            get { return resumo; }
            // Null becomes empty so OnPaint never draws null. Invalidate is required because the
            // summary is painted, not hosted in a child control.
            set { resumo = value ?? ""; Invalidate(); }
        }

        public string BaseGeo
        {
            get { return baseGeo; }
            set { baseGeo = value ?? ""; Invalidate(); }
        }

        public string TextoBaseGeo
        {
            get { return BotaoBaseGeo.Text; }
            // Null is stored as empty text on the button.
            set { BotaoBaseGeo.Text = value ?? ""; }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int pad = Pad;
            // The width is clamped at zero so a very narrow control never produces negative
            // widths.
            int larguraZona = Math.Max(0, Width - 2 * pad);

            CaixaGravar.SetBounds(
                pad, Tema.D(36f),
                Math.Min(CaixaGravar.LarguraPreferida(), larguraZona),
                Tema.D(24f));
            // These vertical positions interleave with the painted labels at 62, 92, 198, 210 and
            // 230. Moving one means moving the matching label in OnPaint.
            AbasRetencao.SetBounds(pad, Tema.D(112f), larguraZona, Tema.D(32f));
            BotaoApagar.SetBounds(pad, Tema.D(152f), larguraZona, Tema.D(32f));
            BotaoBaseGeo.SetBounds(pad, Tema.D(254f), larguraZona, Tema.D(32f));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fundo(g);

            int pad = Pad;
            int larguraZona = Math.Max(0, Width - 2 * pad);
            Font eyebrowFonte = Tema.Mono(7.5f);
            Desenho.Texto(g, "HISTÓRICO DO MONITORAMENTO", eyebrowFonte,
                new Rectangle(pad, Tema.D(10f), larguraZona, Tema.D(16f)),
                Tema.TextoSecundario);

            int indentadoX = Tema.D(24f);
            Rectangle resumoRet = new Rectangle(
                pad + indentadoX, Tema.D(62f),
                Math.Max(0, larguraZona - indentadoX),
                Tema.D(18f));
            Desenho.Texto(g, resumo, Tema.Sans(8.25f), resumoRet,
                Tema.TextoMudo);

            Desenho.Texto(g, "Apagar automaticamente após",
                Tema.Sans(9f),
                new Rectangle(pad, Tema.D(92f), larguraZona, Tema.D(18f)),
                Tema.TextoSecundario);

            Desenho.Traco(g, Tema.Borda, pad, Tema.D(198f), Width - pad);

            Desenho.Texto(g, "LOCALIZAÇÃO DOS DESTINOS", eyebrowFonte,
                new Rectangle(pad, Tema.D(210f), larguraZona, Tema.D(16f)),
                Tema.TextoSecundario);
            Desenho.Texto(g, baseGeo, Tema.Sans(9f),
                new Rectangle(pad, Tema.D(230f), larguraZona, Tema.D(20f)),
                Tema.TextoPrimario);

            // The height is clamped at zero. EndEllipsis truncates the note if the control is
            // shorter than the height computed in the constructor, and NoPrefix keeps any '&'
            // literal.
            Desenho.Texto(g, NotaPrivacidade, Tema.Sans(8f),
                new Rectangle(pad, YNota, larguraZona,
                    Math.Max(0, Height - YNota - Tema.D(8f))),
                Tema.TextoMudo,
                TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.TextBoxControl
                | TextFormatFlags.WordBreak
                | TextFormatFlags.PreserveGraphicsClipping
                | TextFormatFlags.NoPadding);
        }
    }
}
