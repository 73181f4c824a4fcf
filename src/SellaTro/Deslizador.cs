/*
 * A horizontal slider that holds an integer between a minimum and a maximum, snapped to a step.
 * Mouse clicks and drags, the wheel and the arrow, Home and End keys all write through the Valor
 * property. That setter snaps the value with Ajustar, repaints and raises ValorMudou only when the
 * snapped value differs. Click, drag and paint share one track rectangle, so a position and the
 * drawn fill always agree. AjusteConcluido is raised separately, when a drag ends, after a wheel
 * turn or after a key that changed the value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SellaTro {
  // Controle de valor dentro de uma faixa, em passos. Arraste o botão, clique na
  // faixa, gire a roda ou use as setas + Home/End para ajustar; só dispara
  // ValorMudou quando o valor realmente muda.
  public class Deslizador : Elemento {
    /// <summary>
    /// Default range is 0 to 100 with step 1 until DefinirFaixa is called.
    /// </summary>
    private int minimo;
    private int maximo = 100;
    private int valor;
    /// <summary>
    /// Kept at 1 or more by DefinirFaixa, because Ajustar divides by it.
    /// </summary>
    private int passo = 1;
    /// <summary>
    /// True from a left button press until release or loss of capture; OnMouseMove only moves the
    /// value while it is set.
    /// </summary>
    private bool arrastando;
    private bool hover;

    public event EventHandler ValorMudou;
    public event EventHandler AjusteConcluido;

    public Deslizador() {
      SetStyle(ControlStyles.Selectable, true);
      TabStop = true;
      Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Rejects an inverted range but accepts minimo equal to maximo, which leaves a single possible
    /// value.
    /// </summary>
    public void DefinirFaixa(int minimo, int maximo, int passo) {
      if (maximo < minimo) throw new ArgumentOutOfRangeException("maximo");
      this.minimo = minimo;
      this.maximo = maximo;
      this.passo = Math.Max(1, passo);
      // Passing the old value back through the setter snaps it into the new range, and ValorMudou
      // is raised only if that changes it.
      Valor = valor;   // reajusta o valor e avisa se ele mudou
      Invalidate();
    }

    public int Minimo { get { return minimo; } }
    public int Maximo { get { return maximo; } }
    public bool Arrastando { get { return arrastando; } }

    public int Valor {
      get { return valor; }
      set {
        int novo = Ajustar(value);
        if (novo == valor) return;
        valor = novo;
        Invalidate();
        if (ValorMudou != null) ValorMudou(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Clamps into the range, rounds to the nearest step counted from minimo with halves going up,
    /// then clamps again. For example, with range 0 to 10 and step 4, 10 gives 2.5 steps, which
    /// rounds to 3 and gives 12, so the final clamp returns 10.
    /// </summary>
    public int Ajustar(int v) {
      int dentro = Math.Max(minimo, Math.Min(maximo, v));
      int grande = minimo + (int)Math.Round((dentro - minimo) / (double)passo, MidpointRounding.AwayFromZero) * passo;
      return Math.Max(minimo, Math.Min(maximo, grande));
    }

    private RectangleF Trilho {
      get {
        float margem = Tema.F(8);
        // Inset by a margin on both sides and centred vertically. The width never goes below zero,
        // and a zero width disables hit testing and painting.
        return new RectangleF(margem, Height / 2f - Tema.F(2), Math.Max(0, Width - 2 * margem), Tema.F(4));
      }
    }

    // Valor correspondente a uma posição da área (clique e arraste reusam a regra).
    public int ValorNaPosicao(int x) {
      RectangleF r = Trilho;
      if (r.Width <= 0) return valor;
      // The fraction along the track is clamped to 0..1, so drags past either end stop at minimo
      // or maximo.
      double f = Math.Max(0, Math.Min(1, (x - r.X) / r.Width));
      return Ajustar((int)Math.Round(minimo + f * (maximo - minimo)));
    }

    private void Concluir() { if (AjusteConcluido != null) AjusteConcluido(this, EventArgs.Empty); }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnMouseDown(MouseEventArgs e) {
      if (e.Button == MouseButtons.Left) {
        Focus();
        arrastando = true;
        // Capturing the mouse keeps move and up events coming while the pointer leaves the control
        // during a drag.
        Capture = true;
        Valor = ValorNaPosicao(e.X);
      }
      base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      if (arrastando) Valor = ValorNaPosicao(e.X);
      base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      if (arrastando) {
        // The flag is cleared before capture is released, so the resulting OnMouseCaptureChanged
        // sees no drag and does not raise AjusteConcluido a second time.
        arrastando = false;
        Capture = false;
        Invalidate();
        Concluir();
      }
      base.OnMouseUp(e);
    }

    protected override void OnMouseCaptureChanged(EventArgs e) {
      // Covers capture lost without a button release, for example to another window, so the drag
      // still ends and is reported.
      if (arrastando) { arrastando = false; Invalidate(); Concluir(); }
      base.OnMouseCaptureChanged(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e) {
      if (e.Delta != 0) {
        // One step per wheel event in the direction of the delta's sign, whatever its size.
        Valor = valor + Math.Sign(e.Delta) * passo;
        Concluir();
        HandledMouseEventArgs h = e as HandledMouseEventArgs;
        // Marks the event handled so it is not passed on further.
        if (h != null) h.Handled = true;
      }
      base.OnMouseWheel(e);
    }

    /// <summary>
    /// Arrow keys are navigation keys for the form by default. Returning true makes them reach
    /// OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) {
      switch (keyData) {
        case Keys.Left:
        case Keys.Up:
        case Keys.Right:
        case Keys.Down:
          return true;
      }
      return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
      int antes = valor;
      switch (e.KeyCode) {
        case Keys.Left:
        case Keys.Down:
          Valor = valor - passo;
          break;
        case Keys.Up:
        case Keys.Right:
          Valor = valor + passo;
          break;
        case Keys.Home:
          Valor = minimo;
          break;
        case Keys.End:
          Valor = maximo;
          break;
        default:
          base.OnKeyDown(e);
          return;
      }
      e.Handled = true;
      // AjusteConcluido is raised only when the key actually moved the value, for example not on
      // Left when already at minimo.
      if (valor != antes) Concluir();
      base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Fundo(g);
      RectangleF t = Trilho;
      if (t.Width <= 0) return;
      // An empty range draws the knob at the left end instead of dividing by zero.
      float f = maximo > minimo ? (valor - minimo) / (float)(maximo - minimo) : 0;
      float atual = t.X + f * t.Width;
      float cy = t.Y + t.Height / 2f;
      Desenho.Preencher(g, t, t.Height / 2f, Tema.BordaInterna);
      if (atual > t.X) Desenho.Preencher(g, new RectangleF(t.X, t.Y, atual - t.X, t.Height), t.Height / 2f, Tema.Foco);
      // Botão; com foco de teclado, um anel translúcido em volta.
      float raio = Tema.F(arrastando || hover ? 7.5f : 6.5f);
      // Three concentric dots make up the knob: an optional translucent focus ring, the coloured
      // disc, and a smaller inner dot.
      if (Focused && ShowFocusCues) Desenho.Ponto(g, atual, cy, raio + Tema.F(3.5f), Tema.Tinta(Tema.Foco, 0.35f));
      Desenho.Ponto(g, atual, cy, raio, Tema.Foco);
      Desenho.Ponto(g, atual, cy, raio - Tema.F(2.5f), Tema.TextoPrimario);
    }
  }
}
