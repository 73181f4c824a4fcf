/*
 * Drives a form's opacity from a transparency percentage. With the highlight on, the form goes to
 * full opacity while the mouse is over it, unless the user is adjusting the value. A 30 ms timer,
 * running only while the form is visible, calls Aplicar, which moves Opacity 30% toward the target
 * each tick. MarcarPrevia holds the chosen transparency for 1.2 s, and EmAjuste lets the caller
 * hold it for longer.
 */
using System;
using System.Windows.Forms;

namespace SellaTro {
    // Transparência da janela principal: a opacidade segue o valor ajustado e,
    // com o realce ligado, fica cheia enquanto o mouse está sobre a janela.
    public class RealceOpacidade : IDisposable {
        public const int TransparenciaMaxima = 75;
        public const int PassoTransparencia = 5;
        public const double OpacidadeCheia = 0.999;
        public const int PreviaAjusteMs = 1200;
        private const int IntervaloMs = 30;
        private const double Suavizacao = 0.3;
        private const double DiferencaMinima = 0.01;

        private readonly Form janela;
        private int transparencia;
        public Func<bool> EmAjuste;
        private readonly Timer timer = new Timer();
        private bool realcar = true;
        private DateTime previaAte = DateTime.MinValue;

        public RealceOpacidade(Form janela) {
            if (janela == null) {
                throw new ArgumentNullException("janela");
            }
            this.janela = janela;
            // Without AllowTransparency, changes to Opacity have no effect on the form.
            janela.AllowTransparency = true;
            timer.Interval = IntervaloMs;
            timer.Tick += delegate { Aplicar(false); };
            // On show, the form jumps straight to its target and starts polling the mouse. On
            // hide, polling stops.
            janela.VisibleChanged += delegate {
                if (janela.Visible) {
                    Aplicar(true);
                    timer.Start();
                } else {
                    timer.Stop();
                }
            };
        }

        public int Transparencia {
            get { return transparencia; }
            // The value is normalized by Ajustar before use.
            set { transparencia = Ajustar(value); Aplicar(false); }
        }

        public bool Realcar {
            get { return realcar; }
            set { realcar = value; Aplicar(false); }
        }

        // Durante o ajuste, a janela mostra a transparência escolhida mesmo com o mouse em cima.
        public void MarcarPrevia() {
            previaAte = DateTime.UtcNow.AddMilliseconds(PreviaAjusteMs);
            Aplicar(false);
        }

        /// <summary>
        /// This only clears the deadline; the next timer tick applies the new target.
        /// </summary>
        public void CancelarPrevia() {
            previaAte = DateTime.MinValue;
        }

        public static int Ajustar(int valor) {
            // The value is clamped to 0..75 and then rounded to a multiple of 5. For example, 42 →
            // 8.4 → 40, 43 → 8.6 → 45, 100 → 75, and −3 → 0.
            int limitado = Math.Max(0, Math.Min(TransparenciaMaxima, valor));
            return (int)Math.Round(limitado / (double)PassoTransparencia, MidpointRounding.AwayFromZero) * PassoTransparencia;
        }

        public static double OpacidadeAlvo(int transparencia, bool realcar, bool mouseEmCima, bool ajustando) {
            // At 0% the form is fully opaque. Otherwise, for example, 30 gives 0.7, and the cap
            // keeps the minimum at 0.25.
            if (transparencia <= 0) {
                return 1d;
            }
            if (realcar && mouseEmCima && !ajustando) {
                return OpacidadeCheia;
            }
            return 1d - Math.Min(transparencia, TransparenciaMaxima) / 100d;
        }

        public void Aplicar(bool imediato) {
            if (janela.IsDisposed) {
                return;
            }
            // The window's screen bounds are compared with the screen cursor position.
            bool mouseEmCima = janela.Visible && janela.Bounds.Contains(Cursor.Position);
            bool ajustando = DateTime.UtcNow < previaAte || (EmAjuste != null && EmAjuste());
            double alvo = OpacidadeAlvo(transparencia, realcar, mouseEmCima, ajustando);
            double atual = janela.Opacity;
            // The opacity snaps when asked, when hidden, or when within 0.01 of the target.
            // Otherwise it eases: from 0.7 toward 0.999, one step gives 0.7 + 0.299·0.3 ≈ 0.79.
            if (imediato || !janela.Visible || Math.Abs(alvo - atual) < DiferencaMinima) {
                if (atual != alvo) {
                    janela.Opacity = alvo;
                }
                return;
            }
            janela.Opacity = atual + (alvo - atual) * Suavizacao;
        }

        public void Dispose() {
            timer.Stop();
            timer.Dispose();
        }
    }
}
