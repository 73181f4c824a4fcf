using System;
using System.Drawing;
using System.Windows.Forms;

namespace SellaTro
{
    // O pedido de geração: período, IPs completos e pasta de saída.
    public class GerarRelatorioEventArgs : EventArgs
    {
        private readonly string periodo;
        private readonly string pasta;
        private readonly bool ipsCompletos;

        public GerarRelatorioEventArgs(string periodo, bool ipsCompletos, string pasta)
        {
            // Null becomes "", so readers can test Length without a null check.
            this.periodo = periodo ?? "";
            this.ipsCompletos = ipsCompletos;
            this.pasta = pasta ?? "";
        }

        // O período pedido (uma das chaves de ChavesPeriodo).
        public string Periodo { get { return periodo; } }

        // Se os IPs entram completos no relatório.
        public bool IpsCompletos { get { return ipsCompletos; } }

        // A pasta de saída escolhida.
        public string Pasta { get { return pasta; } }
    }

    // Um pedido de abrir um arquivo do relatório gerado.
    public class AbrirRelatorioEventArgs : EventArgs
    {
        private readonly string caminho;
        private readonly bool selecionar;

        public AbrirRelatorioEventArgs(string caminho, bool selecionar)
        {
            // Null becomes "", as in GerarRelatorioEventArgs.
            this.caminho = caminho ?? "";
            this.selecionar = selecionar;
        }

        // O caminho do PDF ou do HTML.
        public string Caminho { get { return caminho; } }

        // true: o arquivo é selecionado na própria pasta (o botão Pasta); false: ele é aberto.
        public bool Selecionar { get { return selecionar; } }
    }

    // A barra de progresso do gerador, de 0 a 100.
    public class BarraProgresso : Elemento
    {
        private int valor;

        // De 0 a 100, o que o gerador manda.
        public int Valor
        {
            get { return valor; }
            // Clamps to 0..100 and skips the repaint when the clamped value is unchanged, so the
            // generator can send out-of-range or repeated values.
            set { int v = Math.Max(0, Math.Min(100, value)); if (v == valor) { return; } valor = v; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fundo(g);
            // A radius of half the height gives both bars fully rounded ends.
            float raio = Height / 2f;
            Desenho.Preencher(g, new RectangleF(0f, 0f, Width, Height), raio, Tema.Borda);
            // At 0 only the track is painted.
            if (valor <= 0) { return; }
            // The fill is never narrower than its height, so the rounded ends still fit. With
            // Width 200, Height 8 and 2%, the width of 4 becomes 8.
            float largura = Math.Max((float)Height, Width * valor / 100f);
            Desenho.Preencher(g, new RectangleF(0f, 0f, largura, Height), raio, Tema.VerdeForte);
        }
    }

    // O campo somente-leitura que mostra a pasta de relatórios escolhida.
    public class CampoCaminho : Elemento
    {
        private string caminho = "";

        public string Caminho { get { return caminho; } set { caminho = value ?? ""; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fundo(g);
            PintarCartao(g, Tema.CartaoInterno, Tema.BordaInterna, 8f);

            int tamanhoIcone = Tema.D(16f), recuo = Tema.D(10f);
            Desenho.Glifo(g, "\uE8B7", Tema.Icones(9.75f),
                          new RectangleF(recuo, (Height - tamanhoIcone) / 2f, tamanhoIcone, tamanhoIcone), Tema.TextoSecundario);
            int xTexto = recuo + tamanhoIcone + Tema.D(8f);
            // PathEllipsis shortens the middle of a long path and keeps its ends. NoPrefix shows
            // '&' literally instead of as a mnemonic.
            TextFormatFlags formato = TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // The width is floored at 0 so a very narrow field never yields a negative rectangle.
            Desenho.Texto(g, caminho, Tema.Sans(9f), new Rectangle(xTexto, 0, Math.Max(0, Width - xTexto - Tema.D(10f)), Height), Tema.TextoPrimario, formato);
        }
    }

    // O diálogo "Relatório de rede".
    public partial class JanelaRelatorio : Form
    {
        /// <summary>
        /// Index into both ChavesPeriodo and rotulosPeriodo, which must stay in the same order; 1
        /// is "7d", shown as "7 dias".
        /// </summary>
        public const int PeriodoPadrao = 1;

        // As chaves dos períodos.
        public static readonly string[] ChavesPeriodo = { "24h", "7d", "30d", "tudo" };

        // Os rótulos das abas de período.
        private static readonly string[] rotulosPeriodo = { "24 h", "7 dias", "30 dias", "Tudo" };

        // O aviso mostrado quando os IPs completos entram no relatório.
        public const string AvisoIps = "O PDF e o HTML não são cifrados. Quem tiver o arquivo verá os IPs completos.";

        // A nota do rodapé.
        public const string NotaRodape = "O relatório usa o histórico gravado no período; sem histórico, só eventos e redes.";

        // ----- Eventos -----

        // Gerar foi pedido com o período, os IPs completos e a pasta.
        public event EventHandler<GerarRelatorioEventArgs> GerarPedido;

