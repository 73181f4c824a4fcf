/*
 * Shows a sensor history (`HistoricoSonda`) in a fixed-size window: a chart strip on top, a list
 * below it, and a footer with a sound checkbox and an acknowledge-all button. The constructor
 * wires both views to the same history, subscribes to its `Mudou` event and starts a repaint
 * timer. `Desassinar` removes that subscription and stops the timer; it is reached from both
 * `OnFormClosed` and `Dispose`. Positions are computed by hand in `OnLayout`, and `OnPaint` draws
 * only the background and the footer divider.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace SellaTro
{
    public class JanelaSonda : Form
    {
        public const int MinutosRelogio = 1;
        public readonly GraficoSonda Grafico = new GraficoSonda();
        public readonly ListaSonda Lista = new ListaSonda();
        public readonly Botao BotaoReconhecer = new Botao();
        public readonly Caixa CaixaSom = new Caixa();
        public readonly DicaEscura Dicas = new DicaEscura();
        private readonly HistoricoSonda historico;
        private readonly Timer relogio = new Timer();
        /// <summary>
        /// True while the `Mudou` handler is attached, so `Desassinar` detaches and stops the timer
        /// at most once even though close and dispose both call it.
        /// </summary>
        private bool assinado;
        public event EventHandler ReconhecerPedido;
        public event EventHandler SomMudou;
        public JanelaSonda(HistoricoSonda historico)
        {
            // Every handler, `Atualizar` and the button click read the history, so a null history
            // is refused up front.
            if (historico == null) throw new ArgumentNullException("historico");
            this.historico = historico;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Tema.Fundo;
            ForeColor = Tema.TextoPrimario;
            Font = Tema.Sans(9f);
            Text = "Sonda — alertas";
            ClientSize = new Size(Tema.D(680f), Tema.D(540f));
            MinimumSize = new Size(Tema.D(520f), Tema.D(420f));
            BotaoReconhecer.Text = "Reconhecer todos";
            BotaoReconhecer.Glifo = "\uE73E";
            BotaoReconhecer.Raio = 8f;
            BotaoReconhecer.Click += delegate
            {
                // The history is acknowledged before `ReconhecerPedido` is raised, so subscribers
                // already see zero pending alerts.
                historico.ReconhecerTodos();
                if (ReconhecerPedido != null) ReconhecerPedido(this, EventArgs.Empty);
            };
            CaixaSom.Text = "Som em alerta crítico";
            CaixaSom.Marcada = true;
            CaixaSom.MarcadaMudou += delegate { if (SomMudou != null) SomMudou(this, EventArgs.Empty); };
            Dicas.SetToolTip(CaixaSom, "Toca o aviso do Windows enquanto houver alerta crítico não reconhecido, repetindo a cada minuto.");
            Dicas.SetToolTip(BotaoReconhecer, "Marca todos os alertas como vistos: o selo some e o som para.");
            Grafico.Historico = historico;
            Lista.Historico = historico;
            Controls.AddRange(new Control[] { Grafico, Lista, CaixaSom, BotaoReconhecer });
            // The history's event holds a delegate to this form; `Desassinar` removes it so a
            // closed form is not kept alive or updated.
            historico.Mudou += AoMudar;
            assinado = true;
            relogio.Interval = 60000;
            // Each tick only invalidates the chart and the list and reloads nothing, so the views
            // are redrawn every 60000 ms from the same history.
            relogio.Tick += delegate
            {
                if (IsDisposed) return;
                Grafico.Invalidate();
                Lista.Invalidate();
            };
            relogio.Start();
            // Run once here so the button's enabled state matches the history before the first
            // `Mudou` arrives.
            Atualizar();
        }
        public bool SomLigado { get { return CaixaSom.Marcada; } set { CaixaSom.Marcada = value; } }
        private int AlturaRodape { get { return Tema.D(60f); } }
        private int Margem { get { return Tema.D(16f); } }
        private void AoMudar(object origem, EventArgs e)
        {
            if (IsDisposed) return;
            Atualizar();
        }
        public void Atualizar()
        {
            Grafico.Invalidate();
            Lista.Atualizar();
            // The button is enabled only while `Pendentes` is above zero.
            BotaoReconhecer.Enabled = historico.Pendentes > 0;
        }
        private void Desassinar()
        {
            if (!assinado) return;
            historico.Mudou -= AoMudar;
            assinado = false;
            relogio.Stop();
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Desassinar();
            base.OnFormClosed(e);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Desassinar();
                relogio.Dispose();
                Dicas.Dispose();
            }
            base.Dispose(disposing);
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // If the native library or entry point is missing, the window keeps its default frame;
            // any other exception still propagates.
            try
            {
                int ligado = 1;
                Nativo.DwmSetWindowAttribute(Handle, 20, ref ligado, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // `KeyPreview` is set in the constructor, so Escape reaches the form even while a
            // child such as the list has focus.
            if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); return; }
            base.OnKeyDown(e);
        }
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // `rodape` is the y where the footer band of height `AlturaRodape` begins; everything
            // above it belongs to the chart and the list.
            int m = Margem, largura = ClientSize.Width, rodape = ClientSize.Height - AlturaRodape;
            Grafico.SetBounds(m, m, Math.Max(0, largura - 2 * m), Tema.D(140f));
            int y = Grafico.Bottom + Tema.D(12f);
            // The list fills from `Tema.D(12f)` below the chart to `Tema.D(8f)` above the footer,
            // and widths and heights are clamped to 0 when the window is too small.
            Lista.SetBounds(m, y, Math.Max(0, largura - 2 * m), Math.Max(0, rodape - y - Tema.D(8f)));
            int h = Tema.D(34f), l = BotaoReconhecer.LarguraPreferida();
            // The button is right-aligned and the checkbox left-aligned; both are centred
            // vertically in the footer by `(AlturaRodape - h) / 2`.
            BotaoReconhecer.SetBounds(largura - m - l, rodape + (AlturaRodape - h) / 2, l, h);
            int a = Tema.D(24f);
            CaixaSom.SetBounds(m, rodape + (AlturaRodape - a) / 2, CaixaSom.LarguraPreferida(), a);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Desenho.Preparar(g);
            g.Clear(BackColor);
            // A one-line divider at the top of the footer separates it from the list.
            Desenho.Traco(g, Tema.Borda, 0, ClientSize.Height - AlturaRodape, ClientSize.Width);
        }
    }
}
