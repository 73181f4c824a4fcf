/*
 * Shows one process's details in a side drawer that slides in from the right edge of its target
 * rectangle. The sections are warnings and signals, identity, parent chain, contacted domains and
 * ports. Abrir resets all item state and starts an eased timer animation toward fully open.
 * Mostrar swaps in the detail record, rejecting records for another key and records whose
 * fingerprint has not changed. Fechar animates out, and Concluir clears the item state once
 * progress reaches zero. Percorrer walks the content in the same order twice: with no Graphics it
 * measures total height and records hit targets, and with one it paints only the scrolled-in
 * slice, while mouse, wheel and key handlers hit-test those targets and move the shared scroll
 * offset topo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SellaTro
{
    /// <summary>
    /// "Qual programa está aqui?" — a gaveta lateral, que entra pela beira direita
    /// e empurra o conteúdo da janela em vez de cobri-lo.
    ///
    /// O desenho é uma folha única rolável: precisa dos tamanhos dos pedaços antes
    /// de pintar, e as medições dos textos (GDI) passam por um cache.
    ///
    /// O layout é calculado sobre a largura final do painel; enquanto ele entra,
    /// o conteúdo é deslocado em vez de ser recalculado.
    /// </summary>
    public class GavetaDetalhes : Elemento
    {
        /// <summary>
        /// Raised only when the close button is clicked; the drawer does not close itself, so a
        /// handler has to call Fechar.
        /// </summary>
        public event EventHandler FecharPedido;

        /// <summary>
        /// Layout width used while no target rectangle has been set, passed through Tema.D in
        /// LarguraFinal.
        /// </summary>
        public const int LarguraLogica = 440;
        /// <summary>
        /// Length of one open or close animation; Quadro divides elapsed stopwatch time by this to
        /// get a 0..1 fraction.
        /// </summary>
        public const int DuracaoMs = 180;
        /// <summary>
        /// Quadro reads the position from the stopwatch rather than counting ticks, so a late tick
        /// does not stretch the animation.
        /// </summary>
        public const int QuadroMs = 15;             // cerca de 60 quadros por segundo
        /// <summary>
        /// Row caps per section; rows past a cap collapse into one "+ n" note so a busy process
        /// does not produce an endless sheet.
        /// </summary>
        public const int MaxDominios = 30;
        public const int MaxEscutas = 24;
        public const int MaxPortasTrafego = 12;
        /// <summary>
        /// Command lines shown while collapsed; above this CampoComando adds the "mostrar tudo"
        /// toggle.
        /// </summary>
        public const int MaxLinhasComando = 4;
        public const int MaxLinhasSinal = 3;
        /// <summary>
        /// Pixels scrolled per wheel notch of 120 delta units, so a Delta of -240 moves topo down
        /// by 96.
        /// </summary>
        public const int PassoRolagem = 48;

        // Há processos que abrem centenas de portas e domínios; cada uma leva vários
        // textos com fonte e largura. Sem teto, o cache de medidas cresceria sem limite.
        public const int LimiteMedidas = 2048;

        /// <summary>
        /// Label for the aggregated row of destinations with traffic but no name; it is drawn
        /// muted, with a grey bar.
        /// </summary>
        public const string TextoSemNome = "Sem nome (DNS seguro ou cache)";

        /// <summary>
        /// Action keys stored in Alvo.Acao and compared with hoverAcao and copiado; an empty key
        /// marks a target that only carries a tooltip.
        /// </summary>
        private const string AcaoFechar = "fechar";
        private const string AcaoCopiarCaminho = "copiar:caminho";
        private const string AcaoCopiarComando = "copiar:comando";
        private const string AcaoComando = "comando";

        /// <summary>
        /// Pixels moved per Up or Down key in OnKeyDown.
        /// </summary>
        private const int PassoSeta = 24;

        /// <summary>
        /// Icon-font glyphs drawn with fIcone through Desenho.Glifo.
        /// </summary>
        private const string GlifoAviso = "\uE946";
        private const string GlifoOk = "\uE73E";
        private const string GlifoCopiar = "\uE8C8";
        private const string GlifoDestaque = "\uE7BA";
        private const string GlifoFechar = "\uE8BB";

        /// <summary>
        /// TextRenderer ignores the Graphics clip and translate transform unless these flags are
        /// set; without them, scrolled text would land at unscrolled positions and spill over the
        /// title bar.
        /// </summary>
        private const TextFormatFlags Preserva =
            TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform;

        /// <summary>
        /// Single-line text with a trailing ellipsis, no ampersand mnemonic handling, vertically
        /// centred and without extra padding.
        /// </summary>
        private const TextFormatFlags Linha =
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        private const TextFormatFlags Direita = Linha | TextFormatFlags.Right;

        private const TextFormatFlags Centro = Linha | TextFormatFlags.HorizontalCenter;

        /// <summary>
        /// Word-wrapped text for notes, chips and the command box; EndEllipsis cuts what overflows
        /// the given height.
        /// </summary>
        private const TextFormatFlags Quebra =
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl |
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        /// <summary>
        /// PathEllipsis trims the middle of the path instead of its end, so the file name stays
        /// visible.
        /// </summary>
        private const TextFormatFlags LinhaCaminho =
            TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        // SPI_GETCLIENTAREAANIMATION: respeitar a configuração do Windows.
        private const int SpiGetClientAreaAnimation = 0x1042;

        /// <summary>
        /// Reads the client-area animation setting; LerMenosAnimacao catches the loader exceptions
        /// raised when the entry point or DLL is absent.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint acao, uint parametro, ref int valor, uint flags);

        /// <summary>true quando o Windows pede para reduzir animações. Se não souber, anima.</summary>
        private static bool LerMenosAnimacao()
        {
            // Either turned-off UI effects or turned-off minimize/restore animation counts as
            // reduced motion before the specific setting is queried.
            try
            {
                if (!SystemInformation.UIEffectsEnabled || !SystemInformation.IsMinimizeRestoreAnimationEnabled)
                    return true;

                // When the call returns false, control falls through to the final return false, so
                // the drawer animates.
                int valor = 1;
                if (SystemParametersInfo(SpiGetClientAreaAnimation, 0, ref valor, 0))
                    return valor == 0;
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch (DllNotFoundException)
            {
            }
            return false;
        }

        /// <summary>
        /// Wraps the injectable SistemaPedeMenosAnimacao, so an exception from a test fake or from
        /// the system query still means animate.
        /// </summary>
        private static bool DeveAnimar()
        {
            try
            {
                return !SistemaPedeMenosAnimacao();
            }
            catch (Exception)
            {
                // Indicador de movimento nunca pode tirar a gaveta da tela.
                return true;
            }
        }

        /// <summary>Pedido de redução de movimento. Teste injeta um falso aqui.</summary>
        public static Func<bool> SistemaPedeMenosAnimacao = LerMenosAnimacao;

        // ------------------------------------------------------------------ estado

        private static readonly Color FundoGaveta = Tema.CartaoInterno;

        // Os tamanhos mudam a cada troca de processo (nomes, caminhos, números). Se cada
        // tamanho novo ficar para sempre, o processo cresce a cada item aberto e nunca
        // mais encolhe. Com um teto, a pior coisa é um texto medido duas vezes.
        private readonly Font fNome = Tema.SansSemi(11f);
        /// <summary>
        /// Fonts are created once per drawer and shared by both walk passes; measurement keys
        /// include font size and name, so one text in two fonts takes two cache entries.
        /// </summary>
        private readonly Font fSub = Tema.Sans(8.5f);
        private readonly Font fRotulo = Tema.Mono(7.5f);
        private readonly Font fLegenda = Tema.Sans(8.25f);
        private readonly Font fValor = Tema.Sans(9f);
        private readonly Font fSemi = Tema.SansSemi(9f);
        private readonly Font fMono = Tema.Mono(8.25f);
        private readonly Font fMonoPeq = Tema.Mono(8f);
        private readonly Font fChip = Tema.Sans(8.75f);
        private readonly Font fTag = Tema.MonoSemi(7f);
        private readonly Font fPeq = Tema.Sans(7.75f);
        private readonly Font fAvatar = Tema.SansSemi(12f);
        private readonly Font fIcone = Tema.Icones(9f);

        /// <summary>
        /// Ticks every QuadroMs while an animation runs; Animando reports whether it is enabled.
        /// </summary>
        private readonly Timer relogio = new Timer();
        /// <summary>
        /// Elapsed time since Animar started the current animation, read by Quadro.
        /// </summary>
        private readonly Stopwatch cronometro = new Stopwatch();
        /// <summary>
        /// Tooltip for truncated names and paths, the copy buttons and the close button.
        /// </summary>
        private readonly DicaEscura dica = new DicaEscura();
        /// <summary>
        /// Hit targets in content coordinates (unshifted, unscrolled), cleared and rebuilt by every
        /// measuring pass.
        /// </summary>
        private readonly List<Alvo> alvos = new List<Alvo>();
        /// <summary>
        /// Cache from ChaveMedida keys to measured pixels, shared by widths and heights. It is
        /// cleared whole when it reaches LimiteMedidas and when the drawer finishes closing.
        /// </summary>
        private readonly Dictionary<string, int> medidas = new Dictionary<string, int>();

        /// <summary>
        /// Null while the details are loading; Percorrer then draws skeleton bars.
        /// </summary>
        private FichaProcessoVisao ficha;
        private DominioVisao[] dominios = new DominioVisao[0];
        private EscutaVisao[] escutas = new EscutaVisao[0];
        /// <summary>
        /// Identifies the current item; Mostrar rejects records whose Chave differs.
        /// </summary>
        private string chave = "";
        private string nomeCarga = "";
        private string subCarga = "";
        /// <summary>
        /// Fingerprint of the last accepted record plus its start text; Mostrar compares against it
        /// to skip identical updates.
        /// </summary>
        private string impressao = "";
        private string textoInicio = "";
        /// <summary>
        /// Action under the cursor; it drives the hover highlight and the hand cursor.
        /// </summary>
        private string hoverAcao = "";
        /// <summary>
        /// Action whose button shows the check glyph after a successful copy, until the cursor
        /// leaves the drawer.
        /// </summary>
        private string copiado = "";
        /// <summary>
        /// Last text handed to the tooltip, so AtualizarDica can skip unchanged text.
        /// </summary>
        private string textoDica = "";
        /// <summary>
        /// Item colour used for the avatar ring and the domain traffic bars.
        /// </summary>
        private Color corBase = Tema.TextoMudo;
        /// <summary>
        /// Logical state, which flips at once in Abrir and Fechar; the animation follows it.
        /// </summary>
        private bool aberta;
        /// <summary>
        /// Mirrors Visible, so Aplicar only assigns Visible when it actually changes.
        /// </summary>
        private bool exibida;
        /// <summary>
        /// Tells GarantirLayout to run the measuring pass again before the next paint or hit test.
        /// </summary>
        private bool sujo = true;
        private bool comandoCompleto;
        private bool arrastando;
        /// <summary>
        /// While true, Fd blends every content colour toward the background by fadeValor.
        /// </summary>
        private bool fadeAtivo;
        /// <summary>
        /// 0 is hidden and 1 is fully open; progressoDe and progressoPara are the endpoints of the
        /// running animation.
        /// </summary>
        private double progresso;
        private double progressoDe;
        private double progressoPara;
        private double fadeValor = 1;
        /// <summary>
        /// Scroll offset in content pixels, kept within 0..totalAltura-AlturaVista by LimitarTopo.
        /// </summary>
        private int topo;
        /// <summary>
        /// Full content height, written only by the measuring pass.
        /// </summary>
        private int totalAltura;
        /// <summary>
        /// Rectangle the fully open drawer occupies; it is Empty until DefinirAlvo receives a
        /// positive size.
        /// </summary>
        private Rectangle alvoFinal = Rectangle.Empty;
        /// <summary>
        /// Width the last layout was computed for; -1 forces the first measurement.
        /// </summary>
        private int larguraMedida = -1;
        /// <summary>
        /// Mouse Y and topo captured when a thumb drag starts; OnMouseMove scrolls relative to
        /// them.
        /// </summary>
        private int arrasteY0;
        private int arrasteTopo0;
        /// <summary>
        /// Cached wrapped line count of the command at width comandoLarg; setting comandoLarg to -1
        /// forces a re-measure.
        /// </summary>
        private int comandoLinhas;
        private int comandoLarg = -1;

        /// <summary>
        /// Selectable lets the drawer take focus for wheel and scroll keys, while TabStop false
        /// keeps it out of the tab order. The drawer starts hidden until Aplicar shows it.
        /// </summary>
        public GavetaDetalhes()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = false;
            Visible = false;
            relogio.Interval = QuadroMs;
            relogio.Tick += delegate { Quadro(); };
        }

        // ------------------------------------------------------------------ estado

        public bool Aberta { get { return aberta; } }
        /// <summary>
        /// True while the frame timer runs, during opening or closing.
        /// </summary>
        public bool Animando { get { return relogio.Enabled; } }
        public double Progresso { get { return progresso; } }
        public string Chave { get { return chave; } }
        public FichaProcessoVisao Ficha { get { return ficha; } }
        public Rectangle AlvoFinal { get { return alvoFinal; } }
        public int Rolagem { get { return topo; } }
        public bool ComandoCompleto { get { return comandoCompleto; } }
        public string UltimaCopia { get { return copiado; } }

        /// <summary>
        /// Runs the measuring pass first if needed, so the height matches the current record and
        /// expansion state.
        /// </summary>
        public int AlturaConteudo
        {
            get
            {
                GarantirLayout();
                return totalAltura;
            }
        }

        /// <summary>
        /// Number of entries in the text cache, never above LimiteMedidas.
        /// </summary>
        public int MedidasEmMemoria { get { return medidas.Count; } }

        /// <summary>"fechada", "carregando" ou o estado que veio na ficha.</summary>
        public string EstadoVisual
        {
            // Reports "fechada" as soon as Fechar runs, even while the closing animation still
            // plays.
            get
            {
                if (!aberta)
                    return "fechada";
                return ficha == null ? "carregando" : ficha.Estado;
            }
        }

        /// <summary>Abre a gaveta num item. Reabrir o mesmo item é de graça.</summary>
        public void Abrir(string novaChave, string nome, string sub, Color cor)
        {
            // A null key counts as empty; reopening the same key while open returns early, so
            // scroll, expansion and details are kept.
            novaChave = novaChave ?? "";
            if (aberta && novaChave == chave)
                return;

            // Every field of the previous item is cleared so its details never show under the new
            // title; the measurement cache is kept.
            chave = novaChave;
            nomeCarga = nome ?? "";
            subCarga = sub ?? "";
            corBase = cor;
            ficha = null;
            impressao = "";
            textoInicio = "";
            dominios = new DominioVisao[0];
            escutas = new EscutaVisao[0];
            comandoCompleto = false;
            comandoLarg = -1;
            topo = 0;
            copiado = "";
            sujo = true;

            // Animar starts from the current progresso, so reopening during a close reverses from
            // where the panel stands.
            aberta = true;
            Animar(1);
            Invalidate();
        }

        /// <summary>Entrega a ficha verdadeira. Devolve false se o item mudou enquanto ela ia ou se nada mudou.</summary>
        public bool Mostrar(FichaProcessoVisao nova)
        {
            // Records arriving while closed are dropped, and so are records for another key. A
            // null record passes the key check and puts a loaded drawer back into the skeleton
            // state.
            if (!aberta)
                return false;
            if (nova != null && nova.Chave != chave)
                return false;

            // Uma ficha que pisca pode chegar idêntica à de antes. Se nada do que aparece
            // na tela mudou, manter os layouts e o cache de medidas é de graça.
            string inicio = nova == null ? "" : Formato.Inicio(nova.InicioUtc, DateTime.UtcNow);
            // The record's own fingerprint is joined to the start text by a control character, so
            // a change in the displayed start text alone counts as a change.
            string novaImpressao = nova == null ? "" : nova.Impressao() + "\u001F" + inicio;
            // Parsed as (nova == null) == (ficha == null): the update is skipped only when both
            // agree on null-ness and the fingerprints match.
            if (nova == null == (ficha == null) && novaImpressao == impressao)
                return false;

            ficha = nova;
            impressao = novaImpressao;
            textoInicio = inicio;
            // Sorting happens once per accepted record, not per paint; comandoLarg -1 makes the
            // command re-wrap, and sujo forces a new measuring pass.
            dominios = OrdenarDominios(nova);
            escutas = OrdenarEscutas(nova);
            comandoLarg = -1;
            sujo = true;
            Invalidate();   // o nome e o subtítulo da ficha vão na barra de título
            return true;
        }

        /// <summary>Fecha com a animação de saída. O desenho só acaba ao concluir.</summary>
        public void Fechar()
        {
            // Closing an already closed drawer does nothing; the details stay on screen until
            // Concluir clears them at the end of the animation.
            if (!aberta)
                return;
            aberta = false;
            Animar(0);
        }

        /// <summary>Dimensões finais `{x,y,width,height}`. Muda o alvo animado sem mexer no estado.</summary>
        public void DefinirAlvo(Rectangle r)
        {
            // A non-positive size becomes Empty, so Aplicar hides the panel and LarguraFinal falls
            // back to the logical width.
            if (r.Width <= 0 || r.Height <= 0)
                r = Rectangle.Empty;
            if (r == alvoFinal)
                return;

            // Only a size change marks the layout dirty; moving the window keeps the measured
            // layout.
            if (r.Size != alvoFinal.Size)
                sujo = true;
            alvoFinal = r;

            // A closed, fully hidden drawer is not moved; the next Animar or Concluir calls
            // Aplicar with the stored target.
            if (aberta || progresso > 0)
                Aplicar();
        }

        /// <summary>Domínios pelo volume, do maior para o menor ("PARA QUEM" da navegação).</summary>
        public static DominioVisao[] OrdenarDominios(FichaProcessoVisao f)
        {
            // Null entries are dropped and a null record gives an empty array. The order is bytes
            // descending with ordinal name as tie-break: sizes c=900, a=500, b=500 sort as c, a,
            // b.
            List<DominioVisao> lista = new List<DominioVisao>();
            if (f != null)
                foreach (DominioVisao d in f.Dominios)
                    if (d != null)
                        lista.Add(d);

            lista.Sort(delegate(DominioVisao a, DominioVisao b)
            {
                int c = b.Bytes.CompareTo(a.Bytes);
                return c != 0 ? c : string.CompareOrdinal(a.Nome, b.Nome);
            });
            return lista.ToArray();
        }

        /// <summary>Portas que aceitam conexões de fora no topo.</summary>
        public static EscutaVisao[] OrdenarEscutas(FichaProcessoVisao f)
        {
            // Null entries are dropped. b.Externa.CompareTo(a.Externa) puts externally reachable
            // ports first, then protocol ordinal, port ascending and address, so an external TCP
            // 8080 comes before an internal TCP 80.
            List<EscutaVisao> lista = new List<EscutaVisao>();
            if (f != null)
                foreach (EscutaVisao e in f.Escutas)
                    if (e != null)
                        lista.Add(e);

            lista.Sort(delegate(EscutaVisao a, EscutaVisao b)
            {
                int c = b.Externa.CompareTo(a.Externa);
                if (c == 0)
                    c = string.CompareOrdinal(a.Protocolo, b.Protocolo);
                if (c == 0)
                    c = a.Porta.CompareTo(b.Porta);
                if (c == 0)
                    c = string.CompareOrdinal(a.Endereco, b.Endereco);
                return c;
            });
            return lista.ToArray();
        }

        // ------------------------------------------------------------------ animação

        private void Animar(double para)
        {
            // Starting from the current progresso lets a reversal mid-animation continue from the
            // panel's present width without a jump.
            progressoDe = progresso;
            progressoPara = para;
            // A distance under 0.0005, or a reduced-motion request, skips the timer and jumps
            // straight to the end state.
            if (Math.Abs(para - progresso) < 0.0005 || !DeveAnimar())
            {
                Concluir();
                return;
            }

            fadeAtivo = true;
            // The fade starts from the current progress, so reopening a half-closed panel does not
            // flash to transparent.
            fadeValor = Math.Min(1, progresso * 1.6);
            cronometro.Reset();
            cronometro.Start();
            relogio.Start();
        }

        private void Quadro()
        {
            // Clamped to 1; at 90 ms of 180, t is 0.5.
            double t = Math.Min(1, cronometro.ElapsedMilliseconds / (double)DuracaoMs);
            if (t >= 1)
            {
                Concluir();
                return;
            }

            // Cubic ease-out: t=0.5 gives p=1-0.5³=0.875, so an opening from 0 is already 87.5%
            // wide halfway through.
            double p = 1 - Math.Pow(1 - t, 3);
            progresso = progressoDe + (progressoPara - progressoDe) * p;
            // Colours reach full strength at progress 0.625 (1/1.6); at progress 0.3 they are
            // blended 48% toward the foreground.
            fadeValor = Math.Min(1, progresso * 1.6);
            Aplicar();
        }

        private void Concluir()
        {
            // Stops the timer before any state changes, so no further Quadro tick overwrites the
            // final progress.
            relogio.Stop();
            cronometro.Stop();
            fadeAtivo = false;
            // Snaps to the exact endpoint, because eased values stop just short of it.
            progresso = progressoPara;

            if (!aberta)
            {
                // Item antigo não pode reaparecer em branco ao reabrir, e os tamanhos
                // de textos dele não têm motivo para continuar guardados.
                ficha = null;
                impressao = "";
                textoInicio = "";
                dominios = new DominioVisao[0];
                escutas = new EscutaVisao[0];
                comandoCompleto = false;
                comandoLarg = -1;
                topo = 0;
                copiado = "";
                hoverAcao = "";
                sujo = true;
                medidas.Clear();
            }

            // With progresso at 0, Aplicar hides the panel; the full Invalidate repaints without
            // the fade.
            Aplicar();
            Invalidate();
        }

        /// <summary>Leva a largura dos limites atuais de modo que a borda fique alinhada à da janela.</summary>
        private void Aplicar()
        {
            // The visible width grows from the right edge: at a target width of 440 and progress
            // 0.5, visivel is 220 and the panel starts at Right-220.
            int visivel = (int)Math.Round(alvoFinal.Width * progresso);
            // While closing, aberta is already false, but progresso above 0 keeps the panel shown
            // until the animation ends.
            bool mostrar = visivel > 0 && alvoFinal.Height > 0 && (aberta || progresso > 0);

            if (mostrar)
            {
                Rectangle r = new Rectangle(alvoFinal.Right - visivel, alvoFinal.Y, visivel, alvoFinal.Height);
                // Bounds is assigned only when it differs, avoiding a resize and repaint on frames
                // that round to the same width.
                if (Bounds != r)
                    Bounds = r;
                if (!exibida)
                {
                    exibida = true;
                    Visible = true;
                }
            }
            else if (exibida)
            {
                exibida = false;
                Visible = false;
            }
        }

        // ------------------------------------------------------------------ geometria

        private static int Pad { get { return Tema.D(18); } }
        /// <summary>
        /// Height of the fixed title bar; the content starts one pixel below it, past the separator
        /// line drawn at row AlturaBarra.
        /// </summary>
        private static int AlturaBarra { get { return Tema.D(68); } }
        private static int TopoConteudo { get { return AlturaBarra + 1; } }

        /// <summary>A largura que o alvo terá; o layout é calculado sobre ela.</summary>
        private int LarguraFinal { get { return alvoFinal.Width <= 0 ? Tema.D(LarguraLogica) : alvoFinal.Width; } }
        /// <summary>
        /// Content width comes from the final width, not the current Width, so wrapping stays fixed
        /// while the panel slides in.
        /// </summary>
        private int LarguraConteudo { get { return LarguraFinal - 2 * Pad; }}
        /// <summary>
        /// Viewport below the bar, minus the bottom border pixel, never negative.
        /// </summary>
        private int AlturaVista { get { return Math.Max(0, Height - TopoConteudo - 1); } }

        /// <summary>Desloca o conteúdo quando o painel entra mais estreito que o planejado.</summary>
        private int Deslocamento { get { return Math.Min(0, Width - LarguraFinal); } }

        /// <summary>
        /// Fixed tint of a colour over the drawer background for fills and outlines; unlike Fd, it
        /// ignores the fade.
        /// </summary>
        private static Color Tom(Color cor, float alfa) { return Tema.Mistura(FundoGaveta, cor, alfa); }

        /// <summary>
        /// During an animation, blends c toward the background by fadeValor; at fadeValor 0.48,
        /// text sits about halfway between background and its colour.
        /// </summary>
        private Color Fd(Color c)
        {
            return fadeAtivo ? Tema.Mistura(FundoGaveta, c, (float)fadeValor) : c;
        }

        /// <summary>
        /// "alta" maps to red, "media" to amber, and any other or null severity to secondary text.
        /// </summary>
        private static Color CorSinal(string severidade)
        {
            if (severidade == "alta")
                return Tema.Vermelho;
            return severidade == "media" ? Tema.Ambar : Tema.TextoSecundario;
        }

        // ------------------------------------------------------------------ medidas

        private static string ChaveMedida(string tipo, Font f, int largura, string s)
        {
            // Textos enormes (cabeçalho porta a porta, linha de comando) não viram chave:
            // comprimento + hash já distinguem na prática, a chave fica pequena
            // e o texto não é guardado em lugar nenhum.
            string conteudo = s.Length <= 96
                ? s
                : s.Length + "#" + s.GetHashCode().ToString(CultureInfo.InvariantCulture);
            // Key layout is kind, point size, font name, "|", width, "|", text; a width lookup of
            // "PID 42" in a 7pt font becomes "L7<name>|0|PID 42". Texts over 96 characters are
            // replaced by length#hash.
            return tipo + f.SizeInPoints.ToString(CultureInfo.InvariantCulture) +
                   f.Name + "|" +
                   largura.ToString(CultureInfo.InvariantCulture) + "|" + conteudo;
        }

        /// <summary>
        /// Empty or null text measures 0 and is not cached.
        /// </summary>
        private int Larg(string s, Font f)
        {
            if (string.IsNullOrEmpty(s))
                return 0;

            string c = ChaveMedida("L", f, 0, s);
            int v;
            if (medidas.TryGetValue(c, out v))
                return v;

            // The whole cache is emptied when full instead of evicting one entry; later lookups
            // simply re-measure.
            if (medidas.Count >= LimiteMedidas)
                medidas.Clear();

            v = Desenho.Largura(s, f);
            medidas[c] = v;
            return v;
        }

        /// <summary>
        /// Height of the text word-wrapped at largura; empty text or a non-positive width returns 0
        /// without a cache entry.
        /// </summary>
        private int AltPar(string s, Font f, int largura)
        {
            if (string.IsNullOrEmpty(s) || largura <= 0)
                return 0;

            string c = ChaveMedida("A", f, largura, s);
            int v;
            if (medidas.TryGetValue(c, out v))
                return v;

            if (medidas.Count >= LimiteMedidas)
                medidas.Clear();

            v = Desenho.AlturaParagrafo(s, f, largura);
            medidas[c] = v;
            return v;
        }

        /// <summary>
        /// Measuring "Ag" at an enormous width gives one unwrapped line's height; Math.Max(1) keeps
        /// it usable as a divisor in CampoComando.
        /// </summary>
        private int AltLinha(Font f) { return Math.Max(1, AltPar("Ag", f, 1 << 30)); }

        /// <summary>"1 domínio" / "2 domínios".</summary>
        private static string Cont(int n, string singular, string plural)
        {
            // 1 gives "1 domínio"; 0 or 3 give "0 domínios" or "3 domínios".
            return n == 1
                ? "1 " + singular
                : n.ToString(CultureInfo.InvariantCulture) + " " + plural;
        }

        private void LimitarTopo()
        {
            // Clamps to [0, max(0, totalAltura-AlturaVista)]: content 300 high in a 400 view
            // always gives 0, and content 1000 high caps topo at 600.
            topo = Math.Max(0, Math.Min(topo, Math.Max(0, totalAltura - AlturaVista)));
        }

        private void GarantirLayout()
        {
            // Compares against LarguraFinal, not Width, so the many frames of a slide-in never
            // trigger a re-measure.
            if (!sujo && larguraMedida == LarguraFinal)
                return;

            sujo = false;
            larguraMedida = LarguraFinal;
            // The measuring pass rebuilds alvos and totalAltura; topo is clamped afterwards
            // because the content may have shrunk.
            Percorrer(null, 0, 0);
            LimitarTopo();
        }

        /// <summary>Invalida só a faixa do conteúdo, sem encostar na barra de título.</summary>
        private void InvalidarConteudo()
        {
            // Leaves the title bar out of the repaint, and does nothing when there is no content
            // strip.
            if (Width > 0 && Height > TopoConteudo)
                Invalidate(new Rectangle(0, TopoConteudo, Width, Height - TopoConteudo));
        }

        // ------------------------------------------------------------------ desenho

        // g == null só mede e registra onde está cada clique. Com g, pinta só o que
        // aparece. A mesma ordem serve para as duas passadas.

        private Graphics pg;
        /// <summary>
        /// Shared state of one walk: target Graphics, visible content range [pDe, pAte) and the
        /// running y cursor cy in content coordinates.
        /// </summary>
        private int pDe;
        private int pAte;
        private int cy;

        private bool Medindo { get { return pg == null; } }

        /// <summary>
        /// Always false while measuring, so block methods never draw then; while painting, true
        /// when the block overlaps the visible range.
        /// </summary>
        private bool Visivel(int y, int h)
        {
            return pg != null && y + h > pDe && y < pAte;
        }

        /// <summary>
        /// Every block must advance cy by the same amount in both passes, whether or not it is
        /// visible. Otherwise the targets recorded while measuring would not match the painted
        /// positions.
        /// </summary>
        private void Percorrer(Graphics g, int de, int ate)
        {
            pg = g;
            pDe = de;
            pAte = ate;
            cy = Tema.D(14);
            if (g == null)
                alvos.Clear();

            FichaProcessoVisao f = ficha;
            // esqueleto covers both no record and a record still loading; semFicha marks a record
            // for a process that could not be read and hides most sections.
            bool esqueleto = f == null || f.Estado == "carregando";
            bool semFicha = f != null && f.Estado == "indisponivel";

            if (esqueleto)
            {
                Esqueleto(new double[] { 0.62 }, Tema.D(32));
            }
            else
            {
                // The warning box shows whenever present; signal chips, or the "Nada incomum"
                // badge when there are none, only show for readable processes.
                if (f.Aviso.Length > 0)
                    Aviso(f.Aviso);
                if (!semFicha)
                {
                    if (f.Sinais.Count == 0)
                        SeloOk();
                    else
                        foreach (SinalVisao s in f.Sinais)
                            if (s != null)
                                Chip(s);
                }
            }

            Secao("QUEM É", "");
            if (esqueleto)
            {
                Esqueleto(new double[] { 0.36, 0.92, 0.5, 0.64, 0.28 }, Tema.D(26));
            }
            else
            {
                // For unreadable processes the path row appears only if a path is known; otherwise
                // it shows "Não disponível".
                if (!semFicha || f.Caminho.Length > 0)
                    this.CampoCaminho(f.Caminho);
                if (!semFicha)
                {
                    CampoComando(f.LinhaComando);
                    LinhaAssinatura(f);
                    LinhaInfo("Início", textoInicio.Length > 0 ? textoInicio : "desconhecido",
                              textoInicio.Length > 0 ? Tema.TextoPrimario : Tema.TextoMudo, fValor);
                    // Three-way elevation: unknown stays muted, elevated is amber and not elevated
                    // is plain.
                    string elev = !f.ElevacaoConhecida ? "Não verificado" : (f.Elevado ? "Sim (administrador)" : "Não");
                    LinhaInfo("Elevado", elev,
                              !f.ElevacaoConhecida ? Tema.TextoMudo : (f.Elevado ? Tema.Ambar : Tema.TextoPrimario), fValor);
                }
                // The PID row appears whenever PIDs exist, even for unreadable processes, with the
                // label pluralised above one.
                if (f.Pids.Length > 0)
                    LinhaInfo(f.Pids.Length > 1 ? "PIDs" : "PID", f.PidsTexto, Tema.TextoPrimario, fMono);
            }

            if (!semFicha)
            {
                Secao("QUEM ABRIU", "");
                if (esqueleto)
                {
                    Esqueleto(new double[] { 0.42, 0.56, 0.3 }, Tema.D(32));
                }
                else if (f.Cadeia.Count == 0)
                {
                    Nota("Nenhum processo pai conhecido.");
                }
                else
                {
                    // Nulls are removed first, so the first and last flags refer to the links
                    // actually drawn and the connector ends on real dots.
                    List<EloVisao> cadeia = new List<EloVisao>();
                    foreach (EloVisao e in f.Cadeia)
                        if (e != null)
                            cadeia.Add(e);

                    for (int i = 0; i < cadeia.Count; i++)
                        Elo(cadeia[i], i == 0, i == cadeia.Count - 1);
                }
            }

            // This section is keyed on f == null alone: a record still in "carregando" shows its
            // domain rows rather than skeleton bars.
            Secao("COM QUEM FALA", ficha == null ? "" : Cont(dominios.Length, "domínio", "domínios"));
            if (f == null)
            {
                Esqueleto(new double[] { 0.5, 0.64, 0.38 }, Tema.D(40));
            }
            else if (dominios.Length == 0 && f.SemNomeDestinos == 0)
            {
                Nota("Nenhum destino com tráfego neste período.");
            }
            else
            {
                // The scale starts from the unnamed bytes, so the unnamed row and the named bars
                // share one maximum.
                double maior = f.SemNomeBytes;
                foreach (DominioVisao d in dominios)
                    maior = Math.Max(maior, d.Bytes);

                // With 45 domains, 30 rows are drawn and a note reads "+ 15 domínios · <sum of the
                // remaining bytes>".
                int visiveis = Math.Min(dominios.Length, MaxDominios);
                for (int i = 0; i < visiveis; i++)
                    LinhaDominio(dominios[i].Nome, dominios[i].Bytes, dominios[i].Ips, dominios[i].Fonte, maior, false);

                if (dominios.Length > visiveis)
                {
                    double resto = 0;
                    for (int i = visiveis; i < dominios.Length; i++)
                        resto += dominios[i].Bytes;
                    Nota("+ " + Cont(dominios.Length - visiveis, "domínio", "domínios") + " · " + Formato.Bytes(resto));
                }

                if (f.SemNomeDestinos > 0)
                    LinhaDominio(TextoSemNome, f.SemNomeBytes, f.SemNomeDestinos, "", maior, true);
            }

            // Readable processes list listening ports; unreadable ones list the ports seen in
            // traffic, if any.
            if (!semFicha)
            {
                Secao("PORTAS EM ESCUTA", esqueleto ? "" : Cont(escutas.Length, "porta", "portas"));
                if (esqueleto)
                {
                    Esqueleto(new double[] { 0.7, 0.55 }, Tema.D(30));
                }
                else if (escutas.Length == 0)
                {
                    Nota("Nenhuma porta em escuta.");
                }
                else
                {
                    int visiveis = Math.Min(escutas.Length, MaxEscutas);
                    for (int i = 0; i < visiveis; i++)
                        Escuta(escutas[i]);
                    if (escutas.Length > visiveis)
                        Nota("+ " + Cont(escutas.Length - visiveis, "porta", "portas"));
                }
            }
            else if (f.PortasTrafego.Count > 0)
            {
                Secao("PORTAS USADAS NO PERÍODO", "");
                int n = Math.Min(f.PortasTrafego.Count, MaxPortasTrafego);
                for (int i = 0; i < n; i++)
                    LinhaPorta(f.PortasTrafego[i]);
                if (f.PortasTrafego.Count > n)
                    Nota("+ " + Cont(f.PortasTrafego.Count - n, "porta", "portas"));
            }

            // Bottom padding. totalAltura is only written by the measuring pass, and pg is reset
            // so later block calls count as measuring.
            cy += Tema.D(22);
            if (g == null)
                totalAltura = cy;
            pg = null;
        }

        // --- blocos

        private void Tx(string s, Font f, int x, int y, int w, int h, Color cor)
        {
            // Single-line default with trailing ellipsis.
            Tx(s, f, x, y, w, h, cor, Linha);
        }

        /// <summary>
        /// Desenha no retângulo com clipping já restrito ao conteúdo rolado.
        /// Isto impede texto da lista aparecer em cima do cabeçalho e permite
        /// terminações diferentes por campo sem alterar o mapa de cliques.
        /// </summary>
        private void Tx(string s, Font f, int x, int y, int w, int h, Color cor,
                        TextFormatFlags flags)
        {
            // Empty text or a degenerate rectangle draws nothing. The preserve flags are always
            // added so scrolled text respects the clip and translation, and the colour goes
            // through Fd for the fade.
            if (w <= 0 || h <= 0 || string.IsNullOrEmpty(s))
                return;

            Desenho.Texto(pg, s, f, new Rectangle(x, y, w, h), Fd(cor),
                          flags | TextFormatFlags.PreserveGraphicsClipping |
                          TextFormatFlags.PreserveGraphicsTranslateTransform);
        }

        /// <summary>
        /// Records a hit rectangle in content coordinates; AcaoEm returns the first one containing
        /// the point.
        /// </summary>
        private void AddAlvo(Rectangle r, string acao, string dicaTexto)
        {
            Alvo a = new Alvo();
            a.R = r;
            a.Acao = acao;
            a.Dica = dicaTexto;
            alvos.Add(a);
        }

        private void Secao(string titulo, string direita)
        {
            // Space above each heading; the heading row is D(16) tall, followed by D(8) below.
            cy += Tema.D(14);
            int x = Pad;
            int alt = Tema.D(16);

            if (Visivel(cy, alt))
            {
                // The title width plus 2 pixels of slack positions the rule right after the title.
                int wt = Larg(titulo, fRotulo) + 2;
                Tx(titulo, fRotulo, x, cy, wt, alt, Tema.TextoSecundario);

                int fim = x + LarguraConteudo;
                // The optional count is right-aligned, and the rule stops D(8) before it.
                if (direita.Length > 0)
                {
                    int wd = Larg(direita, fLegenda) + 2;
                    Tx(direita, fLegenda, fim - wd, cy, wd, alt, Tema.TextoMudo, Direita);
                    fim -= wd + Tema.D(8);
                }

                int traco = x + wt + Tema.D(8);
                // The rule is drawn only when more than D(8) remains between the title and the
                // right text, so a long title never gets a stub line.
                if (fim - traco > Tema.D(8))
                    Desenho.Traco(pg, Tema.Separador, traco, cy + alt / 2, fim);
            }
            cy += alt + Tema.D(8);
        }

        private void Nota(string texto)
        {
            int x = Pad;
            int w = LarguraConteudo;
            // Height wraps at the full content width, with D(4) of padding above and below the
            // text.
            int t = AltPar(texto, fChip, w);
            int h = t + Tema.D(8);

            if (Visivel(cy, h))
                Tx(texto, fChip, x, cy + Tema.D(4), w, t, Tema.TextoMudo, Quebra);
            cy += h;
        }

        /// <summary>
        /// Loading placeholder: each fraction draws one rounded bar that wide in its own row. At a
        /// content width of 404, 0.5 gives a 202-pixel bar, never under D(8).
        /// </summary>
        private void Esqueleto(double[] fracoes, int altLinha)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int alt = Tema.D(10);

            if (Visivel(cy, fracoes.Length * altLinha))
                for (int i = 0; i < fracoes.Length; i++)
                {
                    // Centres the D(10) bar vertically inside its row of altLinha.
                    int yy = cy + i * altLinha + (altLinha - alt) / 2;
                    Desenho.Preencher(pg,
                        new Rectangle(x, yy, Math.Max(Tema.D(8), (int)(w * fracoes[i])), alt),
                        alt / 2f, Tema.BordaInterna);
                }
            cy += fracoes.Length * altLinha;
        }

        private void Aviso(string texto)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int borda = Tema.D(12);
            int mx = Tema.D(9);
            int icone = Tema.D(22);
            // Text wraps in the width left after side borders and the icon column; the box is at
            // least D(36) tall.
            int t = AltPar(texto, fChip, w - 2 * borda - icone);
            int h = Math.Max(Tema.D(36), t + 2 * mx);

            if (Visivel(cy, h))
            {
                Rectangle r = new Rectangle(x, cy, w, h);
                Desenho.Preencher(pg, r, Tema.F(8), Tom(Tema.Ambar, 0.10f));
                Desenho.Contornar(pg, r, Tema.F(8), Tom(Tema.Ambar, 0.45f), 1);
                Desenho.Glifo(pg, GlifoAviso, fIcone, new RectangleF(x + borda - Tema.D(2), cy, icone, h), Fd(Tema.Ambar));
                Tx(texto, fChip, x + borda + icone, cy + (h - t) / 2, w - 2 * borda - icone, t, Tema.TextoPrimario, Quebra);
            }
            cy += h + Tema.D(8);
        }

        private void SeloOk()
        {
            int x = Pad;
            int alt = Tema.D(26);
            // Pill width is icon space plus the measured label plus right padding, so it hugs
            // "Nada incomum".
            int w = Tema.D(30) + Larg("Nada incomum", fChip) + Tema.D(14);

            if (Visivel(cy, alt))
            {
                Rectangle r = new Rectangle(x, cy, w, alt);
                Desenho.Preencher(pg, r, alt / 2f, Tom(Tema.Verde, 0.12f));
                Desenho.Contornar(pg, r, alt / 2f, Tom(Tema.Verde, 0.50f), 1);
                Desenho.Glifo(pg, GlifoOk, fIcone, new RectangleF(x + Tema.D(6), cy, Tema.D(20), alt), Fd(Tema.Verde));
                Tx("Nada incomum", fChip, x + Tema.D(28), cy, w - Tema.D(30), alt, Tema.Verde);
            }
            cy += alt + Tema.D(6);
        }

        private void Chip(SinalVisao s)
        {
            Color cor = CorSinal(s.Severidade);
            int x = Pad;
            int w = LarguraConteudo;
            int bx = Tema.D(10);
            int my = Tema.D(7);
            int etiqueta = Tema.D(46);
            // Any severity other than "alta" or "media" is tagged INFO.
            string tag = s.Severidade == "alta" ? "ALTA" : (s.Severidade == "media" ? "MÉDIA" : "INFO");

            int tw = w - 2 * bx - etiqueta - Tema.D(6);
            // Chip text is capped at three lines of height; longer signal text is cut by the
            // ellipsis in Quebra.
            int th = Math.Min(AltPar(s.Texto, fChip, tw), 3 * AltLinha(fChip));
            int h = Math.Max(Tema.D(32), th + 2 * my);

            if (Visivel(cy, h))
            {
                Rectangle r = new Rectangle(x, cy, w, h);
                Desenho.Preencher(pg, r, Tema.F(8), Tom(cor, 0.12f));
                Desenho.Contornar(pg, r, Tema.F(8), Tom(cor, 0.50f), 1);
                Tx(tag, fTag, x + bx, cy, etiqueta, h, cor);
                Tx(s.Texto, fChip, x + bx + etiqueta + Tema.D(6), cy + (h - th) / 2, tw, th, Tema.TextoPrimario, Quebra);
            }
            cy += h + Tema.D(6);
        }

        /// <summary>
        /// While measuring, this only records a target with the "Copiar" tooltip. While painting,
        /// it shows the hover fill and the check glyph when copiado matches the action.
        /// </summary>
        private void BotaoCopiar(int x, int y, string acao)
        {
            int t = Tema.D(26);
            int h = Tema.D(22);

            if (Medindo)
            {
                AddAlvo(new Rectangle(x, y, t, h), acao, "Copiar");
                return;
            }
            if (!Visivel(y, h))
                return;

            bool foco = hoverAcao == acao;
            bool feito = copiado == acao;
            if (foco)
                Desenho.Preencher(pg, new Rectangle(x, y, t, h), Tema.F(5), Tema.Selecao);
            Desenho.Glifo(pg, feito ? GlifoOk : GlifoCopiar, fIcone,
                          new RectangleF(x, y, t, h),
                          Fd(feito ? Tema.Verde : (foco ? Tema.TextoPrimario : Tema.TextoSecundario)));
        }

        private void CampoCaminho(string caminho)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int rot = Tema.D(18);
            int val = Tema.D(20);
            // An empty path shows "Não disponível" and gets no copy button.
            bool disponivel = caminho.Length > 0;  // não disponível exibe um texto

            if (Visivel(cy, rot + val))
                Tx("Caminho", fLegenda, x, cy, w - Tema.D(30), rot, Tema.TextoSecundario);
            if (disponivel)
                BotaoCopiar(x + w - Tema.D(26), cy - Tema.D(2), AcaoCopiarCaminho);

            cy += rot;
            if (Visivel(cy, val))
                Tx(disponivel ? caminho : "Não disponível", fMono, x, cy, w, val,
                   disponivel ? Tema.TextoPrimario : Tema.TextoMudo, LinhaCaminho);

            // A tooltip-only target over a path too wide for the row, so the full path appears on
            // hover while PathEllipsis shortens it on screen.
            if (Medindo && disponivel && Larg(caminho, fMono) > w)
                AddAlvo(new Rectangle(x, cy, w, val), "", caminho);

            cy += val + Tema.D(10);
        }

        /// <summary>O comando pode ocupar muitas linhas. Mostra 4 e libera tudo no expandir.</summary>
        private void CampoComando(string comando)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int rot = Tema.D(18);
            bool disponivel = comando.Length > 0;

            if (Visivel(cy, rot))
                Tx("Linha de comando", fLegenda, x, cy, w - Tema.D(30), rot, Tema.TextoSecundario);
            if (disponivel)
                BotaoCopiar(x + w - Tema.D(26), cy - Tema.D(2), AcaoCopiarComando);
            cy += rot;

            if (!disponivel)
            {
                if (Visivel(cy, Tema.D(20)))
                    Tx("Não disponível (o Windows não deixa ler este processo)", fValor, x, cy, w, Tema.D(20), Tema.TextoMudo);
                cy += Tema.D(20) + Tema.D(10);
                return;
            }

            int mx = Tema.D(8);
            int my = Tema.D(6);
            int tw = w - 2 * mx;
            // Line height of the command font; the Max(1) in AltLinha keeps the division below
            // safe.
            int alt = AltLinha(fMonoPeq);

            // The wrapped line count is kept in comandoLinhas, keyed by text width, not in the
            // cache. Ceiling division: a 50-pixel paragraph with 16-pixel lines gives (50+15)/16 =
            // 4 lines.
            if (comandoLarg != tw)
            {
                comandoLinhas = Math.Max(1, (Desenho.AlturaParagrafo(comando, fMonoPeq, tw) + alt - 1) / alt);
                comandoLarg = tw;
            }

            // Collapsed shows at most MaxLinhasComando lines; expanded shows every line, and the
            // box height follows.
            int mostrar = comandoCompleto ? comandoLinhas : Math.Min(comandoLinhas, MaxLinhasComando);
            int ah = mostrar * alt + 2 * my;

            if (Visivel(cy, ah))
            {
                Rectangle r = new Rectangle(x, cy, w, ah);
                Desenho.Preencher(pg, r, Tema.F(6), Tema.Cartao);
                Desenho.Contornar(pg, r, Tema.F(6), Tema.BordaInterna, 1);
                Tx(comando, fMonoPeq, x + mx, cy + my, tw, mostrar * alt, Tema.TextoPrimario, Quebra);
            }
            cy += ah;

            // The toggle exists only when the command wraps past the cap; its target uses
            // AcaoComando, which OnMouseClick flips.
            if (comandoLinhas > MaxLinhasComando)
            {
                string txt = comandoCompleto
                    ? "mostrar menos"
                    : "mostrar tudo (" + comandoLinhas.ToString(CultureInfo.InvariantCulture) + " linhas)";
                int wt = Larg(txt, fLegenda) + Tema.D(4);
                int h = Tema.D(22);

                if (Medindo)
                    AddAlvo(new Rectangle(x, cy + Tema.D(2), wt, h), AcaoComando, "");
                else if (Visivel(cy, h + Tema.D(2)))
                    Tx(txt, fLegenda, x, cy + Tema.D(2), wt, h,
                        hoverAcao == AcaoComando ? Tema.TextoPrimario : Tema.AzulClaro);

                cy += h + Tema.D(2);
            }
            cy += Tema.D(10);
        }

        private void LinhaInfo(string rotulo, string valor, Color cor, Font fonte)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int h = Tema.D(24);
            // The value starts at a fixed D(92) column, so labels in consecutive rows line up.
            int coluna = Tema.D(92);

            if (Visivel(cy, h))
            {
                Tx(rotulo, fLegenda, x, cy, coluna, h, Tema.TextoSecundario);
                Tx(valor, fonte, x + coluna, cy, w - coluna, h, cor);
            }
            cy += h;
        }

        private void LinhaAssinatura(FichaProcessoVisao f)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int h = Tema.D(26);
            int coluna = Tema.D(92);
            string texto;
            Color cor;
            string glifo;

            // Signature states map to a text, colour and glyph; any state other than the three
            // named ones reads "Não verificado".
            switch (f.AssinaturaEstado)
            {
                case "valida":
                    texto = f.Assinante.Length > 0 ? "Assinado por " + f.Assinante : "Assinado";
                    cor = Tema.Verde;
                    glifo = GlifoOk;
                    break;
                case "invalida":
                    texto = "Assinatura inválida";
                    cor = Tema.Vermelho;
                    glifo = GlifoDestaque;
                    break;
                case "ausente":
                    texto = "Sem assinatura";
                    cor = Tema.Vermelho;
                    glifo = GlifoDestaque;
                    break;
                default:
                    texto = "Não verificado";
                    cor = Tema.TextoSecundario;
                    glifo = GlifoAviso;
                    break;
            }

            if (Visivel(cy, h))
            {
                Tx("Assinatura", fLegenda, x, cy, coluna, h, Tema.TextoSecundario);

                int ah = Tema.D(20);
                int area = w - coluna;
                // Pill width is glyph space plus text plus padding, capped at the area right of
                // the label column.
                int wa = Math.Min(area, Tema.D(28) + Larg(texto, fChip) + Tema.D(6));
                Rectangle r = new Rectangle(x + coluna, cy + (h - ah) / 2, wa, ah);

                Desenho.Preencher(pg, r, ah / 2f, Tom(cor, 0.12f));
                Desenho.Contornar(pg, r, ah / 2f, Tom(cor, 0.50f), 1);
                Desenho.Glifo(pg, glifo, fIcone, new RectangleF(r.X + Tema.D(4), r.Y, Tema.D(20), ah), Fd(cor));
                Tx(texto, fChip, r.X + Tema.D(24), r.Y, wa - Tema.D(30), ah, cor);
            }
            cy += h;
        }

        private void Elo(EloVisao e, bool primeiro, bool ultimo)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int h = Tema.D(32);
            int fio = x + Tema.D(7);

            if (Visivel(cy, h))
            {
                // The connector starts at the first dot and ends at the last dot; with a single
                // link y1 equals y2 and no line is drawn.
                float y1 = primeiro ? cy + h / 2f : cy;
                float y2 = ultimo ? cy + h / 2f : cy + h;
                using (Pen pen = new Pen(Tema.BordaBotao, Tema.F(1.5f)))
                {
                    if (y2 > y1)
                        pg.DrawLine(pen, fio, y1, fio, y2);
                }

                Color cor = e.Encerrado ? Tema.TextoMudo : Tema.AzulClaro;
                // A larger dot in the background colour first cuts a ring gap around the coloured
                // dot on the connector line.
                Desenho.Ponto(pg, fio, cy + h / 2f, Tema.F(6.5f), FundoGaveta);
                Desenho.Ponto(pg, fio, cy + h / 2f, Tema.F(4), cor);

                string nome = e.Nome.Length > 0 ? e.Nome : "processo desconhecido";
                if (e.Encerrado)
                    nome += " (encerrado)";

                // PID text appears only for positive PIDs; the name's width shrinks by the PID
                // width plus D(8) so the two never overlap.
                string pid = e.Pid > 0 ? "PID " + e.Pid.ToString(CultureInfo.InvariantCulture) : "";
                int wp = pid.Length > 0 ? Larg(pid, fMonoPeq) + 2 : 0;
                int nx = x + Tema.D(24);

                Tx(nome, fSemi, nx, cy, Math.Max(0, x + w - wp - Tema.D(8) - nx), h,
                   e.Encerrado ? Tema.TextoMudo : Tema.TextoPrimario);

                if (wp > 0)
                    Tx(pid, fMonoPeq, x + w - wp, cy, wp, h, Tema.TextoMudo, Direita);
            }
            cy += h;
        }

        private void LinhaDominio(string nome, double bytes, int ips, string fonte, double maior, bool semNome)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int h = Tema.D(42);
            int coluna = Tema.D(120);
            int nomeW = w - coluna - Tema.D(10);
            // Detail text: 1 gives "1 IP", 3 gives "3 IPs".
            string detalhe = Cont(ips, "IP", "IPs");

            if (Medindo)
            {
                // A tooltip-only target appears only when the name overflows its column; the
                // tooltip repeats name, IP count, bytes and source.
                if (Larg(nome, fSemi) > nomeW)
                    AddAlvo(new Rectangle(x, cy, nomeW, h), "",
                        nome + "\n" + detalhe + " · " + Formato.Bytes(bytes) + (fonte.Length > 0 ? " · " + (fonte == "proxy" ? "Proxy" : "DNS") : ""));
            }
            else if (Visivel(cy, h))
            {
                Tx(nome, fSemi, x, cy + Tema.D(3), nomeW, Tema.D(18), semNome ? Tema.TextoSecundario : Tema.TextoPrimario);

                Rectangle barra = new Rectangle(x, cy + Tema.D(27), nomeW, Tema.D(4));
                Desenho.Preencher(pg, barra, barra.Height / 2f, Tema.BordaInterna);
                if (bytes > 0 && maior > 0)
                {
                    // Bar length is proportional to the largest row: 250 bytes of a 1000 maximum
                    // over 280 pixels gives 70, never under D(4) and never over the track.
                    float tbar = (float)Math.Max(Tema.D(4), bytes / maior * barra.Width);
                    Desenho.Preencher(pg, new RectangleF(barra.X, barra.Y, Math.Min(tbar, barra.Width), barra.Height),
                                      barra.Height / 2f, semNome ? Tema.TextoMudo : corBase);
                }

                Tx(Formato.Bytes(bytes), fMono, x + w - coluna, cy + Tema.D(3), coluna, Tema.D(18), Tema.TextoPrimario, Direita);

                int fim = x + w;
                if (fonte.Length > 0)
                {
                    // "proxy" shows PROXY; any other non-empty source shows DNS.
                    string rotuloF = fonte == "proxy" ? "PROXY" : "DNS";
                    int wb = Larg(rotuloF, fTag) + Tema.D(12);
                    int hb = Tema.D(15);
                    Rectangle etiqueta = new Rectangle(fim - wb, cy + Tema.D(22), wb, hb);
                    Desenho.Preencher(pg, etiqueta, hb / 2f, Tema.FundoBotao);
                    Desenho.Contornar(pg, etiqueta, hb / 2f, Tema.BordaBotao, 1);
                    Tx(rotuloF, fTag, etiqueta.X, etiqueta.Y, etiqueta.Width, etiqueta.Height, Tema.TextoSecundario, Centro);
                    fim -= wb + Tema.D(8);
                }
                // The IP count is right-aligned in a D(70) box just left of the source tag, or at
                // the row end when there is no tag.
                Tx(detalhe, fPeq, fim - Tema.D(70), cy + Tema.D(22), Tema.D(70), Tema.D(15), Tema.TextoMudo, Direita);
            }
            cy += h;
        }

        private void Escuta(EscutaVisao e)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int h = Tema.D(28);

            if (Visivel(cy, h))
            {
                Rectangle r = new Rectangle(x, cy, w, h);
                // Externally reachable ports get an amber box, amber address text and the "aceita
                // conexões de fora" label.
                if (e.Externa)
                {
                    Desenho.Preencher(pg, r, Tema.F(6), Tom(Tema.Ambar, 0.10f));
                    Desenho.Contornar(pg, r, Tema.F(6), Tom(Tema.Ambar, 0.45f), 1);
                }

                int t = Tema.D(16);
                int wpr = Tema.D(36);
                Rectangle pillr = new Rectangle(x + Tema.D(8), cy + (h - t) / 2, wpr, t);
                Desenho.Preencher(pg, pillr, Tema.F(4), Tema.Cartao);
                Tx(e.Protocolo, fTag, pillr.X, pillr.Y, pillr.Width, pillr.Height, Tema.TextoSecundario, Centro);

                // An address containing ':' that is not already bracketed is wrapped, so "::1" and
                // port 8080 read "[::1]:8080".
                string endereco = e.Endereco.IndexOf(':') >= 0 && !e.Endereco.StartsWith("[", StringComparison.Ordinal)
                    ? "[" + e.Endereco + "]"
                    : e.Endereco;
                int nx = pillr.Right + Tema.D(10);
                Tx(endereco + ":" + e.Porta.ToString(CultureInfo.InvariantCulture),
                   fMono, nx, cy, w - (nx - x) - Tema.D(8), h,
                   e.Externa ? Tema.Ambar : Tema.TextoPrimario);

                if (e.Externa)
                {
                    int wd = Larg("aceita conexões de fora", fPeq) + 2;
                    Tx("aceita conexões de fora", fPeq, x + w - wd - Tema.D(10), cy, wd, h, Tema.Ambar, Direita);
                }
            }
            cy += h + Tema.D(2);
        }

        /// <summary>
        /// One plain monospace row per port text in the unreadable-process fallback.
        /// </summary>
        private void LinhaPorta(string texto)
        {
            int x = Pad;
            int w = LarguraConteudo;
            int h = Tema.D(22);
            if (Visivel(cy, h))
                Tx(texto, fMono, x, cy, w, h, Tema.TextoSecundario);
            cy += h;
        }

        // --- barra superior (não rola)

        /// <summary>Retângulo do fechar em {x,y,width,height}, em coordenadas do painel.</summary>
        private Rectangle RetFechar()
        {
            // Coordinates use the final width; the painter and hit tests add Deslocamento to match
            // the panel as it slides.
            int t = Tema.D(30);
            return new Rectangle(LarguraFinal - Tema.D(14) - t, (AlturaBarra - t) / 2, t, t);
        }

        private static string Inicial(string nome)
        {
            // Returns the first letter or digit, uppercased: "  .net" gives "N", and a name
            // without either gives "?".
            string n = nome ?? "";
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (char.IsLetterOrDigit(c))
                    return char.ToUpperInvariant(c).ToString();
            }
            return "?";
        }

        private void PintarBarra(Graphics g)
        {
            int w = LarguraFinal;
            int x = Pad;
            int alt = AlturaBarra;
            // Falls back to the name and subtitle passed to Abrir while the record is missing or
            // leaves them empty.
            string nome = ficha != null && ficha.Nome.Length > 0 ? ficha.Nome : nomeCarga;
            string sub = ficha != null ? ficha.Subtitulo : "";
            if (sub.Length == 0)
                sub = subCarga;

            int tav = Tema.D(38);
            Rectangle av = new Rectangle(x, (alt - tav) / 2, tav, tav);
            Desenho.Preencher(g, av, tav / 2f, Tom(corBase, 0.20f));
            Desenho.Contornar(g, av, tav / 2f, Tom(corBase, 0.55f), 1);
            Desenho.Texto(g, Inicial(nome), fAvatar, av, Fd(corBase), Centro | Preserva);

            Rectangle fechar = RetFechar();
            int tx = av.Right + Tema.D(12);
            // Text space ends D(6) before the close button; it is 0 when they would collide.
            int dir = Math.Max(0, fechar.Left - Tema.D(6) - tx);   // fora do botão fechar
            Desenho.Texto(g, nome, fNome, new Rectangle(tx, Tema.D(14), dir, Tema.D(22)), Fd(Tema.TextoPrimario), Linha | Preserva);
            Desenho.Texto(g, sub, fSub, new Rectangle(tx, Tema.D(37), dir, Tema.D(18)), Fd(Tema.TextoSecundario), Linha | Preserva);

            bool foco = hoverAcao == AcaoFechar;
            if (foco)
                Desenho.Preencher(g, fechar, Tema.F(6), Tema.Selecao);
            Desenho.Glifo(g, GlifoFechar, Tema.Icones(9.75f), fechar, Fd(foco ? Tema.TextoPrimario : Tema.TextoSecundario));

            // Separator along row AlturaBarra, the pixel row between the bar and the content clip.
            Desenho.Traco(g, Tema.Borda, 1, alt, w - 2);
        }

        /// <summary>
        /// Empty when the content fits or the view has no height.
        /// </summary>
        private Rectangle Polegar()
        {
            int alt = AlturaVista;
            if (totalAltura <= alt || alt <= 0)
                return Rectangle.Empty;

            // Thumb height is proportional to the visible share: view 400 and content 1000 give
            // 160, never under D(24). The products are computed in long.
            int ph = Math.Max(Tema.D(24), (int)((long)alt * alt / totalAltura));
            // With topo 300 of a maximum 600, the thumb sits (400-160)*300/600 = 120 pixels below
            // the bar.
            int py = TopoConteudo + (int)((long)(alt - ph) * topo / (totalAltura - alt));
            return new Rectangle(Width - Tema.D(9), py, Tema.D(4), ph);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fundo(g);
            // Too small to draw anything useful during the first frames of a slide-in; only the
            // background is painted.
            if (Width < Tema.D(20) || Height < Tema.D(20))
                return;

            // Layout must be current before painting so totalAltura, topo and the thumb agree.
            GarantirLayout();

            RectangleF corpo = new RectangleF(0, 0, Width, Height);
            Desenho.Preencher(g, corpo, Tema.F(12), FundoGaveta);
            Desenho.Contornar(g, corpo, Tema.F(12), Tema.BordaBotao, 1);

            // Conteúdo rola; barra e fechar são moldura fixa sobre ele.
            int dy = Deslocamento;
            GraphicsState st = g.Save();
            // Clip excludes the title bar and the one-pixel border so scrolled content never
            // paints over them.
            g.IntersectClip(new Rectangle(1, TopoConteudo, Math.Max(0, Width - 2), Math.Max(0, Height - TopoConteudo - 1)));
            // dy is negative while the panel is narrower than planned: at Width 220 and final
            // width 440, the content shifts left 220, showing its right half as the panel enters.
            // The vertical offset maps content row topo to the top of the view.
            g.TranslateTransform(dy, TopoConteudo - topo);
            // Painting pass over exactly the visible content range.
            Percorrer(g, topo, topo + AlturaVista);
            g.Restore(st);

            st = g.Save();
            // The bar shifts horizontally with the content but never scrolls.
            g.TranslateTransform(dy, 0);
            PintarBarra(g);
            g.Restore(st);

            // The thumb is drawn last, over the content, in a darker tone while dragging.
            Rectangle polegar = Polegar();
            if (!polegar.IsEmpty)
                Desenho.Preencher(g, polegar, polegar.Width / 2f,
                                  arrastando ? Tema.TextoMudo : Tema.BordaInterna);
        }

        // ------------------------------------------------------------------ interação

        /// <summary>Área a repintar depois de hover ou cópia, já deslocada para o quadro da gaveta.</summary>
        private Rectangle RetAcao(string acao)
        {
            // Converts a target to panel coordinates with the same shift and scroll as painting,
            // so hover and copy repaint only that rectangle.
            int dy = Deslocamento;
            if (acao == AcaoFechar)
            {
                Rectangle r = RetFechar();
                r.X += dy;
                return r;
            }

            foreach (Alvo a in alvos)
            {
                if (a.Acao == acao)
                    return new Rectangle(a.R.X + dy, a.R.Y + TopoConteudo - topo, a.R.Width, a.R.Height);
            }
            return Rectangle.Empty;
        }

        /// <summary>Ação sob o cursor e o texto que o explica. Garante o layout antes de procurar.</summary>
        private string AcaoEm(Point p, out string dica)
        {
            // Layout is guaranteed first because hit testing depends on alvos from the measuring
            // pass.
            dica = "";
            GarantirLayout();

            int dy = Deslocamento;
            // In the title bar, only the close button reacts.
            if (p.Y < AlturaBarra)
            {
                Rectangle fechar = RetFechar();
                fechar.X += dy;
                if (fechar.Contains(p))
                {
                    dica = "Fechar · Esc";
                    return AcaoFechar;
                }
                return "";
            }
            // The separator row at exactly AlturaBarra belongs to neither the bar nor the content.
            if (p.Y <= AlturaBarra)
                return "";

            // Undoes the horizontal shift and the scroll to get content coordinates matching
            // Alvo.R.
            Point q = new Point(p.X - dy, p.Y - TopoConteudo + topo);
            foreach (Alvo a in alvos)
            {
                if (a.R.Contains(q))
                {
                    dica = a.Dica;
                    return a.Acao;
                }
            }
            return "";
        }

        /// <summary>
        /// Hides the shown tip before changing its text; unchanged text returns early so mouse
        /// moves do not reset the tooltip.
        /// </summary>
        private void AtualizarDica(string texto)
        {
            if (texto == textoDica)
                return;

            dica.Hide(this);
            textoDica = texto;
            dica.SetToolTip(this, texto);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // Takes focus only when open and when its window is already active, so hovering never
            // pulls focus from another application.
            Form janela = FindForm();
            if (aberta && !Focused && janela != null && Form.ActiveForm == janela)
                Focus();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            GarantirLayout();
            int antes = topo;
            // Positive Delta scrolls up: one notch up moves topo by -48.
            topo -= (int)Math.Round(e.Delta / 120.0 * PassoRolagem);
            LimitarTopo();
            if (topo != antes)
                InvalidarConteudo();
            base.OnMouseWheel(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Foco para receber a roda do mouse e as teclas de rolagem.
            Focus();

            GarantirLayout();

            // The scrollbar zone is the rightmost D(14) pixels below the bar, and it only reacts
            // when the content overflows.
            if (e.Button == MouseButtons.Left && e.X >= Width - Tema.D(14) && e.Y >= TopoConteudo && totalAltura > AlturaVista)
            {
                Rectangle polegar = Polegar();
                if (e.Y >= polegar.Top && e.Y < polegar.Bottom)
                {
                    arrastando = true;
                    arrasteY0 = e.Y;
                    arrasteTopo0 = topo;
                }
                else
                {
                    // A press above the thumb pages up one view height and a press below pages
                    // down, clamped by LimitarTopo.
                    topo += (e.Y < polegar.Top ? -1 : 1) * AlturaVista;
                    LimitarTopo();
                    InvalidarConteudo();
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (arrastando)
            {
                Rectangle polegar = Polegar();
                // Maps thumb travel to content travel: view 400 with a 160 thumb gives a scale of
                // 240, so dragging 40 pixels over content 1000 scrolls 40/240*600 = 100.
                float escala = Math.Max(1, AlturaVista - polegar.Height);
                topo = arrasteTopo0 + (int)Math.Round((e.Y - arrasteY0) / escala * (totalAltura - AlturaVista));
                LimitarTopo();
                InvalidarConteudo();
            }
            else
            {
                string dica;
                string acao = AcaoEm(e.Location, out dica);

                // Só repinta quando a ação sob o cursor muda.
                if (acao != hoverAcao)
                {
                    // The old and new hover areas are repainted, inflated by a pixel, before and
                    // after hoverAcao changes, so both highlights update.
                    Rectangle antigo = RetAcao(hoverAcao);
                    hoverAcao = acao;
                    if (!antigo.IsEmpty)
                        Invalidate(Rectangle.Inflate(antigo, 1, 1));
                    Rectangle novo = RetAcao(acao);
                    if (!novo.IsEmpty)
                        Invalidate(Rectangle.Inflate(novo, 1, 1));
                    // The hand cursor appears only over targets with an action; tooltip-only
                    // targets keep the arrow.
                    Cursor = acao.Length > 0 ? Cursors.Hand : Cursors.Default;
                }

                // Called on every move, so moving between two tooltip-only targets still swaps the
                // text.
                AtualizarDica(dica);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (arrastando)
            {
                // The whole panel is repainted to restore the thumb's idle colour.
                arrastando = false;
                Invalidate();
            }
            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // "Copiado" é um aviso, não vira etiqueta permanente ao mover o cursor.
            if (hoverAcao.Length > 0 || copiado.Length > 0)
            {
                // Both rectangles are taken before the fields are cleared, because RetAcao looks
                // targets up by action.
                Rectangle antigo = RetAcao(hoverAcao);
                Rectangle copia = RetAcao(copiado);
                hoverAcao = "";
                copiado = "";
                Cursor = Cursors.Default;
                if (!antigo.IsEmpty)
                    Invalidate(Rectangle.Inflate(antigo, 1, 1));
                if (!copia.IsEmpty)
                    Invalidate(Rectangle.Inflate(copia, 1, 1));
            }
            // Always clears the tooltip text on leave, even when nothing was highlighted.
            AtualizarDica("");
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Right clicks are ignored, and so are clicks while a thumb drag is still flagged.
            if (e.Button != MouseButtons.Left || arrastando)
                return;

            string dica;
            string acao = AcaoEm(e.Location, out dica);

            if (acao == AcaoFechar)
            {
                // Only raises the event; closing is left to the handler.
                if (FecharPedido != null)
                    FecharPedido(this, EventArgs.Empty);
            }
            else if (acao == AcaoCopiarCaminho && ficha != null)
            {
                // Copies from the current record, so nothing happens while it is still loading.
                Copiar(acao, ficha.Caminho);
            }
            else if (acao == AcaoCopiarComando && ficha != null)
            {
                Copiar(acao, ficha.LinhaComando);
            }
            else if (acao == AcaoComando)
            {
                // Toggling expansion changes content height, so sujo forces a re-measure and
                // re-clamp before the next paint.
                comandoCompleto = !comandoCompleto;
                sujo = true;
                InvalidarConteudo();
            }
        }

        /// <summary>"Copiado" aparece no próprio botão até o cursor sair da gaveta.</summary>
        private void Copiar(string acao, string texto)
        {
            // Empty text is never copied, and copiado is not set for it.
            if (string.IsNullOrEmpty(texto))
                return;

            try
            {
                // ExternalException covers a clipboard held by another process and
                // ThreadStateException a non-STA thread. Either way the method returns before
                // copiado changes, so no check mark appears.
                Clipboard.SetText(texto);
            }
            catch (ExternalException)
            {
                return;
            }
            catch (System.Threading.ThreadStateException)
            {
                return;
            }

            // Marks the button as copied and repaints just that button.
            copiado = acao;
            Rectangle r = RetAcao(acao);
            if (!r.IsEmpty)
                Invalidate(Rectangle.Inflate(r, 1, 1));
        }

        // Setas para cima e para baixo, Page Up/Down, Home e End chegam ao KeyDown em vez de virarem foco.
        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, these keys would move focus between controls instead of reaching
            // OnKeyDown.
            switch (keyData)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.Home:
                case Keys.End:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            GarantirLayout();
            int antes = topo;
            bool rolagem = true;

            // End sets topo to the full height and relies on LimitarTopo to clamp it to the last
            // page.
            if (e.KeyCode == Keys.Up)
                topo -= PassoSeta;
            else if (e.KeyCode == Keys.Down)
                topo += PassoSeta;
            else if (e.KeyCode == Keys.PageUp)
                topo -= AlturaVista;
            else if (e.KeyCode == Keys.PageDown)
                topo += AlturaVista;
            else if (e.KeyCode == Keys.Home)
                topo = 0;
            else if (e.KeyCode == Keys.End)
                topo = totalAltura;
            else
                rolagem = false;

            if (rolagem)
            {
                // Only scroll keys are marked handled; other keys pass through to the base handler
                // untouched.
                e.Handled = true;
                LimitarTopo();
                if (topo != antes)
                    InvalidarConteudo();
            }
            base.OnKeyDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before disposal so no Quadro tick reaches a disposed control;
            // the tooltip is disposed too.
            if (disposing)
            {
                relogio.Stop();
                relogio.Dispose();
                dica.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One hit target from the measuring pass: rectangle in content coordinates, action key
        /// (empty for tooltip-only) and tooltip text.
        /// </summary>
        private class Alvo
        {
            public Rectangle R;
            public string Acao = "";
            public string Dica = "";
        }
    }
}