        // Cancelar foi pedido durante a geração.
        public event EventHandler CancelarPedido;

        // "Abrir PDF"/"Abrir HTML"/"Abrir pasta".
        public event EventHandler<AbrirRelatorioEventArgs> AbrirPedido;

        // "Abrir ao concluir" ou a pasta mudou pelo usuário.
        public event EventHandler PreferenciaMudou;

        // ----- Controles -----

        public readonly Abas Periodos = new Abas();
        public readonly Caixa CaixaIps = new Caixa();
        public readonly CampoCaminho CampoPasta = new CampoCaminho();
        public readonly Botao BotaoAlterarPasta = new Botao();
        public readonly Caixa CaixaAbrir = new Caixa();
        public readonly BarraProgresso Barra = new BarraProgresso();
        public readonly Botao BotaoAbrirPdf = new Botao();
        public readonly Botao BotaoAbrirHtml = new Botao();
        public readonly Botao BotaoAbrirPasta = new Botao();
        public readonly Botao BotaoGerar = new Botao();
        public readonly DicaEscura Dicas = new DicaEscura();

        // ----- Estado -----

        private EstadoRelatorio estado;
        private string textoEtapa = "";
        private int pct;
        private string mensagem = "";
        private string detalhe = "";
        private string html = "";
        private string pdf = "";
        private bool silenciar;               // cala o PreferenciaMudou quando AbrirAoConcluir muda por código

        public JanelaRelatorio()
        {
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            KeyPreview = true;
            // Automatic scaling is off; sizes in this form are passed through Tema.D instead.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;

            BackColor = Tema.Fundo;
            ForeColor = Tema.TextoPrimario;
            Font = Tema.Sans(9f);
            Text = "Relatório de rede";
            ClientSize = new Size(Tema.D(460f), Tema.D(462f));

            // Tab i carries the label of ChavesPeriodo[i], so the selected index maps directly to
            // its key.
            for (int i = 0; i < rotulosPeriodo.Length; i++) { Periodos.Definir(i, rotulosPeriodo[i], Tema.TextoSecundario); }
            Periodos.Selecionada = PeriodoPadrao;
            Dicas.SetToolTip(Periodos, "Quanto do histórico gravado entra no relatório");

            CaixaIps.Text = "Incluir IPs completos";
            CaixaIps.MarcadaMudou += (s, e) => Invalidate(AreaAviso);  // mostra ou esconde o aviso
            Dicas.SetToolTip(CaixaIps, "Desmarcado, os endereços saem mascarados (ex.: 142.250.x.x)");

            Pasta = "";
            BotaoAlterarPasta.Text = "Alterar…";
            BotaoAlterarPasta.Click += (s, e) => EscolherPasta();
            Dicas.SetToolTip(BotaoAlterarPasta, "Escolher outra pasta para gravar o relatório");

            CaixaAbrir.Text = "Abrir ao concluir";
            // This is set before the handler below is attached, so the initial value never raises
            // PreferenciaMudou.
            CaixaAbrir.Marcada = true;
            CaixaAbrir.MarcadaMudou += (s, e) => { if (!silenciar && PreferenciaMudou != null) { PreferenciaMudou(this, EventArgs.Empty); } };

            BotaoAbrirPdf.Text = "Abrir PDF"; BotaoAbrirPdf.Glifo = "\uE9F9";
            BotaoAbrirHtml.Text = "Abrir HTML"; BotaoAbrirHtml.Glifo = "\uE774";
            BotaoAbrirPasta.Text = "Abrir pasta"; BotaoAbrirPasta.Glifo = "\uE8B7";
            BotaoAbrirPdf.Click += (s, e) => PedirAbrir(pdf, false);
            BotaoAbrirHtml.Click += (s, e) => PedirAbrir(html, false);
            // The file to select in its folder is the PDF when one exists, otherwise the HTML.
            BotaoAbrirPasta.Click += (s, e) => PedirAbrir(pdf.Length > 0 ? pdf : html, true);

            BotaoGerar.Text = "Gerar";
            BotaoGerar.Estilo = EstiloBotao.Primario;
            BotaoGerar.Click += (s, e) => AoClicarGerar();
            Dicas.SetToolTip(BotaoGerar, "Gerar o relatório (Enter)");

            // Tab order runs top to bottom. CampoPasta and Barra get no index here.
            Periodos.TabIndex = 0; CaixaIps.TabIndex = 1; BotaoAlterarPasta.TabIndex = 2; CaixaAbrir.TabIndex = 3;
            BotaoAbrirPdf.TabIndex = 4; BotaoAbrirHtml.TabIndex = 5; BotaoAbrirPasta.TabIndex = 6; BotaoGerar.TabIndex = 7;
            Controls.AddRange(new Control[] { Periodos, CaixaIps, CampoPasta, BotaoAlterarPasta, CaixaAbrir, Barra, BotaoAbrirPdf, BotaoAbrirHtml, BotaoAbrirPasta, BotaoGerar });

            Dispor();
            AplicarEstado();
        }
    }
}
