/*
 * Paints an orthographic globe of network destinations inside one WinForms control, with a
 * per-program list beside or below it, a footer, an origin card and hover tooltips. Setting Visao
 * recomputes the largest volume and the traffic flag, rebuilds the great-circle arcs from the
 * origin, and centres the view the first time points arrive. OnPaint calls Medir to lay out the
 * header, globe, list and footer, then paints only the regions that meet the clip rectangle. The
 * continent atlas is static and shared under travaMapa. GarantirMapa loads it from ArquivoMapa,
 * and its version, together with the view angles, zoom and colour, keys two bitmap caches, one for
 * the background and one for the points. A Timer runs only while auto-rotation or live traffic
 * needs it and drives AvancarTempo; the mouse handlers share the hover, press and drag fields, and
 * the origin card can switch into a proposal mode where a click places a point and a text box
 * takes a name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace SellaTro {
    /// <summary>Globo com os destinos de rede e a lista por programa, desenhado à mão.</summary>
    public class PainelGlobo : Control {
        /// <summary>
        /// Every assignment to lat0 shown here either clamps to ±80 degrees or copies a value that
        /// was already clamped (vistaLat, or the initial -10), so the view centre never reaches a
        /// pole.
        /// </summary>
        public const double LatitudeMaxima = 80.0;
        /// <summary>
        /// Zoom multiplies the globe radius in RaioGlobo. At 1 the sphere fits the square area;
        /// above 1 it overflows and is clipped by the rounded window.
        /// </summary>
        public const double ZoomMinimo = 1.0;
        public const double ZoomMaximo = 4.0;
        /// <summary>
        /// Each wheel notch multiplies or divides the zoom by 1.25. From 1 the steps run 1.25,
        /// 1.5625, 1.95, 2.44, 3.05, 3.81, and the seventh step (4.77) is clamped to 4.
        /// </summary>
        public const double PassoZoom = 1.25;
        public const double VistaLatitudeInicial = -10.0;
        public const double VistaLongitudeInicial = -50.0;
        /// <summary>
        /// The graticule draws meridians every 30 degrees from -180 up to 150, which is 12 lines,
        /// and parallels at -60, -30, 0, 30 and 60.
        /// </summary>
        public const double GradeGraus = 30.0;
        /// <summary>
        /// Each graticule line is sampled every 5 degrees. A meridian gets 37 samples from -90 to
        /// 90, and a parallel gets 73 from -180 to 180.
        /// </summary>
        public const double GradePassoAmostra = 5.0;
        public const double AutoGiroGrausPorSegundo = 2.0;
        /// <summary>
        /// The timer uses this interval when there is no live traffic, 50 ms (AnimacaoIntervaloMs)
        /// when traffic animates, and at least GiroOciosoIntervaloMs while the window is inactive.
        /// </summary>
        public const int AutoGiroIntervaloMs = 100;
        public const int AnimacaoIntervaloMs = 50;
        /// <summary>
        /// Auto-rotation is stored up and applied to lon0 in chunks of this much wall time, so a 50
        /// ms animation timer still moves the globe only every second tick.
        /// </summary>
        public const int GiroIntervaloMs = 100;
        public const int GiroOciosoIntervaloMs = 100;
        public const int SemFocoIntervaloMs = 100;
        /// <summary>
        /// With dt = 0.1 s the ramp rises by 0.25 per tick, so a full rise takes 400 ms. The 600 ms
        /// exit makes it fall by about 0.167 per tick.
        /// </summary>
        public const int GiroRampaEntradaMs = 400;
        public const int GiroRampaSaidaMs = 600;
        /// <summary>
        /// A tick's elapsed time is capped at half a second, so a stalled or resumed timer cannot
        /// jump the particles or the rotation far in one frame.
        /// </summary>
        public const double MaxPassoAnimacaoS = 0.5;
        /// <summary>
        /// Only the 60 highest-volume destinations that produce a valid arc get one; destinations
        /// skipped by ConstruirArco do not use up a slot.
        /// </summary>
        public const int MaxArcos = 60;
        /// <summary>
        /// The arc sample count is ceil(angle / 3), with a floor of MinSegmentosArco. A 90-degree
        /// arc gets 30 segments, and a 10-degree arc gets 4, raised to 8.
        /// </summary>
        public const double PassoArcoGraus = 3.0;
        public const int MinSegmentosArco = 8;
        /// <summary>
        /// The arc midpoint is lifted to 1 + 0.15 × min(1, angle/90) radii. A 45-degree arc peaks
        /// at 1.075 and anything from 90 degrees up peaks at 1.15.
        /// </summary>
        public const double AlturaArcoMax = 0.15;
        public const double AnguloArcoPleno = 90.0;
        /// <summary>
        /// ConstruirArco returns null outside this range. Near 0 degrees and near 180 degrees
        /// sin(angle) approaches zero, and the slerp weights divide by it.
        /// </summary>
        public const double ArcoAnguloMinimoGraus = 0.5;
        public const double ArcoAnguloMaximoGraus = 179.9;
        public const float LarguraArco = 1.25f;
        public const int AlfaArco = 80;
        public const int AlfaArcoDestaque = 170;
        public const int AlfaArcoEsmaecido = 25;
        /// <summary>
        /// ParticulasParaTaxa caps each direction at four dots per arc, so one arc carries at most
        /// eight.
        /// </summary>
        public const int MaxParticulasPorDirecao = 4;
        public const double DuracaoTrajetoLentaS = 2.6;
        public const double DuracaoTrajetoRapidaS = 1.0;
        /// <summary>
        /// At 1 MiB/s or more a particle crosses its arc in the fast time of 1 s. Rates in between
        /// map logarithmically toward the slow time of 2.6 s.
        /// </summary>
        public const double TaxaTrajetoRapida = 1024.0 * 1024.0;
        /// <summary>
        /// This rate divides the traffic before the log10 in both particle formulas, so rates well
        /// below it behave almost linearly.
        /// </summary>
        public const double TaxaUnidadeParticulas = 1024.0;
        public const float RaioParticula = 2.5f;
        public const int AlfaParticula = 230;
        /// <summary>
        /// Each particle draws three trailing dots, each 0.025 of the arc behind the previous one.
        /// Their radius shrinks by 20 percent per step, so the third is 40 percent of the head, and
        /// their alpha comes from RastroAlfa.
        /// </summary>
        public const int RastroQtd = 3;
        public const double RastroPassoT = 0.025;
        public const float RastroEncolhe = 0.2f;
        /// <summary>
        /// The pulse ring around points with live traffic repeats every 1.6 s. Over one period it
        /// grows from the point radius to 1.6 times that radius while its alpha fades from 60 to 0.
        /// </summary>
        public const double HaloPeriodoS = 1.6;
        public const float HaloRaioMax = 1.6f;
        public const int HaloAlfaInicial = 60;
        /// <summary>
        /// These are the point radius limits before Tema.F scaling. The radius grows with the
        /// square root of the point's share of the largest volume.
        /// </summary>
        public const float RaioPontoMin = 3.0f;
        public const float RaioPontoMax = 11.2f;
        public const int AlfaHaloPonto = 40;
        public const float HaloPontoEscala = 1.8f;
        public const float AnelPonto = 1.5f;
        public const float RaioOrigem = 5.0f;
        public const float AnelOrigem = 2.0f;
        public const float RaioOrigemExterno = 8.5f;
        public const int AlfaOrigemExterno = 90;
        public const int RaioHitOrigem = 9;
        public const string TextoOrigem = "Você";
        /// <summary>
        /// These action names are stored in UltimaAcaoOrigem just before AcaoOrigem is raised, and
        /// they are how the handler tells the card's buttons apart.
        /// </summary>
        public const string AcaoConfirmar = "confirmar";
        public const string AcaoWindows = "windows";
        public const string AcaoCancelarWindows = "cancelar-windows";
        public const string AcaoSalvar = "salvar";
        public const string AcaoCancelar = "cancelar";
        public const string RotuloSim = "Sim";
        public const string RotuloCorrigir = "Corrigir…";
        public const string RotuloEscolherNoMapa = "Escolher no mapa";
        public const string RotuloLocalizacaoWindows = "Localização do Windows";
        public const string RotuloSalvar = "Salvar";
        public const string RotuloCancelar = "Cancelar";
        public const string TextoTituloProposta = "Onde você está";
        public const string TextoDetalheProposta = "Clique no mapa para posicionar ou mover o ponto";
        public const string TextoDicaEscolher = "Clique no mapa onde você está";
        public const string TextoCliqueCorrigir = "Clique para corrigir";
        /// <summary>
        /// The card is at most this wide and never wider than the globe minus both margins. When
        /// that leaves less than CartaoLarguraMinima, MedirCartao drops the card entirely.
        /// </summary>
        public const int CartaoLargura = 340;
        public const int CartaoLarguraMinima = 200;
        public const int CartaoMargem = 10;
        public const int CartaoPadding = 12;
        public const int CartaoEspaco = 8;
        public const int CartaoAlturaTitulo = 20;
        public const int CartaoAlturaBotao = 30;
        public const int CartaoEspacoBotoes = 8;
        public const int CartaoPaddingBotao = 14;
        public const int CaixaNomeAltura = 30;
        public const int CaixaNomePadding = 8;
        public const int NomeMaxCaracteres = 60;
        public const float CartaoRaio = 10f;
        public const float CartaoRaioBotao = 7f;
        public const float CaixaNomeRaio = 6f;
        public const float RaioMarcadorProposta = 7f;
        public const float RaioCentroProposta = 2f;
        public const float LarguraMarcadorProposta = 1.75f;
        public const int AlfaMarcadorProposta = 50;
        /// <summary>
        /// Button ids, not indexes, identify card buttons, because MedirCartao rebuilds the botoes
        /// list on every Medir and an index can point at a different button afterward.
        /// </summary>
        private const int BotSim = 1;
        private const int BotCorrigir = 2;
        private const int BotWindows = 3;
        private const int BotEscolher = 4;
        private const int BotCancelarWin = 5;
        private const int BotSalvar = 6;
        private const int BotCancelarProp = 7;
        /// <summary>
        /// One clickable card button. Its rectangle R is recomputed by MedirCartao on every layout
        /// pass.
        /// </summary>
        private sealed class BotaoCartao {
            public int Id;
            public string Rotulo = "";
            public bool Primario;
            public Rectangle R;
        }
        /// <summary>
        /// Raised after a click on a list row toggles processoSelecionado. It is not raised when
        /// the ProcessoSelecionado property is set from outside.
        /// </summary>
        public event EventHandler ProcessoSelecionadoMudou;
        /// <summary>
        /// Raised when the left button is released over the action button of the unavailable state,
        /// and only if the press also started there.
        /// </summary>
        public event EventHandler AcaoPedida;
        /// <summary>
        /// Raised through DispararAcao for every card action. Handlers read UltimaAcaoOrigem to
        /// learn which action it was.
        /// </summary>
        public event EventHandler AcaoOrigem;
        private VisaoGlobo visao;
        private Color corPlaca = Color.Gray;
        /// <summary>
        /// When true, tooltips list each part's Enderecos instead of Mascarados. It is also part of
        /// the points-cache key.
        /// </summary>
        private bool valoresVisiveis;
        /// <summary>
        /// An empty string means no program filter. Otherwise it holds the ChaveProcesso whose
        /// volume sizes the points and whose arcs are highlighted.
        /// </summary>
        private string processoSelecionado = "";
        private readonly List<BotaoCartao> botoes = new List<BotaoCartao>();
        /// <summary>
        /// While this is true, clicks on the sphere move the proposed point instead of pausing the
        /// globe, auto-rotation stops, and the card shows the name box with Save and Cancel.
        /// </summary>
        private bool modoProposta;
        private bool propostaTemPonto;
        private double propostaLat;
        private double propostaLon;
        /// <summary>
        /// An empty rCartao means no card is shown. CartaoVisivel and every hit test depend on
        /// that.
        /// </summary>
        private Rectangle rCartao = Rectangle.Empty;
        private Rectangle rCaixaNome = Rectangle.Empty;
        private Rectangle rTituloCartao = Rectangle.Empty;
        private Rectangle rDetalheCartao = Rectangle.Empty;
        private string tituloCartao = "";
        private string detalheCartao = "";
        private string propostaDetalhe = "";
        /// <summary>
        /// This keeps the trimmed name from the last proposal exit, so PropostaNome still returns
        /// it after the text box is hidden.
        /// </summary>
        private string propostaNome = "";
        private string ultimaAcaoOrigem = "";
        private readonly TextBox caixaNome;
        /// <summary>
        /// Index into botoes of the hovered button, or -1. pressBotaoId stores a button id instead,
        /// so a press survives the list being rebuilt.
        /// </summary>
        private int hoverBotao = -1;
        private int pressBotaoId = -1;
        /// <summary>
        /// Set the first time a view with points arrives, so the automatic centring happens only
        /// once per control.
        /// </summary>
        private bool centrou;
        private bool mouseSobre;
        /// <summary>
        /// lat0 and lon0 are the current projection centre. vistaLat and vistaLon are the home view
        /// that a double-click restores.
        /// </summary>
        private double lat0 = VistaLatitudeInicial;
        private double lon0 = VistaLongitudeInicial;
        private double zoom = ZoomMinimo;
        private double vistaLat = VistaLatitudeInicial;
        private double vistaLon = VistaLongitudeInicial;
        /// <summary>
        /// A drag becomes a rotation only once the cursor moves 3 scaled pixels. Without that
        /// movement, the release counts as a click.
        /// </summary>
        private bool arrastando, arrasteMoveu;
        private int arrasteX, arrasteY;
        private bool giroAutomatico = true;
        private bool pausado;
        /// <summary>
        /// pressChave remembers which program was pressed, so a list that reorders between mouse
        /// down and mouse up does not toggle the wrong row.
        /// </summary>
        private bool pressAcao;
        private int pressLinha = -1;
        private string pressChave = "";
        private int hoverLinha = -1;
        private bool hoverAcao;
        private bool hoverOrigem;
        private Point mouseP;
        private PontoGlobo hoverPonto;
        /// <summary>
        /// tempoAnim drives the pulse phase. giroPend counts wall time since rotation was last
        /// applied, giroAcum counts that time weighted by the eased speed, and rampaGiro runs from
        /// 0 to 1.
        /// </summary>
        private readonly Stopwatch cronometro = Stopwatch.StartNew();
        private double tempoAnim;
        private double giroPend;
        private double giroAcum;
        private double rampaGiro;
        private bool rampaIniciada;
        /// <summary>
        /// The cronometro time of the last tick. AoTique uses it to compute dt, and
        /// AtualizarRelogio resets it when the timer restarts.
        /// </summary>
        private long ultimoTiqueMs;
        /// <summary>
        /// True when any point has current receive plus send above zero. It keeps the timer alive
        /// for the particles and pulses.
        /// </summary>
        private bool temTrafego;
        private bool janelaAtiva = true;
        /// <summary>
        /// One arc from the origin to a destination. Ex/Ey/Ez hold N+1 earth-fixed samples already
        /// scaled by elevation. Px/Py/Oculto hold their projection for the current view. Trechos
        /// holds polylines of consecutive visible samples. FaseRx/FaseTx stay in [0, 1).
        /// </summary>
        private sealed class ArcoGlobo {
            public PontoGlobo Pt;
            public int N;
            public double[] Ex, Ey, Ez;
            public double Rx, Tx;
            public int QtdRx, QtdTx;
            public double DurRx, DurTx;
            public double FaseRx, FaseTx;
            public string Chave = "";
            public float[] Px, Py;
            public bool[] Oculto;
            public List<PointF[]> Trechos = new List<PointF[]>();
            public bool Visivel;
        }
        /// <summary>
        /// One line of the hover tooltip. TemMarca draws a coloured dot before the text, and both
        /// TemMarca and Recuo indent it.
        /// </summary>
        private sealed class LinhaDica {
            public string Texto = "";
            public Font Fonte;
            public Color Cor;
            public bool TemMarca;
            public Color Marca;
            public bool Recuo;
        }
        private List<ArcoGlobo> arcos = new List<ArcoGlobo>();
        /// <summary>
        /// Set by ReconstruirArcos and cleared by GarantirArcos. It forces the arcs to be projected
        /// again even when the view has not changed.
        /// </summary>
        private bool arcosSujos = true;
        public string ErroFundo = "";
        /// <summary>
        /// The form whose Resize event is subscribed. A minimise or restore then re-evaluates the
        /// timer.
        /// </summary>
        private Form formAssinado;
        /// <summary>
        /// The view that the arc projections were computed for. GarantirArcos skips its work while
        /// these match the current view.
        /// </summary>
        private double acLat, acLon, acZoom;
        private Rectangle acRect;
        private string pcSelecao = "";
        /// <summary>
        /// Pulse rings for points with live traffic. CalcularPontos rebuilds them, and they are
        /// drawn on every frame outside the cached point layer because their size and alpha
        /// animate.
        /// </summary>
        private readonly List<PontoNaTela> pulsos = new List<PontoNaTela>();
        public string ErroPontos = "";
        public bool CachePontos = true;
        private struct PontoNaTela { public float X, Y, R; public Color Cor; }
        private Timer relogio;
        /// <summary>
        /// The largest Bytes among the current points. RaioPonto uses it as the full-size
        /// reference.
        /// </summary>
        private double maiorBytes;
        /// <summary>
        /// The cached sphere background, together with the view, colour and atlas version it was
        /// drawn for.
        /// </summary>
        private Bitmap fundoCache;
        private double fcLat, fcLon, fcZoom;
        private int fcCor, fcVersao;
        /// <summary>
        /// The cached point layer and its key: size, view, colour, view version, selection, address
        /// visibility and Tema.Escala.
        /// </summary>
        private Bitmap pontosCache;
        private Size pcTam;
        private double pcLat, pcLon, pcZoom;
        private int pcCor, pcVersaoVisao;
        private float pcEscala;
        private bool pcValores;
        private int reservaCabecalho;
        /// <summary>
        /// Incremented on every Visao assignment. A new view object therefore always invalidates
        /// the point cache, even when the angles are unchanged.
        /// </summary>
        private int versaoVisao;
        /// <summary>
        /// Counters of cache rebuilds, for inspection from outside.
        /// </summary>
        public int PontosRefeitos, FundosRefeitos;
        private Rectangle rCab, rGlobo, rLista, rRodape, rAcao, rEstado;
        /// <summary>
        /// The footer height depends on these lines, so Medir computes them before it splits the
        /// body.
        /// </summary>
        private int linhasRodape = 1;
        private bool listaMostrada;
        private bool listaEmColunas;
        private int colunasLista = 1;
        public const int LarguraMinColunaLista = 210;
        public const int LinhasListaEmColunas = 2;
        public const int VaoColunasLista = 8;
        /// <summary>
        /// On wide controls the list moves below the globe in columns only when the globe would
        /// then be at least 15 percent larger than in the side-by-side layout.
        /// </summary>
        public const double GanhoMinimoListaAbaixo = 1.15;
        /// <summary>
        /// Rotated coordinates of every atlas point, reused from paint to paint and reallocated
        /// only when the point count changes.
        /// </summary>
        private double[] vx = new double[0], vy = new double[0], vz = new double[0];
        /// <summary>
        /// Scratch buffer that MontarPoligono fills. It doubles when full, and polN is the used
        /// length.
        /// </summary>
        private PointF[] pol = new PointF[1024];
        private int polN;
        private PointF[] trecho = new PointF[256];
        private int trechoN;
        /// <summary>
        /// Rim-tracking state for polygon clipping. It tells whether the last point added lies on
        /// the disc edge and at what angle, and where the polygon first touched the edge.
        /// </summary>
        private bool ultimoRim, primeiroRim;
        private double ultimoAng, primeiroAng;
        /// <summary>
        /// The previous graticule sample. GradePonto needs it to find the point where a line
        /// crosses the limb.
        /// </summary>
        private double gvx, gvy, gvz;
        private bool gTem;
        /// <summary>
        /// Per-paint projected point data, grown only when there are more points than before.
        /// pontoOrdem lists indexes in drawing order, and pontoN is its length.
        /// </summary>
        private float[] pontoRaio = new float[0];
        private int[] pontoIdx = new int[0];
        private float[] pontoX = new float[0];
        private float[] pontoY = new float[0];
        private bool[] pontoDest = new bool[0];
        private int[] pontoOrdem = new int[0];
        private int pontoN;
        /// <summary>Força o hover como fora/dentro da janela — testes; nulo no uso normal.</summary>
        public bool? ForcarMouseSobre;
        private const TextFormatFlags PreservaGraphics = TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform;
        private const TextFormatFlags Paragrafo = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl
            | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
        private const TextFormatFlags LinhaDireita = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right
            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
        private const TextFormatFlags LinhaCentro = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
        private const double Rad = Math.PI / 180.0;
        /// <summary>
        /// The step, in radians, between points inserted along the disc edge. It is about 20
        /// degrees.
        /// </summary>
        private const double ArcoPasso = 0.35;
        /// <summary>
        /// A small negative tolerance on the depth test, so points lying exactly on the limb, where
        /// z is 0, count as visible.
        /// </summary>
        private const double LimiteFrente = -1e-12;
        private const int AlfaPonto = 200;
        private const int AlfaPontoDestaque = 235;
        private const int AlfaPontoEsmaecido = 70;
        /// <summary>
        /// The tooltip lists at most four programs and six address lines in total; what is left
        /// over is shown as counts.
        /// </summary>
        private const int MaxPartesDica = 4;
        private const int MaxLinhasEnderecoDica = 6;
        private const float AlturaLinhaProcessoRel = 50.0f;
        public const string TextoLegendaRecebido = "Recebido";
        public const string TextoLegendaEnviado = "Enviado";
        public const string TextoPausado = "Pausado · clique para girar";
        public const string TextoGirando = "Clique para pausar";
        private const string TextoDicaGiro = "arraste para girar · roda para aproximar";
        /// <summary>
        /// Alpha of the trail dots, indexed by k - 1 for k = 1..3 steps behind the head.
        /// </summary>
        private static readonly int[] RastroAlfa = { 150, 90, 40 };
        private static readonly CultureInfo Cult = new CultureInfo("pt-BR");
        /// <summary>
        /// The atlas is static and shared by every instance. travaMapa guards all of these fields,
        /// and readers copy the array references under the lock.
        /// </summary>
        private static readonly object travaMapa = new object();
        private static double[] mSinLat = new double[0], mCosLat = new double[0], mSinLon = new double[0], mCosLon = new double[0];
        private static int[] mIni = new int[0], mQtd = new int[0];
        private static MapaVetorial mPlano;
        /// <summary>
        /// mVersao increases on every load or clear, which tells each instance's background cache
        /// that the atlas changed.
        /// </summary>
        private static int mPoligonos, mPontos, mVersao;
        private static string mCaminho, mErro = "";
        /// <summary>
        /// Limits checked while loading. They bound the file read, the polygon count, the points
        /// per polygon and the total points.
        /// </summary>
        public const int MapaMaxBytes = 8 * 1024 * 1024;
        public const int MapaMaxPoligonos = 5000;
        public const int MapaMaxPontosPoligono = 100000;
        public const int MapaMaxPontosTotal = 1000000;
        public const float RaioJanelaGlobo = 10f;
        public const float MargemGlobo = 20f;
        /// <summary>Caminho do atlas do mapa.</summary>
        public static string ArquivoMapa = "";

        /// <summary>
        /// Enables user painting with double buffering and creates the hidden name box. MedirCartao
        /// later positions the box and shows it only in proposal mode. Text changes repaint the
        /// control, so the Save button's enabled look follows what is typed.
        /// </summary>
        public PainelGlobo() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            BackColor = Tema.Fundo;
            ForeColor = Tema.TextoPrimario;
            caixaNome = new TextBox { BorderStyle = BorderStyle.None, BackColor = Tema.Fundo,
                ForeColor = Tema.TextoPrimario, Font = Tema.Sans(9.5f), MaxLength = NomeMaxCaracteres, Visible = false };
            caixaNome.TextChanged += (sender, e) => Invalidate();
            caixaNome.KeyDown += AoTeclaNome;
            caixaNome.GotFocus += (sender, e) => Invalidate();
            caixaNome.LostFocus += (sender, e) => Invalidate();
            Controls.Add(caixaNome);
        }

        public static string ErroMapa {
            // The read is locked because the static error string is shared with CarregarMapa.
            get { lock (travaMapa) return mErro; }
        }

        public static int PoligonosMapa {
            get { lock (travaMapa) return mPoligonos; }
        }

        /// <summary>
        /// Each assignment replaces the whole view and recomputes everything derived from it.
        /// </summary>
        public VisaoGlobo Visao {
            get { return visao; }
            set {
                visao = value;
                // The version bump makes GarantirCamadaPontos rebuild the point layer even when
                // the view angles did not change.
                versaoVisao++;
                // An unavailable or missing view cannot host the proposal card, so proposal mode
                // ends without raising an event.
                if (modoProposta && (value == null || !value.Disponivel)) SairProposta();
                maiorBytes = 0; temTrafego = false;
                if (value != null) foreach (PontoGlobo pt in value.Pontos) {
                    if (pt.Bytes > maiorBytes) maiorBytes = pt.Bytes;
                    if (pt.RxAgora + pt.TxAgora > 0) temTrafego = true;
                }
                // Rebuilding keeps particle phases for destinations that reappear, matched by
                // their coordinate key.
                ReconstruirArcos();
                if (value != null && value.Pontos.Count > 0 && !centrou) {
                    centrou = true;
                    CalcularVistaInicial(value);
                    // Unless paused, the first view is centred on the busiest destination.
                    // vistaLat and vistaLon still hold the volume-weighted centre that a
                    // double-click returns to.
                    if (!pausado) {
                        PontoGlobo topo = null;
                        foreach (PontoGlobo p in value.Pontos)
                            if (topo == null || p.Bytes > topo.Bytes) topo = p;
                        lat0 = Math.Max(-LatitudeMaxima, Math.Min(LatitudeMaxima, topo.Latitude));
                        lon0 = NormalizarLongitude(topo.Longitude);
                    }
                }
                // The hover is recomputed against the new points, because the old PontoGlobo
                // reference no longer belongs to this view.
                if (value != null && mouseSobre && !arrastando) AtualizarHover(mouseP);
                else { hoverPonto = null; hoverOrigem = false; hoverLinha = -1; hoverAcao = false; hoverBotao = -1; }
                AtualizarRelogio();
                Invalidate();
            }
        }

        public Color CorPlaca {
            get { return corPlaca; }
            set { corPlaca = value; Invalidate(); }
        }

        public int ReservaCabecalho {
            get { return reservaCabecalho; }
            set {
                // These pixels are taken from the right side of the header, and negative values
                // become 0.
                reservaCabecalho = Math.Max(0, value);
                Invalidate();
            }
        }

        public bool ValoresVisiveis {
            get { return valoresVisiveis; }
            set { valoresVisiveis = value; Invalidate(); }
        }

        public string ProcessoSelecionado {
            get { return processoSelecionado; }
            set { processoSelecionado = value ?? ""; Invalidate(); }
        }

        public bool GiroAutomatico {
            get { return giroAutomatico; }
            set { giroAutomatico = value; AtualizarRelogio(); }
        }

        public bool GiroPausado { get { return pausado; } }

        public bool JanelaAtiva {
            get { return janelaAtiva; }
            set {
                // The early return avoids touching the timer when nothing changed.
                if (janelaAtiva == value) return;
                janelaAtiva = value;
                AtualizarRelogio();
            }
        }

        /// <summary>Se o cursor está sobre a janela desta placa, mesmo com outra janela na frente.</summary>
        public bool MouseSobreJanela {
            get {
                // The form's bounds and Control.MousePosition are both in screen coordinates, so
                // this is true even when another window covers the cursor. Without a form it
                // returns true.
                if (ForcarMouseSobre.HasValue) return ForcarMouseSobre.Value;
                Form f = FindForm();
                if (f == null) return true;
                return f.Bounds.Contains(Control.MousePosition);
            }
        }

        /// <summary>Fração aplicada da velocidade de giro (0 fora da janela, 1 com cursor), após rampa.</summary>
        public double VelocidadeGiro {
            // The raw ramp is eased with smoothstep before use, so starts and stops are gentle.
            get { return Suavizar(rampaGiro); }
        }

        /// <summary>
        /// Smoothstep, 3p² − 2p³. It keeps 0, 0.5 and 1 in place, and p = 0.25 gives 0.15625.
        /// </summary>
        private static double Suavizar(double p) { return p * p * (3.0 - 2.0 * p); }

        /// <summary>Avança a rampa de giro de dt segundos (entrada mais rápida que a saída).</summary>
        private void AtualizarRampaGiro(double dt) {
            double alvo = MouseSobreJanela ? 1.0 : 0.0;
            // The first call snaps straight to the target, so a control created under the cursor
            // starts at full speed instead of ramping.
            if (!rampaIniciada) {
                rampaGiro = alvo;
                rampaIniciada = true;
                return;
            }
            // The ramp moves toward the target at 1/400 per ms going up and 1/600 per ms going
            // down, and never overshoots. With dt = 0.1 s from 0 it reaches 0.25.
            if (rampaGiro < alvo) rampaGiro = Math.Min(alvo, rampaGiro + dt * 1000.0 / GiroRampaEntradaMs);
            else if (rampaGiro > alvo) rampaGiro = Math.Max(alvo, rampaGiro - dt * 1000.0 / GiroRampaSaidaMs);
        }

        /// <summary>Intervalo do relógio em ms; 0 com o relógio parado.</summary>
        public int IntervaloRelogioAtualMs { get { return relogio != null && relogio.Enabled ? relogio.Interval : 0; } }

        private bool GiroAtivo {
            // Auto-rotation stops while paused, dragging, proposing, or hovering a point or the
            // origin, so a hovered target stays still under the cursor.
            get { return giroAutomatico && !pausado && !arrastando && !modoProposta && hoverPonto == null && !hoverOrigem; }
        }

        /// <summary>Alterna a pausa do globo, como o clique nele faz, e recalcula o relogio.</summary>
        public void AlternarPausa() {
            // This flips the same flag that a click on the sphere flips, then starts or stops the
            // timer to match.
            pausado = !pausado;
            AtualizarRelogio();
            Invalidate(rGlobo);
        }

        /// <summary>Avança o estado do globo em segundos, como o relógio faria.</summary>
        public void AvancarAnimacao(double segundos) {
            // The negated comparison also rejects NaN, and infinity is rejected separately, so
            // only finite positive steps advance the animation.
            if (!(segundos > 0) || double.IsInfinity(segundos)) return;
            AvancarTempo(segundos);
            Invalidate(rGlobo);
        }

        /// <summary>Quantos arcos têm algum trecho visível na projeção atual.</summary>
        public int ArcosVisiveis {
            get {
                // Layout and projection are refreshed first, so the count matches what the next
                // paint would draw.
                Medir();
                GarantirArcos();
                int n = 0;
                foreach (ArcoGlobo a in arcos) if (a.Visivel) n++;
                return n;
            }
        }

        /// <summary>Quantas partículas o globo decidiu mostrar agora, somando os dois sentidos.</summary>
        public int ParticulasAtivas {
            get {
                int n = 0;
                // This sums the particle counts of all arcs, visible or not. The same sum decides
                // whether the legend is drawn.
                foreach (ArcoGlobo a in arcos) n += a.QtdRx + a.QtdTx;
                return n;
            }
        }

        /// <summary>Ponto embaixo do cursor na última medida; nulo se nenhum caiu ali.</summary>
        public PontoGlobo PontoSobMouse { get { return hoverPonto; } }

        /// <summary>Move o cursor simulado e reaplica o hover, como um OnMouseMove faria.</summary>
        public void SimularMouse(int x, int y) {
            // This marks the cursor as inside the control, but during a drag it leaves the hover
            // untouched, matching OnMouseMove.
            mouseP = new Point(x, y);
            mouseSobre = true;
            if (arrastando) return;
            AtualizarHover(mouseP);
            AtualizarRelogio();
            Invalidate();
        }

        public double Lat0 { get { return lat0; } }
        public double Lon0 { get { return lon0; } }
        public double Zoom { get { return zoom; } }

        public Rectangle AreaGlobo { get { Medir(); return rGlobo; } }

        /// <summary>Botão de ação do estado indisponível.</summary>
        public Rectangle RetanguloBotaoAcao { get { Medir(); return rAcao; } }

        /// <summary>Última ação disparada pelo cartão de origem.</summary>
        public string UltimaAcaoOrigem { get { return ultimaAcaoOrigem; } }

        public double PropostaLatitude { get { return propostaLat; } }
        public double PropostaLongitude { get { return propostaLon; } }
        /// <summary>
        /// During a proposal the name comes live from the text box. Afterwards it is the text saved
        /// when the proposal ended.
        /// </summary>
        public string PropostaNome { get { return modoProposta ? caixaNome.Text.Trim() : propostaNome; } }

        /// <summary>Se o cartão está pedindo a posição manual do usuário.</summary>
        public bool ModoProposta { get { return modoProposta; } }

        /// <summary>Se o usuário posicionou o ponto dentro do globo.</summary>
        public bool PropostaTemPonto { get { return propostaTemPonto; } }

        /// <summary>Coloca os controles no modo de correção, com o ponto atual já posicionado.</summary>
        public void ProporOrigem(double lat, double lon, string nome, string detalhe) {
            // The request is ignored without an available view or when a coordinate is NaN. The
            // latitude is clamped to [-90, 90], since AnguloArcoPleno is 90, and the longitude is
            // wrapped.
            if (visao == null || !visao.Disponivel || double.IsNaN(lat) || double.IsNaN(lon)) return;
            EntrarProposta(true, Math.Max(-90.0, Math.Min(AnguloArcoPleno, lat)), NormalizarLongitude(lon), nome, detalhe);
        }

        /// <summary>
        /// Leaves proposal mode without raising AcaoOrigem, unlike Escape or the Cancel button.
        /// </summary>
        public void CancelarProposta() { if (modoProposta) SairProposta(); }

        /// <summary>Inverte Projetar: dada a tela, devolve a lat/lon do ponto na esfera visível.</summary>
        public bool Desprojetar(float x, float y, out double lat, out double lon) {
            lat = 0; lon = 0;
            Medir();
            double R = RaioGlobo;
            // Screen offsets become unit-disc coordinates with y pointing up. Outside the disc (r
            // > 1) there is no point on the visible sphere.
            double sx = (x - CentroX) / R;
            double sy = -(y - CentroY) / R;
            double r = Math.Sqrt(sx * sx + sy * sy);
            if (r > 1.0) return false;
            double latRad = lat0 * Rad;
            // At the exact centre the angular distance is zero and the general formula would
            // divide by r, so the view centre is returned directly.
            if (r < 1e-12) { lat = lat0; lon = NormalizarLongitude(lon0); return true; }
            // c is the angular distance from the view centre. On a sphere of radius 1 the
            // projected distance is sin c. Example: with lat0 = 0, a click at (R, 0) from the
            // centre gives r = 1, c = 90°, latitude 0 and longitude lon0 + 90.
            double c = Math.Asin(r);
            double sinC = Math.Sin(c), cosC = Math.Cos(c);
            double s = cosC * Math.Sin(latRad) + sy * sinC * Math.Cos(latRad) / r;
            lat = Math.Asin(Math.Max(-1.0, Math.Min(1.0, s))) / Rad;
            lon = NormalizarLongitude(lon0 + Math.Atan2(sx * sinC, r * Math.Cos(latRad) * cosC - sy * Math.Sin(latRad) * sinC) / Rad);
            return true;
        }

        /// <summary>Executa o clique em uma coordenada de cliente, pelo mesmo caminho do mouse.</summary>
        public void SimularClique(int x, int y) {
            // Layout is measured first, so the card buttons exist. The click then goes to a button
            // or to the globe exactly as OnMouseUp and ClicarNoGlobo would send it.
            Medir();
            Point p = new Point(x, y);
            int b = BotaoCartaoEm(p);
            if (b >= 0) ExecutarBotao(botoes[b].Id);
            else ClicarNoGlobo(p);
        }

        /// <summary>Botoes reais do cartao, na ordem que aparecem de cima para baixo.</summary>
        public Rectangle RetanguloBotaoCartao(int indice) {
            Medir();
            return indice >= 0 && indice < botoes.Count ? botoes[indice].R : Rectangle.Empty;
        }

        /// <summary>Nome que o cartao oferece como proposta; o mesmo texto da caixa editavel.</summary>
        public void DefinirNomeProposta(string nome) {
            // Null becomes empty and the text is cut to the box's MaxLength, so programmatic names
            // obey the same limit as typing.
            string texto = nome ?? "";
            if (texto.Length > NomeMaxCaracteres) texto = texto.Substring(0, NomeMaxCaracteres);
            caixaNome.Text = texto;
        }

        protected void AoAcaoOrigem() { if (AcaoOrigem != null) AcaoOrigem(this, EventArgs.Empty); }
        private bool CartaoVisivel { get { return !rCartao.IsEmpty; } }
        /// <summary>
        /// Save is enabled only in proposal mode, after a point was placed and a non-blank name
        /// typed.
        /// </summary>
        private bool SalvarHabilitado { get { return modoProposta && propostaTemPonto && caixaNome.Text.Trim().Length > 0; } }
        private bool BotaoHabilitado(int id) { return id != BotSalvar || SalvarHabilitado; }

        private int BotaoCartaoEm(Point p) {
            for (int i = 0; i < botoes.Count; i++) if (botoes[i].R.Contains(p)) return i;
            return -1;
        }

        private void DispararAcao(string acao) {
            // The action is stored before the event is raised, so handlers can read it from
            // UltimaAcaoOrigem.
            ultimaAcaoOrigem = acao;
            AoAcaoOrigem();
        }

        private void EntrarProposta(bool tem, double lat, double lon, string nome, string detalhe) {
            modoProposta = true;
            propostaTemPonto = tem;
            // Without a point the coordinates are zeroed, and SalvarHabilitado stays false until a
            // click on the sphere places one.
            propostaLat = tem ? lat : 0;
            propostaLon = tem ? lon : 0;
            propostaDetalhe = string.IsNullOrEmpty(detalhe) ? TextoDetalheProposta : detalhe;
            DefinirNomeProposta(nome);
            hoverPonto = null; hoverOrigem = false; hoverBotao = -1; pressBotaoId = -1;
            AtualizarRelogio();
            // Medir must run before focusing, because only MedirCartao makes the name box visible
            // and gives it its bounds.
            Medir();
            if (caixaNome.Visible && caixaNome.CanFocus) { caixaNome.Focus(); caixaNome.SelectAll(); }
            Invalidate();
        }

        private void SairProposta() {
            // The trimmed name is saved before leaving, so PropostaNome keeps returning it after
            // the box is hidden.
            propostaNome = caixaNome.Text.Trim();
            modoProposta = false;
            if (caixaNome.Visible) caixaNome.Visible = false;
            hoverBotao = -1; pressBotaoId = -1;
            AtualizarRelogio();
            Invalidate();
        }

        private void CancelarComEvento() {
            if (!modoProposta) return;
            SairProposta();
            DispararAcao(AcaoCancelar);
        }

        private void ExecutarBotao(int id) {
            // A disabled Save is ignored here, which also covers Enter pressed in the name box.
            if (!BotaoHabilitado(id)) return;
            switch (id) {
                case BotSim: DispararAcao(AcaoConfirmar); break;
                case BotCorrigir:
                    // A correção parte da origem proposta, quando há uma.
                    if (visao != null && visao.TemOrigem) EntrarProposta(true, visao.OrigemLatitude, visao.OrigemLongitude, visao.OrigemLocal, null);
                    else EntrarProposta(false, 0, 0, "", null);
                    break;
                case BotEscolher: EntrarProposta(false, 0, 0, "", TextoDicaEscolher); break;
                case BotWindows: DispararAcao(AcaoWindows); break;
                case BotCancelarWin: DispararAcao(AcaoCancelarWindows); break;
                // Proposal mode ends before the event, so the handler sees ModoProposta false and
                // reads the saved PropostaNome.
                case BotSalvar: SairProposta(); DispararAcao(AcaoSalvar); break;
                // Cancel leaves proposal mode and raises the cancel action. The check inside makes
                // repeated calls harmless.
                case BotCancelarProp: CancelarComEvento(); break;
            }
        }

        private void ClicarNoGlobo(Point p) {
            // O globo quadrado cobre a faixa do cartao; cliques ali pertencem aos botoes, nao ao globo.
            if (!rGlobo.Contains(p) || (CartaoVisivel && rCartao.Contains(p))) return;
            if (modoProposta) {
                double la, lo;
                if (Desprojetar(p.X, p.Y, out la, out lo)) {
                    // Any click that projects onto the visible sphere moves the proposed point.
                    // Clicks in the corners outside the disc are ignored.
                    propostaLat = la; propostaLon = lo; propostaTemPonto = true;
                    Invalidate();
                }
                return;
            }
            // Clique no ponto de origem abre a correção.
            if (OrigemEm(p)) {
                EntrarProposta(true, visao.OrigemLatitude, visao.OrigemLongitude, visao.OrigemLocal, null);
                return;
            }
            // An ordinary click on the globe, away from the origin and the card, toggles
            // auto-rotation.
            pausado = !pausado;
            AtualizarRelogio();
            Invalidate(rGlobo);
        }

        private void AoTeclaNome(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                // The keystroke is suppressed, so the single-line box does not beep or insert
                // anything.
                e.SuppressKeyPress = true; e.Handled = true;
                ExecutarBotao(BotSalvar);
            } else if (e.KeyCode == Keys.Escape) {
                e.SuppressKeyPress = true; e.Handled = true;
                CancelarComEvento();
            }
        }

        protected void AoSelecionarProcesso() { if (ProcessoSelecionadoMudou != null) ProcessoSelecionadoMudou(this, EventArgs.Empty); }
        protected void AoPedirAcao() { if (AcaoPedida != null) AcaoPedida(this, EventArgs.Empty); }

        private string TextoNaoLocalizados() {
            if (visao == null || !visao.Disponivel || visao.NaoLocalizados <= 0) return "";
            // The count is formatted with the invariant culture and shown only for an available
            // view with at least one point that could not be placed.
            return visao.NaoLocalizados.ToString(CultureInfo.InvariantCulture) + " sem localização (rede local ou fora da base)";
        }

        private string TextoRodape() {
            if (visao == null || !visao.Disponivel) return "";
            return visao.Rodape;
        }

        #region Projeção ortográfica

        public static bool Projetar(double lat, double lon, double lat0, double lon0, double raio,
                                    out double x, out double y) {
            // Orthographic projection around (lat0, lon0). x points east, y is negated to point
            // down the screen, and cosC is the cosine of the angle from the view centre. Example:
            // with lat0 = 0, a point 90 degrees east on the equator gives x = raio, y = 0 and cosC
            // = 0, which still counts as visible.
            double lat0r = lat0 * Rad, latr = lat * Rad, dLonr = (lon - lon0) * Rad;
            double cosC = Math.Sin(lat0r) * Math.Sin(latr) + Math.Cos(lat0r) * Math.Cos(latr) * Math.Cos(dLonr);
            x = raio * Math.Cos(latr) * Math.Sin(dLonr);
            y = -raio * (Math.Cos(lat0r) * Math.Sin(latr) - Math.Sin(lat0r) * Math.Cos(latr) * Math.Cos(dLonr));
            // x and y are filled even when the point is on the far side; callers must check the
            // return value before drawing.
            return cosC >= LimiteFrente;
        }

        public static double RaioPonto(double bytes, double maiorBytes, double raioMin, double raioMax) {
            if (!(bytes > 0) || !(maiorBytes > 0)) return raioMin;
            // The square root makes the marker's area, not its radius, proportional to volume. A
            // point with a quarter of the largest volume gets t = 0.5, halfway between the minimum
            // and maximum radius.
            double t = Math.Sqrt(Math.Min(1.0, bytes / maiorBytes));
            return raioMin + (raioMax - raioMin) * t;
        }

        public static double NormalizarLongitude(double lon) {
            // NaN and infinity map to 0 rather than propagating into the projection.
            if (double.IsNaN(lon) || double.IsInfinity(lon)) return 0.0;
            // The result lies in [-180, 180). Example: 190 → (370 % 360) - 180 = -170. -190 → -10,
            // plus 360 gives 350, minus 180 gives 170. Both 180 and -180 give -180.
            double d = (lon + 180.0) % 360.0;
            if (d < 0) d += 360.0;
            d -= 180.0;
            return d >= 180.0 ? -180.0 : d;
        }

        /// <summary>Gira a vista em um ou mais eixos e repinta.</summary>
        public void Girar(double dLon, double dLat) {
            // Both deltas are in degrees; latitude is clamped, longitude wraps around.
            if (double.IsNaN(dLon) || double.IsNaN(dLat)) return;
            lon0 = NormalizarLongitude(lon0 + dLon);
            lat0 = Math.Max(-LatitudeMaxima, Math.Min(LatitudeMaxima, lat0 + dLat));
            Invalidate();
        }

        public void DefinirVista(double lat, double lon, double zoomNovo) {
            // NaN in any argument leaves the view unchanged. Otherwise each value is clamped to
            // its range.
            if (double.IsNaN(lat) || double.IsNaN(lon) || double.IsNaN(zoomNovo)) return;
            lat0 = Math.Max(-LatitudeMaxima, Math.Min(LatitudeMaxima, lat));
            lon0 = NormalizarLongitude(lon);
            zoom = Math.Max(ZoomMinimo, Math.Min(ZoomMaximo, zoomNovo));
            Invalidate();
        }

        private void CalcularVistaInicial(VisaoGlobo v) {
            double sx = 0, sy = 0, sz = 0, tot = 0;
            // Longitude is averaged as a weighted vector sum, so 170 and -170 average to -180
            // rather than 0. Latitude is a plain weighted mean. Each point weighs at least 1, so
            // zero-byte points still count.
            foreach (PontoGlobo p in v.Pontos) {
                double peso = Math.Max(1.0, p.Bytes);
                sx += peso * Math.Cos(p.Longitude * Rad);
                sy += peso * Math.Sin(p.Longitude * Rad);
                sz += peso * p.Latitude;
                tot += peso;
            }
            // tot stays at zero only for an empty list, and then the fixed start view is used.
            if (tot <= 0) { vistaLat = VistaLatitudeInicial; vistaLon = VistaLongitudeInicial; return; }
            vistaLon = NormalizarLongitude(Math.Atan2(sy, sx) / Rad);
            vistaLat = Math.Max(-LatitudeMaxima, Math.Min(LatitudeMaxima, sz / tot));
        }

        #endregion

        #region Mapa (RPM1)

        /// <summary>Lê o atlas RPM1: cabeçalho de 8 bytes e, por polígono, nome de duas letras, contagem e pontos em centésimos de grau.</summary>
        public static int CarregarMapa(string caminho) {
            // The lock is held for the whole load, so readers never see a partly replaced atlas.
            lock (travaMapa) {
                // Clearing first means that every failure below leaves an empty atlas, an error
                // text and a new version number.
                LimparMapa();
                mCaminho = caminho ?? "";
                if (mCaminho.Length == 0) { mErro = "caminho do mapa não definido"; return 0; }
                byte[] arq;
                try {
                    var info = new FileInfo(mCaminho);
                    if (!info.Exists) { mErro = "arquivo do mapa não encontrado"; return 0; }
                    // The file size is checked before reading, so an oversized file is never
                    // loaded into memory.
                    if (info.Length > MapaMaxBytes) { mErro = "arquivo do mapa grande demais"; return 0; }
                    arq = File.ReadAllBytes(mCaminho);
                } catch (IOException ex) {
                    mErro = "falha ao ler o mapa: " + ex.GetType().Name; return 0;
                } catch (UnauthorizedAccessException) {
                    mErro = "sem permissão para ler o mapa"; return 0;
                } catch (ArgumentException) {
                    mErro = "caminho do mapa inválido"; return 0;
                } catch (NotSupportedException) {
                    mErro = "caminho do mapa inválido"; return 0;
                } catch (System.Security.SecurityException) {
                    mErro = "sem permissão para ler o mapa"; return 0;
                }
                // Four magic bytes come first. The int32 at offset 4 is the polygon count, read by
                // BitConverter in the machine's byte order.
                if (arq.Length < 8 || arq[0] != 'R' || arq[1] != 'P' || arq[2] != 'M' || arq[3] != '1') {
                    mErro = "arquivo do mapa inválido (cabeçalho)"; return 0;
                }
                int nPol = BitConverter.ToInt32(arq, 4);
                if (nPol <= 0 || nPol > MapaMaxPoligonos) { mErro = "arquivo do mapa inválido (polígonos)"; return 0; }
                var ini = new int[nPol]; var qtd = new int[nPol];
                var nomes = new string[nPol];
                var lats = new List<double>();
                var lons = new List<double>();
                int off = 8, total = 0;
                for (int i = 0; i < nPol; i++) {
                    // Each polygon record starts with 6 bytes, two name characters and an int32
                    // point count, followed by 4 bytes per point.
                    if (off + 6 > arq.Length) { mErro = "arquivo do mapa truncado"; return 0; }
                    int qtdPontos = BitConverter.ToInt32(arq, off + 2);
                    nomes[i] = ((char)arq[off]).ToString() + ((char)arq[off + 1]).ToString();
                    off += 6;
                    if (qtdPontos < 4 || qtdPontos > MapaMaxPontosPoligono) { mErro = "arquivo do mapa inválido (pontos)"; return 0; }
                    // The multiplication is done in long, so a huge count cannot overflow past the
                    // length check.
                    if (off + 4L * qtdPontos > arq.Length) { mErro = "arquivo do mapa truncado"; return 0; }
                    if (total + qtdPontos > MapaMaxPontosTotal) { mErro = "arquivo do mapa grande demais"; return 0; }
                    ini[i] = total; qtd[i] = qtdPontos;
                    for (int j = 0; j < qtdPontos; j++) {
                        // Each point is two int16 values in hundredths of a degree, longitude
                        // first. For example, 18000 is 180.00.
                        lons.Add(BitConverter.ToInt16(arq, off) / 100.0);
                        lats.Add(BitConverter.ToInt16(arq, off + 2) / 100.0);
                        off += 4;
                    }
                    total += qtdPontos;
                }
                // Sines and cosines are computed once here, so each repaint needs only
                // multiplications to rotate the atlas.
                var sinLat = new double[total]; var cosLat = new double[total];
                var sinLon = new double[total]; var cosLon = new double[total];
                for (int k = 0; k < total; k++) {
                    double a = lats[k] * Rad, b = lons[k] * Rad;
                    sinLat[k] = Math.Sin(a); cosLat[k] = Math.Cos(a);
                    sinLon[k] = Math.Sin(b); cosLon[k] = Math.Cos(b);
                }
                // New arrays are published only after the whole file parsed, and the version bump
                // invalidates every background cache.
                mSinLat = sinLat; mCosLat = cosLat; mSinLon = sinLon; mCosLon = cosLon;
                mIni = ini; mQtd = qtd; mPoligonos = nPol; mPontos = total; mVersao++;
                // The flat copy keeps the raw coordinates and two-letter names for
                // PoligonosParaMapaPlano.
                mPlano = new MapaVetorial(nomes, ini, qtd, lons.ToArray(), lats.ToArray());
                return nPol;
            }
        }

        private static void LimparMapa() {
            mSinLat = new double[0]; mCosLat = new double[0]; mSinLon = new double[0]; mCosLon = new double[0];
            mIni = new int[0]; mQtd = new int[0];
            mPoligonos = 0; mPontos = 0; mErro = "";
            // The version changes even on a clear, so a cached background that still shows the old
            // continents is redrawn.
            mVersao += 1;
            mPlano = null;
        }

        /// <summary>Snapshot do mapa em formato plano, recarregando conforme ArquivoMapa atual.</summary>
        public static MapaVetorial PoligonosParaMapaPlano() {
            GarantirMapa();
            lock (travaMapa) return mPlano;
        }

        /// <summary>Carrega o mapa quando o caminho muda ou ainda não foi aberto, sem repintar.</summary>
        private static void GarantirMapa() {
            string c = ArquivoMapa ?? "";
            // CarregarMapa records the path even when it fails, so a bad path is tried once, not
            // on every paint, until ArquivoMapa changes. The first call always loads, because
            // mCaminho starts out null.
            lock (travaMapa) if (mCaminho != null && mCaminho == c) return;
            CarregarMapa(c);
        }

        #endregion

        #region Pintura

        private static int AlturaCab { get { return Tema.D(40); } }
        private static int AlturaLinhaProcesso { get { return Tema.D(AlturaLinhaProcessoRel); } }
        private static int AlturaTituloLista { get { return Tema.D(26); } }
        private static int AlturaMaisProgramas { get { return Tema.D(24); } }
        private static Font FonteTitulo { get { return Tema.Mono(7.5f); } }
        private static Font FonteRodape { get { return Tema.Sans(8f); } }
        private static Font FonteCartaoTitulo { get { return Tema.SansSemi(9.5f); } }
        private static Font FonteCartaoDetalhe { get { return Tema.Sans(8.5f); } }
        private static Font FonteCartaoBotao { get { return Tema.SansSemi(9f); } }

        /// <summary>Divide a placa em cabeçalho, globo, lista e rodapé conforme o tamanho atual.</summary>
        private void Medir() {
            int largura = Width, altura = Height;
            int margem = Tema.D(14);
            rCab = new Rectangle(margem, 0, Math.Max(0, largura - 2 * margem), AlturaCab);
            int miolo = Math.Max(0, largura - 2 * margem);
            int largRodape = Desenho.Largura(TextoRodape(), FonteRodape);
            int largNao = Desenho.Largura(TextoNaoLocalizados(), FonteRodape);
            // The footer uses two lines only when the not-located text exists and, with a 16-unit
            // gap, does not fit beside the footer text.
            bool duasLinhas = largNao > 0 && largRodape + largNao + Tema.D(16) > miolo;
            linhasRodape = duasLinhas ? 2 : 1;
            int altLinha = Tema.D(17);
            // An available view always reserves a footer line, even when both texts are empty, so
            // the hint has room.
            bool temRodape = largRodape > 0 || largNao > 0 || visao != null && visao.Disponivel;
            int altRodape = temRodape ? linhasRodape * altLinha + Tema.D(10) : Tema.D(10);
            rRodape = new Rectangle(margem, Math.Max(0, altura - altRodape), miolo, altRodape);
            Rectangle corpo = new Rectangle(margem, AlturaCab, miolo, Math.Max(0, altura - AlturaCab - altRodape - Tema.D(4)));
            listaMostrada = visao != null && visao.Disponivel;
            listaEmColunas = false;
            colunasLista = 1;
            rAcao = Rectangle.Empty;
            rEstado = Rectangle.Empty;
            // Without the list the globe is the largest square centred in the body. An unavailable
            // view also measures its message and button.
            if (!listaMostrada) {
                int lado = Math.Max(0, Math.Min(corpo.Width, corpo.Height));
                rGlobo = new Rectangle(corpo.X + (corpo.Width - lado) / 2, corpo.Y + (corpo.Height - lado) / 2, lado, lado);
                rLista = Rectangle.Empty;
                if (visao != null && !visao.Disponivel) MedirEstado();
            } else if (largura >= Tema.D(520)) {
                int largLista = Math.Max(Tema.D(210), Math.Min(Tema.D(280), (int)(corpo.Width * 0.36)));
                int vao = Tema.D(16);
                int largGlobo = Math.Max(0, corpo.Width - largLista - vao);
                int ladoAoLado = Math.Max(0, Math.Min(largGlobo, corpo.Height));
                int altLista = AlturaTituloLista + LinhasListaEmColunas * AlturaLinhaProcesso;
                int altAcima = Math.Max(0, corpo.Height - altLista - vao);
                int ladoAcima = Math.Min(corpo.Width, altAcima);
                if (ladoAcima >= ladoAoLado * GanhoMinimoListaAbaixo) {
                    listaEmColunas = true;
                    colunasLista = Math.Max(1, corpo.Width / Tema.D(LarguraMinColunaLista));
                    rGlobo = new Rectangle(corpo.X + (corpo.Width - ladoAcima) / 2, corpo.Y + (altAcima - ladoAcima) / 2, ladoAcima, ladoAcima);
                    rLista = new Rectangle(corpo.X, corpo.Bottom - altLista, corpo.Width, altLista);
                } else {
                    rGlobo = new Rectangle(corpo.X + (largGlobo - ladoAoLado) / 2, corpo.Y + (corpo.Height - ladoAoLado) / 2, ladoAoLado, ladoAoLado);
                    rLista = new Rectangle(corpo.Right - largLista, corpo.Y, Math.Min(largLista, corpo.Width), corpo.Height);
                }
            } else {
                // Narrow layout. The globe takes the full width but leaves 160 units for the list
                // when it can, never shrinks below 100 units (or the width), and never exceeds the
                // body.
                int lado = Math.Min(corpo.Width, corpo.Height - Tema.D(160));
                lado = Math.Max(Math.Min(Tema.D(100), corpo.Width), lado);
                lado = Math.Max(0, Math.Min(lado, Math.Min(corpo.Width, corpo.Height)));
                rGlobo = new Rectangle(corpo.X + (corpo.Width - lado) / 2, corpo.Y, lado, lado);
                int topoLista = rGlobo.Bottom + Tema.D(8);
                rLista = new Rectangle(corpo.X, topoLista, corpo.Width, Math.Max(0, corpo.Bottom - topoLista));
            }
            // The card is measured last, because its position and width come from rGlobo.
            MedirCartao();
        }

        private void AdicionarBotao(int id, string rotulo, bool primario) {
            var b = new BotaoCartao();
            b.Id = id; b.Rotulo = rotulo; b.Primario = primario;
            botoes.Add(b);
        }

        /// <summary>Monta os botoes e o retangulo do cartao, ou zera tudo quando nao ha nada a pedir; posiciona a caixa do nome.</summary>
        private void MedirCartao() {
            botoes.Clear();
            rCartao = Rectangle.Empty;
            rCaixaNome = Rectangle.Empty;
            rTituloCartao = Rectangle.Empty;
            rDetalheCartao = Rectangle.Empty;
            bool emProposta = modoProposta;
            // A card appears only for an available view, either in proposal mode or when the view
            // asks for one, and only once the globe has a width.
            if (visao != null && visao.Disponivel && (emProposta || visao.CartaoOrigem != OrigemEnderecoGlobo.CartaoNenhum) && rGlobo.Width > 0) {
                if (emProposta) {
                    AdicionarBotao(BotSalvar, RotuloSalvar, true);
                    AdicionarBotao(BotCancelarProp, RotuloCancelar, false);
                    tituloCartao = TextoTituloProposta;
                    detalheCartao = propostaDetalhe;
                } else {
                    if (visao.CartaoOrigem == OrigemEnderecoGlobo.CartaoProposto) {
                        AdicionarBotao(BotSim, RotuloSim, true);
                        AdicionarBotao(BotCorrigir, RotuloCorrigir, false);
                    } else if (visao.CartaoOrigem == OrigemEnderecoGlobo.CartaoEscolher) {
                        AdicionarBotao(BotEscolher, RotuloEscolherNoMapa, true);
                    } else if (visao.CartaoOrigem == OrigemEnderecoGlobo.CartaoWindows) {
                        AdicionarBotao(BotCancelarWin, RotuloCancelar, true);
                    }
                    // The Windows location button is offered only next to another button, and
                    // never on the Windows card itself.
                    if (botoes.Count > 0 && visao.OfereceWindows && visao.CartaoOrigem != OrigemEnderecoGlobo.CartaoWindows)
                        AdicionarBotao(BotWindows, RotuloLocalizacaoWindows, false);
                    tituloCartao = visao.CartaoTitulo;
                    detalheCartao = visao.CartaoDetalhe;
                }
                int margem = Tema.D(CartaoMargem);
                int pad = Tema.D(CartaoPadding);
                int larg = Math.Min(Tema.D(CartaoLargura), rGlobo.Width - 2 * margem);
                // A card with no buttons, or one narrower than the minimum, is dropped; rCartao
                // then stays empty, and so does every hit test on it.
                if (botoes.Count <= 0 || larg < Tema.D(CartaoLarguraMinima)) {
                    botoes.Clear();
                } else {
                    int x = rGlobo.X + margem, y0 = rGlobo.Y + margem;
                    int miolo = larg - 2 * pad;
                    int cx = x + pad, yy = y0 + pad;
                    int espaco = Tema.D(CartaoEspaco);
                    rTituloCartao = new Rectangle(cx, yy, miolo, Tema.D(CartaoAlturaTitulo));
                    yy = rTituloCartao.Bottom;
                    if (detalheCartao.Length > 0) {
                        int h = Desenho.AlturaParagrafo(detalheCartao, FonteCartaoDetalhe, miolo);
                        rDetalheCartao = new Rectangle(cx, yy + Tema.D(2), miolo, h);
                        yy = rDetalheCartao.Bottom;
                    }
                    if (emProposta) {
                        yy += espaco;
                        rCaixaNome = new Rectangle(cx, yy, miolo, Tema.D(CaixaNomeAltura));
                        yy = rCaixaNome.Bottom;
                    }
                    yy += espaco;
                    int bx = cx, by = yy, altB = Tema.D(30), gap = Tema.D(8);
                    foreach (BotaoCartao b in botoes) {
                        int w = Math.Min(miolo, Desenho.Largura(b.Rotulo, FonteCartaoBotao) + 2 * Tema.D(CartaoPaddingBotao));
                        // A button that would overflow the row moves to a new row. The first
                        // button in a row is never moved, even when it alone is too wide, and its
                        // width is already capped at the row width.
                        if (bx + w > cx + miolo && bx > cx) { bx = cx; by += altB + gap; }
                        b.R = new Rectangle(bx, by, w, altB);
                        bx += w + gap;
                    }
                    yy = by + altB;
                    // The card's height runs from its top to the last button row plus the bottom
                    // padding.
                    rCartao = new Rectangle(x, y0, larg, yy + pad - y0);
                }
            }
            bool mostraCaixa = emProposta && !rCaixaNome.IsEmpty;
            if (mostraCaixa) {
                int padCaixa = Tema.D(CaixaNomePadding);
                int altCaixa = caixaNome.Height;
                // The text box sits inside the drawn rounded frame with horizontal padding and is
                // centred vertically using its own height. It is at least 10 pixels wide.
                Rectangle limites = new Rectangle(rCaixaNome.X + padCaixa,
                    rCaixaNome.Y + Math.Max(0, (rCaixaNome.Height - altCaixa) / 2),
                    Math.Max(10, rCaixaNome.Width - 2 * padCaixa), altCaixa);
                // Bounds are set only when they change, since Medir runs on every paint and mouse
                // move.
                if (caixaNome.Bounds != limites) caixaNome.Bounds = limites;
            }
            if (caixaNome.Visible != mostraCaixa) caixaNome.Visible = mostraCaixa;
        }

        /// <summary>Mede o texto e o botão do estado indisponível, centrados no globo.</summary>
        private void MedirEstado() {
            string s = visao.Estado;
            // The message width is at most the card width and 32 units less than the globe. The
            // text and button are then centred as one block.
            int lw = Math.Max(0, Math.Min(Tema.D(CartaoLargura), rGlobo.Width - Tema.D(32)));
            int altTxt = Desenho.AlturaParagrafo(s, Tema.Sans(9.5f), lw);
            bool temAcao = visao.TextoAcao.Length > 0;
            int altBtn = Tema.D(34), gap = Tema.D(14);
            int bloco = altTxt + (temAcao ? gap + altBtn : 0);
            int top = rGlobo.Y + (rGlobo.Height - bloco) / 2;
            int cx = rGlobo.X + rGlobo.Width / 2;
            rEstado = new Rectangle(cx - lw / 2, top, lw, altTxt);
            if (temAcao) {
                int bw = Math.Min(Desenho.Largura(visao.TextoAcao, Tema.SansSemi(9f)) + Tema.D(36), Math.Max(Tema.D(60), rGlobo.Width - Tema.D(16)));
                rAcao = new Rectangle(cx - bw / 2, top + altTxt + gap, bw, altBtn);
            }
        }

        private int LinhasQueCabem() {
            if (!listaMostrada || visao == null || visao.Pontos.Count == 0 || rLista.IsEmpty) return 0;
            int n = visao.Processos.Count;
            int avail = rLista.Height - AlturaTituloLista;
            if (avail <= 0) return 0;
            // Example: 226 units of space and 50-unit rows give 4 rows. In one column, 6 programs
            // leave (226 - 24) / 50 = 4 rows and a "+2 programas" line, while exactly 4 programs
            // use all 4 rows without that line.
            int coluna = avail / AlturaLinhaProcesso;
            // Com colunas, o aviso de mais programas vai no título e não ocupa linha.
            if (listaEmColunas) return Math.Min(n, coluna * colunasLista);
            if (n <= coluna) return n;
            return Math.Max(0, (avail - AlturaMaisProgramas) / AlturaLinhaProcesso);
        }

        /// <summary>Quantas linhas da lista cabem agora, na medida que o cliente está exibindo.</summary>
        public int ProcessosVisiveis { get { Medir(); return LinhasQueCabem(); } }

        /// <summary>Se a lista está em colunas, na medida atual.</summary>
        public bool ListaEmColunas { get { Medir(); return listaEmColunas; } }

        /// <summary>Retângulo da linha <paramref name="indice"/>, em colunas ou em lista única.</summary>
        public Rectangle RetanguloProcesso(int indice) {
            Medir();
            if (indice < 0 || indice >= LinhasQueCabem()) return Rectangle.Empty;
            if (listaEmColunas) {
                int vao = Tema.D(VaoColunasLista);
                int largCol = Math.Max(0, (rLista.Width - (colunasLista - 1) * vao) / colunasLista);
                // Rows fill across the columns first. With two columns, index 3 is in column 1 of
                // row 1.
                int coluna = indice % colunasLista, atual = indice / colunasLista;
                return new Rectangle(rLista.X + coluna * (largCol + vao),
                    rLista.Y + AlturaTituloLista + atual * AlturaLinhaProcesso,
                    largCol, AlturaLinhaProcesso - Tema.D(2));
            }
            // The 2-unit gap left under each row keeps highlighted rows from touching.
            return new Rectangle(rLista.X, rLista.Y + AlturaTituloLista + indice * AlturaLinhaProcesso,
                rLista.Width, AlturaLinhaProcesso - Tema.D(2));
        }

        private int LinhaEm(Point p) {
            int n = LinhasQueCabem();
            for (int i = 0; i < n; i++) if (RetanguloProcesso(i).Contains(p)) return i;
            return -1;
        }

        /// <summary>
        /// Half the square minus the margin, times the zoom, and never below 1. Above zoom 1 the
        /// sphere is larger than rGlobo, and painting relies on the rounded clip.
        /// </summary>
        private double RaioGlobo { get { return Math.Max(1.0, (rGlobo.Width / 2.0 - Tema.F(MargemGlobo)) * zoom); } }
        private float CentroX { get { return rGlobo.X + rGlobo.Width / 2.0f; } }
        private float CentroY { get { return rGlobo.Y + rGlobo.Height / 2.0f; } }

        /// <summary>Volume do ponto conforme o filtro de processo.</summary>
        private double BytesDoPonto(PontoGlobo p, out bool destaque) {
            destaque = false;
            // With a filter, the size comes from the selected program's parts only. A point
            // without such parts keeps its full volume, and destaque stays false.
            if (processoSelecionado.Length == 0) return p.Bytes;
            double som = 0;
            foreach (ParteGlobo pt in p.Partes) if (pt.ChaveProcesso == processoSelecionado) { som += pt.Bytes; destaque = true; }
            return destaque ? som : p.Bytes;
        }

        private float RaioDe(PontoGlobo p, out bool destaque) {
            return (float)RaioPonto(BytesDoPonto(p, out destaque), maiorBytes, Tema.F(RaioPontoMin), Tema.F(RaioPontoMax));
        }

        private static ParteGlobo Dominante(PontoGlobo p, string chave) {
            ParteGlobo d = null;
            foreach (ParteGlobo pt in p.Partes)
                if (chave.Length > 0 && pt.ChaveProcesso != chave) continue;
                else if (d == null || pt.Bytes > d.Bytes) d = pt;
            return d;
        }

        public PontoGlobo PontoEm(Point p) {
            Medir();
            if (visao == null || !visao.Disponivel || !rGlobo.Contains(p)) return null;
            double R = RaioGlobo;
            float cx = CentroX, cy = CentroY;
            double melhor = double.MaxValue;
            PontoGlobo achado = null;
            foreach (PontoGlobo pt in visao.Pontos) {
                double x, y;
                // Far-side points are skipped, so a hidden destination can never be hovered.
                if (!Projetar(pt.Latitude, pt.Longitude, lat0, lon0, R, out x, out y)) continue;
                bool dummy;
                double raio = RaioDe(pt, out dummy) + Tema.D(4);
                double d = Math.Sqrt((cx + x - p.X) * (cx + x - p.X) + (cy + y - p.Y) * (cy + y - p.Y));
                // Among the points whose radius plus 4 units contains the cursor, the nearest
                // centre wins, so overlapping markers resolve to the closest one.
                if (d <= raio && d < melhor) { melhor = d; achado = pt; }
            }
            return achado;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Desenho.Preparar(g);
            g.Clear(Tema.Fundo);
            // Below this size nothing but the cleared background is drawn.
            if (Width <= 2 || Height <= 2) return;
            // The atlas is loaded before layout, so a change to ArquivoMapa takes effect on the
            // next paint.
            GarantirMapa();
            Medir();
            RectangleF placa = new RectangleF(0f, 0f, Width, Height);
            Desenho.Preencher(g, placa, Tema.F(12f), Tema.Cartao);
            Desenho.Contornar(g, placa, Tema.F(12f), Tema.Borda, 1f);
            Rectangle clip = e.ClipRectangle;
            if (clip.IntersectsWith(rCab)) PintarCabecalho(g);
            // Regions are painted only when they meet the clip rectangle, so the timer's
            // Invalidate(rGlobo) redraws the globe without the list and footer.
            if (clip.IntersectsWith(rGlobo)) PintarGlobo(g);
            if (visao != null && !visao.Disponivel) {
                if (clip.IntersectsWith(rGlobo)) PintarEstadoIndisponivel(g);
            } else if (listaMostrada && clip.IntersectsWith(rLista)) {
                PintarLista(g);
            }
            if (clip.IntersectsWith(rRodape)) PintarRodape(g);
            if (CartaoVisivel && clip.IntersectsWith(rCartao)) PintarCartao(g);
            // The tooltip is painted last so it lies above the card and the list; during a drag it
            // is hidden.
            if ((hoverPonto != null || hoverOrigem) && !arrastando) PintarDica(g);
        }

        private void PintarCartao(Graphics g) {
            float raio = Tema.F(CartaoRaio);
            Desenho.Preencher(g, rCartao, raio, Tema.FundoDica);
            Desenho.Contornar(g, rCartao, raio, Tema.BordaBotao, 1f);
            Desenho.Texto(g, tituloCartao, FonteCartaoTitulo, rTituloCartao, Tema.TextoPrimario);
            if (!rDetalheCartao.IsEmpty)
                Desenho.Texto(g, detalheCartao, FonteCartaoDetalhe, rDetalheCartao, Tema.TextoSecundario, Paragrafo);
            if (!rCaixaNome.IsEmpty) {
                Desenho.Preencher(g, rCaixaNome, Tema.F(CaixaNomeRaio), Tema.Fundo);
                Desenho.Contornar(g, rCaixaNome, Tema.F(CaixaNomeRaio), caixaNome.Focused ? Tema.Foco : Tema.BordaBotao, 1f);
            }
            for (int i = 0; i < botoes.Count; i++) {
                BotaoCartao b = botoes[i];
                bool habilitado = BotaoHabilitado(b.Id);
                bool sobre = habilitado && i == hoverBotao;
                bool pressionado = habilitado && b.Id == pressBotaoId;
                float raioBotao = Tema.F(CartaoRaioBotao);
                Color corTexto;
                if (b.Primario) {
                    // A disabled primary button is drawn as a faint tint of the green, and its
                    // text turns muted.
                    Color fundo = !habilitado ? Tema.Mistura(Tema.FundoDica, Tema.VerdeForte, 0.25f) : sobre ? Tema.Verde : Tema.VerdeForte;
                    if (pressionado) fundo = Tema.Mistura(fundo, Color.Black, 0.12f);
                    Desenho.Preencher(g, b.R, raioBotao, fundo);
                    corTexto = habilitado ? Tema.TextoSobreVerde : Tema.TextoMudo;
                } else {
                    Desenho.Preencher(g, b.R, raioBotao, sobre ? Tema.Hover : Tema.FundoBotao);
                    Desenho.Contornar(g, b.R, raioBotao, Tema.BordaBotao, 1f);
                    corTexto = Tema.TextoPrimario;
                }
                Desenho.Texto(g, b.Rotulo, FonteCartaoBotao, b.R, corTexto, LinhaCentro);
            }
        }

        private void PintarMarcadorProposta(Graphics g, float cx, float cy, float R) {
            double x, y;
            // The proposed point is drawn only while it is on the visible side.
            if (!Projetar(propostaLat, propostaLon, lat0, lon0, R, out x, out y)) return;
            float px = cx + (float)x, py = cy + (float)y;
            float raio = Tema.F(RaioMarcadorProposta);
            Desenho.Ponto(g, px, py, raio, Color.FromArgb(AlfaMarcadorProposta, corPlaca));
            using (Pen pena = new Pen(corPlaca, Tema.F(LarguraMarcadorProposta))) {
                pena.DashStyle = DashStyle.Dash;
                g.DrawEllipse(pena, px - raio, py - raio, 2f * raio, 2f * raio);
            }
            Desenho.Ponto(g, px, py, Tema.F(RaioCentroProposta), corPlaca);
        }

        private void PintarCabecalho(Graphics g) {
            Rectangle r = rCab;
            r.Width = Math.Max(0, r.Width - reservaCabecalho);
            if (r.Width < Tema.D(40)) return;
            // While no view has been assigned the header shows a loading text. An unavailable view
            // shows nothing here, because its state appears inside the globe.
            string estado = visao == null ? "Carregando…" : visao.Disponivel ? visao.Estado : "";
            // The state text is right-aligned and limited to half the header, and the title takes
            // what is left minus a 12-unit gap.
            int largEstado = Math.Min(Desenho.Largura(estado, Tema.Sans(8.25f)) + 2, r.Width / 2);
            Desenho.Texto(g, "DESTINOS NO GLOBO", FonteTitulo,
                new Rectangle(r.X, r.Y, Math.Max(0, r.Width - largEstado - Tema.D(12)), r.Height), Tema.TextoSecundario);
            if (largEstado > 2)
                Desenho.Texto(g, estado, Tema.Sans(8.25f), new Rectangle(r.Right - largEstado, r.Y, largEstado, r.Height), Tema.TextoMudo, LinhaDireita);
        }

        private void PintarRodape(Graphics g) {
            Rectangle r = rRodape;
            if (r.Width < Tema.D(40)) return;
            string rodape = TextoRodape();
            string naoLocalizados = TextoNaoLocalizados();
            bool disponivel = visao != null && visao.Disponivel;
            int altLinha = Tema.D(17);
            int vao = Tema.D(16);
            Font fonte = FonteRodape;
            int largRodape = Desenho.Largura(rodape, fonte);
            int largNao = Desenho.Largura(naoLocalizados, fonte);
            int largDica = Desenho.Largura(TextoDicaGiro, fonte);
            int y = r.Y + Tema.D(2);
            if (linhasRodape == 1) {
                // The footer text is shortened so that it ends 16 units before the right-aligned
                // not-located count.
                int w = largNao > 0 ? Math.Min(largRodape, r.Width - largNao - vao) : Math.Min(largRodape, r.Width);
                if (w > 0) Desenho.Texto(g, rodape, fonte, new Rectangle(r.X, y, w, altLinha), Tema.TextoMudo);
                if (largNao > 0)
                    Desenho.Texto(g, naoLocalizados, fonte, new Rectangle(r.Right - largNao, y, largNao, altLinha), Tema.TextoSecundario, LinhaDireita);
                // The drag hint is placed 24 units after the footer text, and only when it fits
                // entirely before the count or the right edge.
                int xDica = r.X + Math.Max(0, w) + Tema.D(24);
                int limite = (largNao > 0 ? r.Right - largNao : r.Right) - Tema.D(24);
                if (disponivel && xDica + largDica <= limite)
                    Desenho.Texto(g, TextoDicaGiro, fonte, new Rectangle(xDica, y, largDica, altLinha), Tema.TextoMudo);
            } else {
                Desenho.Texto(g, rodape, fonte, new Rectangle(r.X, y, Math.Min(largRodape, r.Width), altLinha), Tema.TextoMudo);
                int y2 = y + altLinha;
                Desenho.Texto(g, naoLocalizados, fonte, new Rectangle(r.X, y2, Math.Min(largNao, r.Width), altLinha), Tema.TextoSecundario);
                int xDica = r.X + largNao + Tema.D(24);
                if (disponivel && xDica + largDica <= r.Right)
                    Desenho.Texto(g, TextoDicaGiro, fonte, new Rectangle(xDica, y2, largDica, altLinha), Tema.TextoMudo);
            }
        }

        private static Color Oceano { get { return Tema.CartaoInterno; } }
        private static Color Terra { get { return Tema.Mistura(Tema.CartaoInterno, Tema.BordaBotao, 0.85f); } }
        private static Color Fronteira { get { return Tema.Mistura(Terra, Tema.TextoMudo, 0.3f); } }

        private void PintarGlobo(Graphics g) {
            if (rGlobo.Width < Tema.D(40) || rGlobo.Height < Tema.D(40)) return;
            float cx = CentroX, cy = CentroY;
            float R = (float)RaioGlobo;
            // The cached background is used when it can be built. Otherwise the background is
            // painted directly, inside a saved state because PintarFundoGlobo leaves its own clip
            // behind.
            if (GarantirFundo(R)) {
                g.DrawImageUnscaled(fundoCache, rGlobo.X, rGlobo.Y);
            } else {
                GraphicsState estadoFundo = g.Save();
                PintarFundoGlobo(g, cx, cy, R, rGlobo);
                g.Restore(estadoFundo);
            }
            GraphicsState estado = g.Save();
            // Arcs, points and markers are clipped to the rounded window, so a zoomed sphere does
            // not spill into the list or the footer.
            using (GraphicsPath recorte = Desenho.Arredondado(rGlobo, Tema.F(RaioJanelaGlobo))) g.SetClip(recorte);
            if (visao != null && visao.Disponivel) {
                PintarArcos(g);
                PintarPontos(g, cx, cy, R);
                PintarOrigem(g, cx, cy, R);
                if (modoProposta && propostaTemPonto) PintarMarcadorProposta(g, cx, cy, R);
            }
            if (visao != null && !visao.Disponivel) {
                // An unavailable view dims the sphere with a translucent veil in the card colour.
                using (SolidBrush veu = new SolidBrush(Color.FromArgb(185, Tema.Cartao)))
                    g.FillEllipse(veu, cx - R, cy - R, 2f * R, 2f * R);
            }
            g.Restore(estado);
            if (visao != null && visao.Disponivel) PintarLegendaEIndicador(g);
            // When zoomed, the sphere fills the window corners, so the window edge gets an
            // outline.
            if (zoom > 1.0) Desenho.Contornar(g, rGlobo, Tema.F(RaioJanelaGlobo), Tema.Borda, 1f);
        }

        private void PintarLegendaEIndicador(Graphics g) {
            Font fonte = Tema.Sans(8f);
            int alt = Tema.D(16);
            int margem = Tema.D(8);
            int y = rGlobo.Bottom - margem - alt;
            string texto = pausado ? TextoPausado : TextoGirando;
            if (giroAutomatico) {
                int w = Desenho.Largura(texto, fonte) + 2;
                Desenho.Texto(g, texto, fonte, new Rectangle(rGlobo.Right - margem - w, y, w, alt), Tema.TextoSecundario, LinhaDireita);
            }
            // The legend appears only while at least one particle is animating.
            if (ParticulasAtivas > 0) {
                int x = rGlobo.X + margem;
                int vao = Tema.D(14);
                int raio = Tema.D(4);
                string[] rotulos = { TextoLegendaRecebido, TextoLegendaEnviado };
                Color[] cores = { corPlaca, GraficoFluxo.CorEnviados };
                for (int i = 0; i < 2; i++) {
                    Desenho.Ponto(g, x + raio, y + alt / 2f, raio, cores[i]);
                    int w = Desenho.Largura(rotulos[i], fonte) + 2;
                    Desenho.Texto(g, rotulos[i], fonte, new Rectangle(x + 2 * raio + Tema.D(5), y, w, alt), Tema.TextoSecundario);
                    x += 2 * raio + Tema.D(5) + w + vao;
                }
            }
        }

        private void PintarOrigem(Graphics g, float cx, float cy, float R) {
            if (!visao.TemOrigem) return;
            double x, y;
            // The origin marker is skipped when the origin is on the far side. The label is placed
            // to the right of the outer ring.
            if (!Projetar(visao.OrigemLatitude, visao.OrigemLongitude, lat0, lon0, R, out x, out y)) return;
            float px = cx + (float)x, py = cy + (float)y;
            float raio = Tema.F(RaioOrigem);
            using (Pen externo = new Pen(Color.FromArgb(AlfaOrigemExterno, corPlaca), Tema.F(1f))) {
                float re = Tema.F(RaioOrigemExterno);
                g.DrawEllipse(externo, px - re, py - re, 2f * re, 2f * re);
            }
            Desenho.Ponto(g, px, py, raio, Oceano);
            using (Pen anel = new Pen(corPlaca, Tema.F(AnelOrigem))) {
                float ra = raio - Tema.F(AnelOrigem) / 2f;
                g.DrawEllipse(anel, px - ra, py - ra, 2f * ra, 2f * ra);
            }
            Font fonte = Tema.SansSemi(8f);
            int w = Desenho.Largura(TextoOrigem, fonte) + 2;
            int alt = Tema.D(16);
            Desenho.Texto(g, TextoOrigem, fonte,
                new Rectangle((int)(px + Tema.F(RaioOrigemExterno) + Tema.D(3)), (int)(py - alt / 2f), w, alt), Tema.TextoPrimario,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                | PreservaGraphics | TextFormatFlags.NoPadding);
        }

        private static void VetorTerra(double lat, double lon, out double x, out double y, out double z) {
            // Unit vector on the sphere, with x toward longitude 0 on the equator, y toward 90
            // east, and z toward the north pole.
            double c = Math.Cos(lat * Rad);
            x = c * Math.Cos(lon * Rad);
            y = c * Math.Sin(lon * Rad);
            z = Math.Sin(lat * Rad);
        }

        /// <summary>Quantas partículas um sentido recebe para a taxa dada, em escala logarítmica.</summary>
        public static int ParticulasParaTaxa(double taxa) {
            if (!(taxa > 0)) return 0;
            // n = 1 + floor(log10(rate/1024 + 1)), clamped to 1..4. Rate 1024 gives 1, 9216 (ratio
            // 10) gives 2, about 101 KB/s gives 3, and about 1 MB/s or more gives 4.
            int n = 1 + (int)Math.Floor(Math.Log10(taxa / TaxaUnidadeParticulas + 1.0));
            return Math.Max(1, Math.Min(MaxParticulasPorDirecao, n));
        }

        /// <summary>Tempo que uma partícula leva para percorrer o arco; mais tráfego, mais rápido.</summary>
        public static double DuracaoTrajetoS(double taxa) {
            if (!(taxa > 0)) return DuracaoTrajetoLentaS;
            // t = log10(rate/1024 + 1) / log10(1025), clamped to [0, 1]. A ratio of about 31.6
            // gives t ≈ 0.5, or about 1.8 s; 1 MiB/s gives t = 1, or 1.0 s.
            double t = Math.Log10(taxa / TaxaUnidadeParticulas + 1.0) / Math.Log10(TaxaTrajetoRapida / TaxaUnidadeParticulas + 1.0);
            t = Math.Max(0.0, Math.Min(1.0, t));
            return DuracaoTrajetoLentaS + (DuracaoTrajetoRapidaS - DuracaoTrajetoLentaS) * t;
        }

        private static ArcoGlobo ConstruirArco(double lat1, double lon1, double lat2, double lon2) {
            double ax, ay, az;
            VetorTerra(lat1, lon1, out ax, out ay, out az);
            double bx, by, bz;
            VetorTerra(lat2, lon2, out bx, out by, out bz);
            double cosAng = Math.Max(-1.0, Math.Min(1.0, ax * bx + ay * by + az * bz));
            // The dot product of the two unit vectors, clamped against rounding, gives the angle
            // between origin and destination.
            double ang = Math.Acos(cosAng);
            double graus = ang / Rad;
            if (double.IsNaN(ang) || graus < ArcoAnguloMinimoGraus || graus > ArcoAnguloMaximoGraus) return null;
            int n = Math.Max(MinSegmentosArco, (int)Math.Ceiling(graus / PassoArcoGraus));
            double sinAng = Math.Sin(ang);
            double altura = Math.Min(1.0, graus / AnguloArcoPleno);
            var arco = new ArcoGlobo();
            arco.N = n;
            arco.Ex = new double[n + 1];
            arco.Ey = new double[n + 1];
            arco.Ez = new double[n + 1];
            for (int i = 0; i <= n; i++) {
                double t = (double)i / n;
                // Spherical linear interpolation. wa and wb keep each sample on the great circle,
                // and at t = 0 and t = 1 they reproduce the two endpoints exactly.
                double wa = Math.Sin((1.0 - t) * ang) / sinAng;
                double wb = Math.Sin(t * ang) / sinAng;
                // The bulge follows sin(πt), so both ends stay on the surface. Example: a
                // 60-degree arc has 20 segments and a midpoint at 1 + 0.15 × 0.667 = 1.1 radii.
                double elevacao = 1.0 + AlturaArcoMax * Math.Sin(Math.PI * t) * altura;
                arco.Ex[i] = elevacao * (wa * ax + wb * bx);
                arco.Ey[i] = elevacao * (wa * ay + wb * by);
                arco.Ez[i] = elevacao * (wa * az + wb * bz);
            }
            return arco;
        }

        private static string ChaveArco(PontoGlobo p) {
            // The round-trip "R" format with the invariant culture gives the same key for
            // identical coordinates, and the key matches arcs across rebuilds.
            return p.Latitude.ToString("R", CultureInfo.InvariantCulture) + "|"
                 + p.Longitude.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>Refaz os arcos da origem aos maiores destinos, preservando a fase das partículas.</summary>
        private void ReconstruirArcos() {
            // Old arcs are indexed by key before the list is replaced, so particles on surviving
            // destinations continue where they were instead of restarting.
            var antigos = new Dictionary<string, ArcoGlobo>();
            foreach (ArcoGlobo a in arcos) antigos[a.Chave] = a;
            var novos = new List<ArcoGlobo>();
            if (visao != null && visao.Disponivel && visao.TemOrigem) {
                var ordem = new List<PontoGlobo>(visao.Pontos);
                // The points are sorted by volume, largest first, so the arc cap keeps the busiest
                // destinations.
                ordem.Sort((p1, p2) => p2.Bytes.CompareTo(p1.Bytes));
                for (int i = 0; i < ordem.Count && novos.Count < MaxArcos; i++) {
                    PontoGlobo pt = ordem[i];
                    ArcoGlobo arco = ConstruirArco(visao.OrigemLatitude, visao.OrigemLongitude, pt.Latitude, pt.Longitude);
                    if (arco == null) continue;
                    arco.Pt = pt;
                    arco.Chave = ChaveArco(pt);
                    arco.Rx = pt.RxAgora;
                    arco.Tx = pt.TxAgora;
                    arco.QtdRx = ParticulasParaTaxa(arco.Rx);
                    arco.QtdTx = ParticulasParaTaxa(arco.Tx);
                    arco.DurRx = DuracaoTrajetoS(arco.Rx);
                    arco.DurTx = DuracaoTrajetoS(arco.Tx);
                    ArcoGlobo velho;
                    if (antigos.TryGetValue(arco.Chave, out velho)) {
                        arco.FaseRx = velho.FaseRx;
                        arco.FaseTx = velho.FaseTx;
                    }
                    novos.Add(arco);
                }
            }
            // The new list always has fresh projection arrays, and the dirty flag makes
            // GarantirArcos fill them before the next use.
            arcos = novos;
            arcosSujos = true;
        }

        /// <summary>Projeta os arcos na vista atual quando ela mudou.</summary>
        private void GarantirArcos() {
            if (arcos.Count == 0) return;
            // Projection is skipped while the arcs are unchanged and the centre, zoom and globe
            // rectangle match those of the last run.
            if (!arcosSujos && acLat == lat0 && acLon == lon0 && acZoom == zoom && acRect == rGlobo) return;
            double R = RaioGlobo;
            double sLat = Math.Sin(lat0 * Rad), cLat = Math.Cos(lat0 * Rad);
            double sLon = Math.Sin(lon0 * Rad), cLon = Math.Cos(lon0 * Rad);
            float cx = CentroX, cy = CentroY;
            foreach (ArcoGlobo a in arcos) {
                int n = a.N + 1;
                if (a.Px == null) {
                    a.Px = new float[n];
                    a.Py = new float[n];
                    a.Oculto = new bool[n];
                }
                a.Trechos.Clear();
                a.Visivel = false;
                var atual = new List<PointF>();
                for (int i = 0; i < n; i++) {
                    // Same rotation as Projetar, written with precomputed sines. Longitude is
                    // turned about the polar axis first, then latitude is tilted. Because the
                    // samples are scaled by elevation, x, y and z can exceed 1.
                    double u = a.Ex[i] * cLon + a.Ey[i] * sLon;
                    double x = a.Ey[i] * cLon - a.Ex[i] * sLon;
                    double y = cLat * a.Ez[i] - sLat * u;
                    double z = sLat * a.Ez[i] + cLat * u;
                    a.Px[i] = cx + (float)(R * x);
                    a.Py[i] = cy - (float)(R * y);
                    // A sample is hidden only when it is behind the sphere and projects inside the
                    // disc. Raised parts of an arc that stick out past the limb stay visible even
                    // from behind.
                    a.Oculto[i] = z < 0 && x * x + y * y < 1.0;
                    if (a.Oculto[i]) {
                        // A hidden sample ends the current run. Runs of fewer than two points
                        // cannot be drawn as lines and are dropped.
                        if (atual.Count >= 2) a.Trechos.Add(atual.ToArray());
                        atual.Clear();
                    } else {
                        a.Visivel = true;
                        atual.Add(new PointF(a.Px[i], a.Py[i]));
                    }
                }
                if (atual.Count >= 2) a.Trechos.Add(atual.ToArray());
            }
            arcosSujos = false;
            acLat = lat0; acLon = lon0; acZoom = zoom; acRect = rGlobo;
        }

        private static bool PosicaoNoArco(ArcoGlobo a, double t, out PointF p) {
            p = PointF.Empty;
            if (t < 0 || t > 1) return false;
            // Linear interpolation between neighbouring samples. With N = 20 and t = 0.37, s =
            // 7.4, so the point lies 40 percent of the way from sample 7 to sample 8. At t = 1 the
            // last segment is used with f = 1.
            double s = t * a.N;
            int i = Math.Min(a.N - 1, (int)Math.Floor(s));
            float f = (float)(s - i);
            // A particle on a segment that touches a hidden sample is not drawn, so dots vanish
            // behind the sphere with their arc.
            if (a.Oculto[i] || a.Oculto[i + 1]) return false;
            p = new PointF(a.Px[i] + (a.Px[i + 1] - a.Px[i]) * f, a.Py[i] + (a.Py[i + 1] - a.Py[i]) * f);
            return true;
        }

        private Color CorDoArco(ArcoGlobo a, out bool destaque) {
            destaque = false;
            bool selecao = processoSelecionado.Length > 0;
            // The arc is highlighted when any part of the destination belongs to the selected
            // program. Its colour then comes from that program's largest part, otherwise from the
            // overall dominant part.
            if (selecao)
                foreach (ParteGlobo pt in a.Pt.Partes)
                    if (pt.ChaveProcesso == processoSelecionado) destaque = true;
            ParteGlobo d = Dominante(a.Pt, destaque ? processoSelecionado : "");
            return Tema.CorSerie(d == null ? -1 : d.Slot, corPlaca);
        }

        private void PintarArcos(Graphics g) {
            if (arcos.Count == 0) return;
            GarantirArcos();
            bool selecao = processoSelecionado.Length > 0;
            // One pen is reused for every arc, changing only its colour. The alpha is strong for
            // highlighted arcs, faint for the others during a selection, and medium with no
            // selection.
            using (Pen pena = new Pen(Color.Black, Tema.F(LarguraArco))) {
                pena.LineJoin = LineJoin.Round;
                pena.StartCap = LineCap.Round;
                pena.EndCap = LineCap.Round;
                foreach (ArcoGlobo a in arcos) {
                    if (!a.Visivel) continue;
                    bool destaque;
                    Color cor = CorDoArco(a, out destaque);
                    pena.Color = Color.FromArgb(selecao ? (destaque ? AlfaArcoDestaque : AlfaArcoEsmaecido) : AlfaArco, cor);
                    foreach (PointF[] parte in a.Trechos) g.DrawLines(pena, parte);
                }
            }
            // Particles are drawn in a second pass, so every dot lies above every arc line.
            foreach (ArcoGlobo a in arcos) {
                if (!a.Visivel) continue;
                bool destaque;
                CorDoArco(a, out destaque);
                // During a selection, particles of dimmed arcs are scaled by 25/80 = 0.3125,
                // matching the alpha ratio of the dimmed lines.
                double fator = selecao && !destaque ? (double)AlfaArcoEsmaecido / AlfaArco : 1.0;
                if (a.QtdTx > 0) PintarParticulas(g, a, a.QtdTx, a.FaseTx, false, GraficoFluxo.CorEnviados, fator);
                if (a.QtdRx > 0) PintarParticulas(g, a, a.QtdRx, a.FaseRx, true, corPlaca, fator);
            }
        }

        private void PintarParticulas(Graphics g, ArcoGlobo a, int n, double fase, bool inverso, Color cor, double fator) {
            float raio = Tema.F(RaioParticula);
            for (int i = 0; i < n; i++) {
                // The dots of one direction are spaced evenly in phase. With n = 2 and phase 0.9
                // the heads are at 0.9 and 0.4.
                double t0 = Frac(fase + (double)i / n);
                // The trail is drawn from the furthest-back dot (k = 3) to the head (k = 0), so
                // the head is on top. Trail positions before the arc start are skipped.
                for (int k = RastroQtd; k >= 0; k--) {
                    double t = t0 - k * RastroPassoT;
                    if (t < 0) continue;
                    PointF p;
                    // Received traffic runs from destination to origin, so its position is
                    // mirrored. Sent traffic runs from origin outward.
                    if (!PosicaoNoArco(a, inverso ? 1.0 - t : t, out p)) continue;
                    float r = raio * (1f - RastroEncolhe * k);
                    int alfa = (int)Math.Round((k == 0 ? AlfaParticula : RastroAlfa[k - 1]) * fator);
                    Desenho.Ponto(g, p.X, p.Y, r, Color.FromArgb(Math.Max(0, Math.Min(255, alfa)), cor));
                }
            }
        }

        /// <summary>Mantém o fundo do globo (oceano, continentes e grade) em cache para a vista atual.</summary>
        private bool GarantirFundo(float R) {
            Size tam = rGlobo.Size;
            int versao;
            // The atlas version is read under the lock and kept with the cache, so a map reload
            // forces a redraw.
            lock (travaMapa) versao = mVersao;
            if (fundoCache != null && fundoCache.Size == tam && fcLat == lat0 && fcLon == lon0 && fcZoom == zoom
                && fcCor == corPlaca.ToArgb() && fcVersao == versao) return true;
            try {
                // The bitmap is reallocated only when the globe size changes. Otherwise the
                // existing bitmap is cleared and repainted.
                if (fundoCache == null || fundoCache.Size != tam) {
                    if (fundoCache != null) fundoCache.Dispose();
                    fundoCache = null;
                    fundoCache = new Bitmap(tam.Width, tam.Height, PixelFormat.Format32bppPArgb);
                }
                using (Graphics gc = Graphics.FromImage(fundoCache)) {
                    gc.Clear(Color.Transparent);
                    Desenho.Preparar(gc);
                    // The background is painted at the bitmap's own centre and origin, and
                    // PintarGlobo later draws it at rGlobo's corner.
                    PintarFundoGlobo(gc, tam.Width / 2f, tam.Height / 2f, R, new Rectangle(0, 0, tam.Width, tam.Height));
                }
                FundosRefeitos++;
                fcLat = lat0; fcLon = lon0; fcZoom = zoom;
                fcCor = corPlaca.ToArgb();
                fcVersao = versao;
                ErroFundo = "";
                return true;
            } catch (ArgumentException ex) {
                ErroFundo = "cache do globo: " + ex.GetType().Name;
            } catch (OutOfMemoryException ex) {
                ErroFundo = "cache do globo: " + ex.GetType().Name;
            } catch (System.Runtime.InteropServices.ExternalException ex) {
                ErroFundo = "cache do globo: " + ex.GetType().Name;
            }
            // After a failure the partial bitmap is discarded and false is returned, so the caller
            // paints the background straight to the screen.
            if (fundoCache != null) { fundoCache.Dispose(); fundoCache = null; }
            return false;
        }

        private void PintarFundoGlobo(Graphics g, float cx, float cy, float R, Rectangle area) {
            using (GraphicsPath recorte = Desenho.Arredondado(area, Tema.F(RaioJanelaGlobo))) g.SetClip(recorte);
            using (Pen anel = new Pen(Color.FromArgb(46, corPlaca), Tema.F(2f)))
            using (Pen brilho = new Pen(Color.FromArgb(18, corPlaca), Tema.F(2.5f))) {
                // Two faint rings just outside the sphere, 4 and 1.5 units out, give it a soft rim
                // in the board colour.
                g.DrawEllipse(brilho, cx - R - Tema.F(4f), cy - R - Tema.F(4f), 2f * (R + Tema.F(4f)), 2f * (R + Tema.F(4f)));
                g.DrawEllipse(anel, cx - R - Tema.F(1.5f), cy - R - Tema.F(1.5f), 2f * (R + Tema.F(1.5f)), 2f * (R + Tema.F(1.5f)));
            }
            using (GraphicsPath esfera = new GraphicsPath()) {
                esfera.AddEllipse(cx - R, cy - R, 2f * R, 2f * R);
                using (PathGradientBrush luz = new PathGradientBrush(esfera)) {
                    luz.CenterColor = Tema.Mistura(Oceano, Tema.BordaInterna, 0.45f);
                    luz.SurroundColors = new[] { Oceano };
                    // The gradient's centre is shifted up and left by 30 percent of the radius,
                    // which reads as light from the upper left.
                    luz.CenterPoint = new PointF(cx - R * 0.3f, cy - R * 0.3f);
                    g.FillPath(luz, esfera);
                }
                GraphicsState estado = g.Save();
                // Continents and the graticule are clipped to the sphere itself, on top of the
                // rounded window clip.
                g.SetClip(esfera, CombineMode.Intersect);
                PintarContinentes(g, cx, cy, R);
                PintarGraticula(g, cx, cy, R);
                g.Restore(estado);
            }
            using (Pen borda = new Pen(Tema.BordaInterna, 1f))
                g.DrawEllipse(borda, cx - R, cy - R, 2f * R, 2f * R);
        }

        private void PintarContinentes(Graphics g, float cx, float cy, float R) {
            int pontos, poligonos;
            double[] sinLat, cosLat, sinLon, cosLon;
            int[] ini, qtd;
            // Only the array references are copied under the lock. A reload publishes new arrays
            // and never writes into old ones, so rotating outside the lock stays consistent.
            lock (travaMapa) {
                pontos = mPontos;
                poligonos = mPoligonos;
                sinLat = mSinLat; cosLat = mCosLat;
                sinLon = mSinLon; cosLon = mCosLon;
                ini = mIni; qtd = mQtd;
            }
            if (poligonos == 0 || pontos == 0) return;
            if (vx.Length != pontos) {
                vx = new double[pontos];
                vy = new double[pontos];
                vz = new double[pontos];
            }
            double s0 = Math.Sin(lat0 * Rad), c0 = Math.Cos(lat0 * Rad);
            double sl = Math.Sin(lon0 * Rad), cl = Math.Cos(lon0 * Rad);
            for (int i = 0; i < pontos; i++) {
                // cos and sin of (lon − lon0) come from the angle-difference identities applied to
                // the precomputed values, which avoids calling trigonometric functions for every
                // point on every paint.
                double cosD = cosLon[i] * cl + sinLon[i] * sl;
                double sinD = sinLon[i] * cl - cosLon[i] * sl;
                vx[i] = cosLat[i] * sinD;
                vy[i] = c0 * sinLat[i] - s0 * cosLat[i] * cosD;
                vz[i] = s0 * sinLat[i] + c0 * cosLat[i] * cosD;
            }
            using (SolidBrush pincelTerra = new SolidBrush(Terra))
            using (Pen penaFronteira = new Pen(Fronteira, 1f)) {
                penaFronteira.LineJoin = LineJoin.Round;
                for (int p = 0; p < poligonos; p++) {
                    // Polygons entirely on the far side, or reduced to fewer than three points,
                    // are skipped.
                    if (!MontarPoligono(ini[p], qtd[p], cx, cy, R)) continue;
                    // The used part of the shared buffer is copied, because pol is reused for the
                    // next polygon and is usually longer than polN.
                    PointF[] contorno = new PointF[polN];
                    Array.Copy(pol, contorno, polN);
                    g.FillPolygon(pincelTerra, contorno);
                    g.DrawPolygon(penaFronteira, contorno);
                }
            }
        }

        private void PolAdd(float x, float y) {
            // The buffer doubles when full, so big polygons cost only a few reallocations.
            if (polN >= pol.Length) Array.Resize(ref pol, pol.Length * 2);
            pol[polN++] = new PointF(x, y);
        }

        /// <summary>Segue a borda do disco do último ponto de borda até o ângulo dado.</summary>
        private void PolArco(float cx, float cy, float R, double ang) {
            // Nothing is inserted unless the previous point is on the rim. A walk along the rim
            // only joins two rim points.
            if (!ultimoRim) return;
            // The difference is wrapped into [−π, π], so the walk takes the shorter way round.
            double d = ang - ultimoAng;
            while (d > Math.PI) d -= 2.0 * Math.PI;
            while (d < -Math.PI) d += 2.0 * Math.PI;
            // Intermediate points are spaced at most 0.35 rad apart, and both endpoints are
            // excluded. A 1.0 rad step inserts 2 points at 1/3 and 2/3.
            int n = (int)(Math.Abs(d) / ArcoPasso);
            for (int i = 1; i <= n; i++) {
                double a = ultimoAng + d * i / (n + 1);
                PolAdd(cx + (float)(R * Math.Cos(a)), cy + (float)(R * Math.Sin(a)));
            }
        }

        private void PolRim(float cx, float cy, float R, double ang) {
            PolArco(cx, cy, R, ang);
            // When the polygon starts on the rim, its first angle is kept so the closing arc can
            // return to it.
            if (polN == 0) {
                primeiroRim = true;
                primeiroAng = ang;
            }
            PolAdd(cx + (float)(R * Math.Cos(ang)), cy + (float)(R * Math.Sin(ang)));
            ultimoRim = true;
            ultimoAng = ang;
        }

        /// <summary>Monta em pol o polígono recortado ao hemisfério visível; false se nada aparece.</summary>
        private bool MontarPoligono(int ini, int q, float cx, float cy, float R) {
            bool algumVisivel = false;
            for (int i = 0; i < q; i++) {
                // A quick pass rejects polygons with no vertex in front before any buffer work.
                if (vz[ini + i] >= LimiteFrente) { algumVisivel = true; break; }
            }
            if (!algumVisivel) return false;
            polN = 0;
            ultimoRim = false;
            primeiroRim = false;
            double px = 0, py = 0, pz = 0;
            for (int i = 0; i < q; i++) {
                double x = vx[ini + i], y = vy[ini + i], z = vz[ini + i];
                bool frente = z >= LimiteFrente;
                if (i > 0) {
                    bool antesFrente = pz >= LimiteFrente;
                    if (antesFrente != frente) {
                        // At a front/back crossing, linear interpolation finds where z = 0. The
                        // crossing point is added on the rim at its screen angle, with y negated
                        // because screen y grows downward.
                        double t = pz / (pz - z);
                        double ix = px + (x - px) * t;
                        double iy = py + (y - py) * t;
                        if (ix * ix + iy * iy > 1e-18) PolRim(cx, cy, R, Math.Atan2(-iy, ix));
                    }
                }
                if (frente) {
                    PolAdd(cx + (float)(R * x), cy - (float)(R * y));
                    ultimoRim = false;
                } else {
                    // A hidden vertex is pushed to the rim in its own direction. If it is exactly
                    // behind the centre, where the direction is undefined, the last rim angle (or
                    // 0) is reused.
                    double ang = x * x + y * y > 1e-18 ? Math.Atan2(-y, x) : ultimoRim ? ultimoAng : 0.0;
                    PolRim(cx, cy, R, ang);
                }
                px = x; py = y; pz = z;
            }
            // A polygon that both starts and ends on the rim is closed by walking the rim back to
            // its first rim point.
            if (primeiroRim && ultimoRim) PolArco(cx, cy, R, primeiroAng);
            return polN >= 3;
        }

        private void PintarGraticula(Graphics g, float cx, float cy, float R) {
            double s0 = Math.Sin(lat0 * Rad), c0 = Math.Cos(lat0 * Rad);
            using (Pen pena = new Pen(Color.FromArgb(48, Tema.TextoSecundario), 1f)) {
                for (double lon = -180.0; lon < 180.0; lon += GradeGraus) {
                    bool inicio = true;
                    // The small epsilon makes the loop include the sample at exactly 90 degrees
                    // despite the floating-point sums.
                    for (double lat = -90.0; lat <= 90.000000001; lat += GradePassoAmostra) {
                        GradePonto(g, pena, lat, lon, s0, c0, cx, cy, R, inicio);
                        inicio = false;
                    }
                    FecharTrecho(g, pena);
                }
                for (double lat = -60.0; lat < 90.0; lat += GradeGraus) {
                    bool inicio = true;
                    for (double lon = -180.0; lon <= 180.000000001; lon += GradePassoAmostra) {
                        GradePonto(g, pena, lat, lon, s0, c0, cx, cy, R, inicio);
                        inicio = false;
                    }
                    FecharTrecho(g, pena);
                }
            }
        }

        private void GradePonto(Graphics g, Pen pena, double lat, double lon, double s0, double c0, float cx, float cy, float R, bool inicio) {
            double la = lat * Rad;
            double dl = (lon - lon0) * Rad;
            double x = Math.Cos(la) * Math.Sin(dl);
            double y = c0 * Math.Sin(la) - s0 * Math.Cos(la) * Math.Cos(dl);
            double z = s0 * Math.Sin(la) + c0 * Math.Cos(la) * Math.Cos(dl);
            if (inicio) {
                // Starting a new line flushes any pending run and forgets the previous sample, so
                // consecutive lines are never joined.
                FecharTrecho(g, pena);
                gTem = false;
            }
            if (gTem) {
                bool antesFrente = gvz >= LimiteFrente;
                bool agoraFrente = z >= LimiteFrente;
                if (antesFrente != agoraFrente) {
                    // The crossing is interpolated where z = 0 and then normalised to unit length,
                    // so the line ends exactly on the sphere's outline.
                    double t = gvz / (gvz - z);
                    double ix = gvx + (x - gvx) * t;
                    double iy = gvy + (y - gvy) * t;
                    double n = Math.Sqrt(ix * ix + iy * iy);
                    if (n > 1e-09) { ix /= n; iy /= n; }
                    // Going from front to back, the line ends at the limb and is drawn. Coming
                    // from behind, a new run starts at the limb.
                    if (antesFrente) {
                        TrechoAdd(cx + (float)(R * ix), cy - (float)(R * iy));
                        FecharTrecho(g, pena);
                    } else {
                        trechoN = 0;
                        TrechoAdd(cx + (float)(R * ix), cy - (float)(R * iy));
                    }
                }
            }
            if (z >= LimiteFrente) TrechoAdd(cx + (float)(R * x), cy - (float)(R * y));
            gvx = x; gvy = y; gvz = z;
            gTem = true;
        }

        private void TrechoAdd(float x, float y) {
            if (trechoN >= trecho.Length) Array.Resize(ref trecho, trecho.Length * 2);
            trecho[trechoN++] = new PointF(x, y);
        }

        private void FecharTrecho(Graphics g, Pen pena) {
            // Runs of fewer than two points are dropped, and the buffer is always reset.
            if (trechoN >= 2) {
                PointF[] linha = new PointF[trechoN];
                Array.Copy(trecho, linha, trechoN);
                g.DrawLines(pena, linha);
            }
            trechoN = 0;
        }

        private void PintarPontos(Graphics g, float cx, float cy, float R) {
            if (visao.Pontos.Count == 0) return;
            bool emCache = CachePontos && GarantirCamadaPontos(cx, cy, R);
            if (!emCache) CalcularPontos(cx, cy, R);
            // Pulses are drawn every frame beneath the points. The points come from the cached
            // layer when it could be built, and are painted directly otherwise.
            PintarPulsos(g);
            if (emCache) g.DrawImageUnscaled(pontosCache, rGlobo.X, rGlobo.Y);
            else PintarCamadaPontos(g);
            // The hover ring is drawn outside the cache, so moving the mouse does not rebuild the
            // point layer.
            PintarHoverPonto(g, cx, cy, R);
        }

        /// <summary>Projeta os pontos visíveis, ordena por raio e monta a ordem de desenho e os pulsos.</summary>
        private void CalcularPontos(float cx, float cy, float R) {
            int n = visao.Pontos.Count;
            if (pontoRaio.Length < n) {
                pontoRaio = new float[n];
                pontoIdx = new int[n];
                pontoX = new float[n];
                pontoY = new float[n];
                pontoDest = new bool[n];
                pontoOrdem = new int[n];
            }
            int visiveis = 0;
            for (int i = 0; i < n; i++) {
                PontoGlobo pt = visao.Pontos[i];
                double x, y;
                if (!Projetar(pt.Latitude, pt.Longitude, lat0, lon0, R, out x, out y)) continue;
                bool dummy;
                pontoRaio[visiveis] = RaioDe(pt, out dummy);
                pontoIdx[visiveis] = i;
                visiveis++;
            }
            // Sorting the visible points by radius, ascending, lets the drawing loop below run
            // backwards, so large markers are painted first and small ones on top.
            Array.Sort(pontoRaio, pontoIdx, 0, visiveis);
            bool selecao = processoSelecionado.Length > 0;
            for (int k = 0; k < visiveis; k++) {
                PontoGlobo pt = visao.Pontos[pontoIdx[k]];
                double x, y;
                // The point is projected again in sorted order, because the first pass stored only
                // radii and indexes.
                Projetar(pt.Latitude, pt.Longitude, lat0, lon0, R, out x, out y);
                bool destaque;
                BytesDoPonto(pt, out destaque);
                pontoX[k] = cx + (float)x;
                pontoY[k] = cy + (float)y;
                pontoDest[k] = destaque;
            }
            pontoN = 0;
            pulsos.Clear();
            // With a selection, two passes put the dimmed points first and the highlighted points
            // above them. Without one, a single pass draws everything.
            for (int passada = 0; passada < (selecao ? 2 : 1); passada++) {
                for (int k = visiveis - 1; k >= 0; k--) {
                    if (selecao && (passada == 0) == pontoDest[k]) continue;
                    pontoOrdem[pontoN++] = k;
                    PontoGlobo pt = visao.Pontos[pontoIdx[k]];
                    // Only points with live traffic pulse, and during a selection only the
                    // highlighted ones.
                    if ((!selecao || pontoDest[k]) && pt.RxAgora + pt.TxAgora > 0) {
                        int alfa;
                        PontoNaTela pulso;
                        pulso.X = pontoX[k];
                        pulso.Y = pontoY[k];
                        pulso.R = pontoRaio[k];
                        pulso.Cor = CorDoPonto(pt, selecao, pontoDest[k], out alfa);
                        pulsos.Add(pulso);
                    }
                }
            }
        }

        private void PintarCamadaPontos(Graphics g) {
            bool selecao = processoSelecionado.Length > 0;
            for (int i = 0; i < pontoN; i++) {
                int k = pontoOrdem[i];
                DesenharPonto(g, visao.Pontos[pontoIdx[k]], pontoX[k], pontoY[k], pontoRaio[k], selecao, pontoDest[k]);
            }
        }

        /// <summary>Mantém a camada dos pontos em cache para a vista, seleção e escala atuais.</summary>
        private bool GarantirCamadaPontos(float cx, float cy, float R) {
            Size tam = rGlobo.Size;
            // The cache stays valid only while size, view, colour, view version, selection,
            // address visibility and Tema.Escala all match what it was drawn with.
            if (pontosCache != null && pcTam == tam && pcLat == lat0 && pcLon == lon0 && pcZoom == zoom
                && pcCor == corPlaca.ToArgb() && pcVersaoVisao == versaoVisao && pcSelecao == processoSelecionado
                && pcValores == valoresVisiveis && pcEscala == Tema.Escala) return true;
            try {
                // Positions are computed before the bitmap is touched. Even when drawing fails,
                // the arrays are then fresh for the direct painting that follows.
                CalcularPontos(cx, cy, R);
                if (pontosCache == null || pontosCache.Size != tam) {
                    if (pontosCache != null) pontosCache.Dispose();
                    pontosCache = null;
                    pontosCache = new Bitmap(tam.Width, tam.Height, PixelFormat.Format32bppPArgb);
                }
                using (Graphics gc = Graphics.FromImage(pontosCache)) {
                    gc.Clear(Color.Transparent);
                    Desenho.Preparar(gc);
                    // The translation lets the layer be painted in control coordinates, the same
                    // ones used for direct painting.
                    gc.TranslateTransform(-rGlobo.X, -rGlobo.Y);
                    using (GraphicsPath recorte = Desenho.Arredondado(rGlobo, Tema.F(RaioJanelaGlobo))) gc.SetClip(recorte);
                    PintarCamadaPontos(gc);
                }
                pcTam = tam;
                pcLat = lat0; pcLon = lon0; pcZoom = zoom;
                pcCor = corPlaca.ToArgb();
                pcVersaoVisao = versaoVisao;
                pcSelecao = processoSelecionado;
                pcValores = valoresVisiveis;
                pcEscala = Tema.Escala;
                PontosRefeitos++;
                ErroPontos = "";
                return true;
            } catch (ArgumentException ex) {
                ErroPontos = "camada dos pontos: " + ex.GetType().Name;
            } catch (OutOfMemoryException ex) {
                ErroPontos = "camada dos pontos: " + ex.GetType().Name;
            } catch (System.Runtime.InteropServices.ExternalException ex) {
                ErroPontos = "camada dos pontos: " + ex.GetType().Name;
            }
            if (pontosCache != null) { pontosCache.Dispose(); pontosCache = null; }
            return false;
        }

        private void PintarPulsos(Graphics g) {
            if (pulsos.Count == 0) return;
            // The pulse phase comes from tempoAnim. At 0.8 s the phase is 0.5, giving alpha 30 and
            // 1.3 times the point radius.
            double fase = Frac(tempoAnim / HaloPeriodoS);
            int alfa = (int)Math.Round(HaloAlfaInicial * (1.0 - fase));
            float escala = 1f + (HaloRaioMax - 1f) * (float)fase;
            using (Pen pena = new Pen(Color.Black, Tema.F(AnelPonto))) {
                foreach (PontoNaTela p in pulsos) {
                    pena.Color = Color.FromArgb(alfa, p.Cor);
                    float r = p.R * escala;
                    g.DrawEllipse(pena, p.X - r, p.Y - r, 2f * r, 2f * r);
                }
            }
        }

        private void PintarHoverPonto(Graphics g, float cx, float cy, float R) {
            if (hoverPonto == null) return;
            double x, y;
            if (!Projetar(hoverPonto.Latitude, hoverPonto.Longitude, lat0, lon0, R, out x, out y)) return;
            bool dummy;
            // The hover ring sits 4 units outside the point's current radius, so it follows the
            // selection-dependent size.
            float raio = RaioDe(hoverPonto, out dummy);
            using (Pen pena = new Pen(Tema.TextoPrimario, Tema.F(2f))) {
                float r = raio + Tema.F(4f);
                g.DrawEllipse(pena, cx + (float)x - r, cy + (float)y - r, 2f * r, 2f * r);
            }
        }

        private Color CorDoPonto(PontoGlobo pt, bool selecao, bool destaque, out int alfa) {
            // With a selection, points without the program become muted grey. The others take the
            // colour of their dominant part, and the alpha is a bit higher during a selection.
            if (selecao && !destaque) {
                alfa = AlfaPontoEsmaecido;
                return Tema.TextoMudo;
            }
            ParteGlobo d = Dominante(pt, selecao ? processoSelecionado : "");
            alfa = selecao ? AlfaPontoDestaque : AlfaPonto;
            return Tema.CorSerie(d == null ? -1 : d.Slot, corPlaca);
        }

        private void DesenharPonto(Graphics g, PontoGlobo pt, float x, float y, float r, bool selecao, bool destaque) {
            int alfa;
            Color cor = CorDoPonto(pt, selecao, destaque, out alfa);
            // The extra outer ring marks destinations shared by several programs. During a
            // selection it is omitted on highlighted points.
            bool variosProgramas = pt.Partes.Count > 1 && (!selecao || !destaque);
            float anel = Tema.F(AnelPonto);
            // Dimmed points get neither halo nor outline, only a faint fill.
            if (!selecao || destaque) {
                Desenho.Ponto(g, x, y, r * HaloPontoEscala, Color.FromArgb(AlfaHaloPonto, cor));
                if (variosProgramas) {
                    using (Pen pena = new Pen(Tema.TextoSecundario, Tema.F(1.25f))) {
                        float h = r + anel + Tema.F(1.2f);
                        g.DrawEllipse(pena, x - h, y - h, 2f * h, 2f * h);
                    }
                }
                using (Pen contorno = new Pen(Oceano, anel)) {
                    float k = r + anel / 2f;
                    g.DrawEllipse(contorno, x - k, y - k, 2f * k, 2f * k);
                }
            }
            using (SolidBrush pincel = new SolidBrush(Color.FromArgb(alfa, cor)))
                g.FillEllipse(pincel, x - r, y - r, 2f * r, 2f * r);
        }

        private void PintarEstadoIndisponivel(Graphics g) {
            // Nothing is drawn until MedirEstado has given the message a width. The button follows
            // only when the view supplied its text.
            if (rEstado.Width <= 0) return;
            Desenho.Texto(g, visao.Estado, Tema.Sans(9.5f), rEstado, Tema.TextoPrimario, Paragrafo | TextFormatFlags.HorizontalCenter);
            if (rAcao.IsEmpty) return;
            Color fundo = hoverAcao ? Tema.Verde : Tema.VerdeForte;
            if (pressAcao) fundo = Tema.Mistura(fundo, Color.Black, 0.12f);
            Desenho.Preencher(g, rAcao, Tema.F(8f), fundo);
            Desenho.Texto(g, visao.TextoAcao, Tema.SansSemi(9f), rAcao, Tema.TextoSobreVerde, LinhaCentro);
        }

        private static string TextoDestinos(ProcessoGlobo p) {
            string destinos = p.Destinos == 1 ? "1 destino"
                : p.Destinos.ToString(CultureInfo.InvariantCulture) + " destinos";
            string paises = p.Paises == 1 ? "1 país"
                : p.Paises.ToString(CultureInfo.InvariantCulture) + " países";
            return destinos + " · " + paises;
        }

        private void PintarLista(Graphics g) {
            Rectangle r = rLista;
            if (r.Width < Tema.D(120) || r.Height < Tema.D(30)) return;
            Desenho.Texto(g, "POR PROGRAMA", FonteTitulo, new Rectangle(r.X + Tema.D(8), r.Y, r.Width - Tema.D(16), AlturaTituloLista), Tema.TextoSecundario);
            if (visao.Pontos.Count == 0) {
                Desenho.Texto(g, "Nenhum destino localizado neste período", Tema.Sans(9f),
                    new Rectangle(r.X + Tema.D(8), r.Y + AlturaTituloLista, r.Width - Tema.D(16), Math.Max(0, r.Height - AlturaTituloLista)),
                    Tema.TextoMudo, Paragrafo);
                return;
            }
            double maior = 0;
            // The bars are scaled against the largest program in the whole list, not only the rows
            // that fit.
            foreach (ProcessoGlobo p in visao.Processos) if (p.Bytes > maior) maior = p.Bytes;
            int n = LinhasQueCabem();
            Font fonteNome = Tema.SansSemi(9f);
            Font fonteDetalhe = Tema.Sans(8f);
            Font fonteValor = Tema.Mono(8.25f);
            for (int i = 0; i < n; i++) {
                ProcessoGlobo p = visao.Processos[i];
                Rectangle linha = RetanguloProcesso(i);
                bool selecionado = p.Chave.Length > 0 && p.Chave == processoSelecionado;
                Color cor = Tema.CorSerie(p.Slot, corPlaca);
                if (selecionado) Desenho.Preencher(g, linha, Tema.F(6f), Tema.CartaoInterno);
                else if (i == hoverLinha) Desenho.Preencher(g, linha, Tema.F(6f), Tema.Hover);
                if (selecionado)
                    Desenho.Preencher(g, new RectangleF(linha.X, linha.Y + Tema.D(6), Tema.F(3f), linha.Height - Tema.D(12)), Tema.F(1.5f), cor);
                int x0 = linha.X + Tema.D(26);
                int x1 = linha.Right - Tema.D(8);
                int largValor = Math.Min(Desenho.Largura(p.Texto, fonteValor) + 2, Math.Max(0, (x1 - x0) / 2));
                Desenho.Ponto(g, linha.X + Tema.D(14), linha.Y + Tema.D(15), Tema.F(4.5f), cor);
                Desenho.Texto(g, p.Nome, fonteNome,
                    new Rectangle(x0, linha.Y + Tema.D(5), Math.Max(0, x1 - x0 - largValor - Tema.D(8)), Tema.D(20)), Tema.TextoPrimario);
                Desenho.Texto(g, p.Texto, fonteValor,
                    new Rectangle(x1 - largValor, linha.Y + Tema.D(5), largValor, Tema.D(20)), Tema.TextoPrimario, LinhaDireita);
                Desenho.Texto(g, TextoDestinos(p), fonteDetalhe,
                    new Rectangle(x0, linha.Y + Tema.D(25), Math.Max(0, x1 - x0), Tema.D(16)), Tema.TextoSecundario);
                int yBarra = linha.Y + Tema.D(43);
                int largBarra = Math.Max(0, x1 - x0);
                Desenho.Preencher(g, new RectangleF(x0, yBarra, largBarra, Tema.F(3f)), Tema.F(1.5f), Tema.Borda);
                if (maior > 0 && p.Bytes > 0) {
                    // Any non-zero volume gets a bar at least 2 units long, so small programs
                    // remain visible.
                    float w = Math.Max(Tema.F(2f), (float)(largBarra * Math.Min(1.0, p.Bytes / maior)));
                    Desenho.Preencher(g, new RectangleF(x0, yBarra, w, Tema.F(3f)), Tema.F(1.5f), cor);
                }
            }
            if (n < visao.Processos.Count) {
                int resto = visao.Processos.Count - n;
                string mais = "+" + resto.ToString(CultureInfo.InvariantCulture) + (resto == 1 ? " programa" : " programas");
                // In column layout the overflow count goes in the title row at the right, because
                // LinhasQueCabem left no row for it.
                if (listaEmColunas) {
                    int w = Math.Min(Desenho.Largura(mais, Tema.Sans(8.25f)) + 2, r.Width / 2);
                    Desenho.Texto(g, mais, Tema.Sans(8.25f), new Rectangle(r.Right - Tema.D(8) - w, r.Y, w, AlturaTituloLista), Tema.TextoMudo, LinhaDireita);
                    return;
                }
                Desenho.Texto(g, mais, Tema.Sans(8.25f),
                    new Rectangle(r.X + Tema.D(8), r.Y + AlturaTituloLista + n * AlturaLinhaProcesso, r.Width - Tema.D(16), AlturaMaisProgramas),
                    Tema.TextoMudo);
            }
        }

        private static string[] Linhas(string s) {
            if (string.IsNullOrEmpty(s)) return new string[0];
            var linhas = new List<string>();
            foreach (string parte in s.Split('\n')) {
                // Carriage returns and spaces are trimmed and empty lines dropped, so both CRLF
                // and LF text split cleanly.
                string t = parte.Trim('\r', ' ');
                if (t.Length > 0) linhas.Add(t);
            }
            return linhas.ToArray();
        }

        private void PintarDica(Graphics g) {
            PontoGlobo pt = hoverPonto;
            var linhas = new List<LinhaDica>();
            // Without a hovered point the tooltip describes the origin, which is the only other
            // case in which OnPaint calls this method.
            if (pt == null) {
                string local = visao.OrigemLocal.Length > 0 ? visao.OrigemLocal : "local desconhecido";
                linhas.Add(new LinhaDica { Texto = "Origem aproximada: " + local, Fonte = Tema.SansSemi(9f), Cor = Tema.TextoPrimario });
                if (visao.OrigemFonte.Length > 0)
                    linhas.Add(new LinhaDica { Texto = visao.OrigemFonte, Fonte = Tema.Sans(8.25f), Cor = Tema.TextoSecundario });
                linhas.Add(new LinhaDica { Texto = TextoCliqueCorrigir, Fonte = Tema.Sans(8f), Cor = Tema.TextoMudo });
                DesenharCaixaDica(g, linhas);
                return;
            }
            string lugar = pt.Local.Length > 0 ? pt.Local : pt.Pais.Length > 0 ? pt.Pais : "Local desconhecido";
            linhas.Add(new LinhaDica { Texto = lugar, Fonte = Tema.SansSemi(9f), Cor = Tema.TextoPrimario });
            linhas.Add(new LinhaDica { Texto = Formato.Bytes(pt.Bytes), Fonte = Tema.Sans(8.25f), Cor = Tema.TextoSecundario });
            if (pt.RxAgora + pt.TxAgora > 0)
                linhas.Add(new LinhaDica { Texto = "↓ " + Formato.Taxa(pt.RxAgora) + " · ↑ " + Formato.Taxa(pt.TxAgora), Fonte = Tema.Sans(8.25f), Cor = Tema.TextoSecundario });
            // A copy is sorted by volume, largest first, so the listed programs are the biggest,
            // without reordering the point's own list.
            var partes = new List<ParteGlobo>(pt.Partes);
            partes.Sort((p1, p2) => p2.Bytes.CompareTo(p1.Bytes));
            int restamEnderecos = MaxLinhasEnderecoDica;
            int omitidos = 0;
            for (int i = 0; i < partes.Count && i < MaxPartesDica; i++) {
                ParteGlobo parte = partes[i];
                linhas.Add(new LinhaDica {
                    Texto = parte.NomeProcesso + " — " + Formato.Bytes(parte.Bytes), Fonte = Tema.Sans(8.5f), Cor = Tema.TextoPrimario,
                    TemMarca = true, Marca = Tema.CorSerie(parte.Slot, corPlaca)
                });
                if (parte.Dominios.Length > 0)
                    linhas.Add(new LinhaDica { Texto = parte.Dominios, Fonte = Tema.Sans(8f), Cor = Tema.TextoSecundario, Recuo = true });
                // All listed programs share one budget of six address lines. Every address past
                // the budget is only counted and summed into a single "+n" line.
                foreach (string endereco in Linhas(valoresVisiveis ? parte.Enderecos : parte.Mascarados)) {
                    if (restamEnderecos > 0) {
                        linhas.Add(new LinhaDica { Texto = endereco, Fonte = Tema.Mono(8f), Cor = Tema.TextoSecundario, Recuo = true });
                        restamEnderecos--;
                    } else {
                        omitidos++;
                    }
                }
            }
            if (omitidos > 0)
                linhas.Add(new LinhaDica { Texto = "+" + omitidos.ToString(CultureInfo.InvariantCulture), Fonte = Tema.Sans(8f), Cor = Tema.TextoMudo, Recuo = true });
            if (partes.Count > MaxPartesDica)
                linhas.Add(new LinhaDica { Texto = "+" + (partes.Count - MaxPartesDica).ToString(CultureInfo.InvariantCulture) + " programas", Fonte = Tema.Sans(8f), Cor = Tema.TextoMudo });
            DesenharCaixaDica(g, linhas);
        }

        private void DesenharCaixaDica(Graphics g, List<LinhaDica> ls) {
            int pad = Tema.D(10);
            int padV = Tema.D(7);
            int recuo = Tema.D(14);
            int largMax = Math.Max(Tema.D(80), Math.Min(Tema.D(380), Width - Tema.D(16)));
            int larg = 0;
            int alt = 2 * padV;
            int[] alturas = new int[ls.Count];
            for (int i = 0; i < ls.Count; i++) {
                LinhaDica l = ls[i];
                alturas[i] = i == 0 ? Tema.D(20) : Tema.D(17);
                int w = Desenho.Largura(l.Texto, l.Fonte) + 2 + (l.TemMarca || l.Recuo ? recuo : 0);
                larg = Math.Max(larg, w);
                alt += alturas[i];
            }
            // The width fits the widest line plus padding, capped at 380 units and at the control
            // width. The height is capped by the control.
            larg = Math.Min(largMax, larg + 2 * pad);
            alt = Math.Min(alt, Math.Max(Tema.D(30), Height - Tema.D(8)));
            int x = mouseP.X + Tema.D(16);
            int y = mouseP.Y + Tema.D(16);
            // The box opens below and to the right of the cursor and flips to the other side when
            // it would cross the right or bottom edge. The clamps below then keep it at least 4
            // units inside.
            if (x + larg > Width - Tema.D(4)) x = mouseP.X - Tema.D(16) - larg;
            if (y + alt > Height - Tema.D(4)) y = mouseP.Y - Tema.D(16) - alt;
            x = Math.Max(Tema.D(4), Math.Min(x, Width - Tema.D(4) - larg));
            y = Math.Max(Tema.D(4), Math.Min(y, Height - Tema.D(4) - alt));
            Rectangle caixa = new Rectangle(x, y, larg, alt);
            Desenho.Preencher(g, caixa, Tema.F(6f), Tema.FundoDica);
            Desenho.Contornar(g, caixa, Tema.F(6f), Tema.BordaBotao, 1f);
            int yy = y + padV;
            for (int i = 0; i < ls.Count; i++) {
                LinhaDica l = ls[i];
                int tx = x + pad;
                if (l.TemMarca) Desenho.Ponto(g, tx + Tema.F(4f), yy + alturas[i] / 2f, Tema.F(3.5f), l.Marca);
                if (l.TemMarca || l.Recuo) tx += recuo;
                // Lines that would fall below the box, once its height was capped, are skipped
                // instead of drawn across the border.
                if (yy + alturas[i] <= caixa.Bottom)
                    Desenho.Texto(g, l.Texto, l.Fonte, new Rectangle(tx, yy, Math.Max(0, caixa.Right - pad - tx), alturas[i]), l.Cor);
                yy += alturas[i];
            }
        }

        #endregion

        #region Relógio

        private bool TemAnimacaoViva { get { return visao != null && visao.Disponivel && temTrafego; } }
        private bool FormMinimizado() {
            Form f = FindForm();
            return f != null && f.WindowState == FormWindowState.Minimized;
        }
        private int IntervaloRelogioMs {
            get {
                int ms = TemAnimacaoViva ? AnimacaoIntervaloMs : AutoGiroIntervaloMs;
                // An inactive window never ticks faster than the idle interval.
                if (!janelaAtiva) return Math.Max(ms, GiroOciosoIntervaloMs);
                return ms;
            }
        }

        private void AtualizarRelogio() {
            // The timer runs only while there is something to animate and the control is visible,
            // has a handle, is not in design mode and its form is not minimised. It is created on
            // first need and only disabled afterwards.
            bool precisa = (GiroAtivo || TemAnimacaoViva) && Visible && IsHandleCreated && !DesignMode && !FormMinimizado();
            if (precisa && relogio == null) {
                relogio = new Timer();
                relogio.Interval = IntervaloRelogioMs;
                relogio.Tick += AoTique;
            }
            if (relogio != null) {
                int intervalo = IntervaloRelogioMs;
                if (relogio.Interval != intervalo) relogio.Interval = intervalo;
                // On restart the tick baseline is reset, so the first dt does not include the time
                // the timer was stopped.
                if (precisa && !relogio.Enabled) ultimoTiqueMs = cronometro.ElapsedMilliseconds;
                relogio.Enabled = precisa;
            }
        }

        /// <summary>Avança o tempo do globo em segundos: fases dos arcos e giro com rampa.</summary>
        private bool AvancarTempo(double dt) {
            bool giroMudou = false;
            tempoAnim += dt;
            foreach (ArcoGlobo a in arcos) {
                // Each phase advances by dt divided by the crossing time and wraps within [0, 1).
                // With a 2 s crossing, a 0.1 s step moves the dots 5 percent of the arc.
                if (a.QtdTx > 0) a.FaseTx = Frac(a.FaseTx + dt / a.DurTx);
                if (a.QtdRx > 0) a.FaseRx = Frac(a.FaseRx + dt / a.DurRx);
            }
            AtualizarRampaGiro(dt);
            double v = Suavizar(rampaGiro);
            if (GiroAtivo && v > 0) {
                giroPend += dt;
                // The eased speed weights each step. The rotation is then applied as 2 degrees per
                // accumulated second once 100 ms of wall time have gathered, so at full speed each
                // chunk turns the globe 0.2 degrees.
                giroAcum += dt * v;
                // The 1e-6 ms tolerance absorbs rounding in the summed steps, so two 50 ms ticks
                // reliably reach the 100 ms chunk.
                if (giroPend * 1000.0 + 1e-6 >= GiroIntervaloMs) {
                    lon0 = NormalizarLongitude(lon0 + 2.0 * giroAcum);
                    giroPend = 0; giroAcum = 0;
                    giroMudou = true;
                }
            }
            else { giroPend = 0; giroAcum = 0; }
            return giroMudou;
        }

        /// <summary>
        /// The fractional part toward negative infinity, which is always in [0, 1); for example
        /// −0.25 gives 0.75.
        /// </summary>
        private static double Frac(double v) { return v - Math.Floor(v); }

        private void AoTique(object sender, EventArgs e) {
            if (!Visible) return;
            // A minimised form stops the timer here. The form's Resize event later calls
            // AtualizarRelogio to start it again.
            if (FormMinimizado()) { if (relogio != null) relogio.Enabled = false; return; }
            long agora = cronometro.ElapsedMilliseconds;
            double dt = Math.Min(MaxPassoAnimacaoS, Math.Max(0.0, (agora - ultimoTiqueMs) / 1000.0));
            ultimoTiqueMs = agora;
            bool giroMudou = AvancarTempo(dt);
            // With no live traffic and no rotation applied this tick, nothing visible changed, so
            // the repaint is skipped.
            if (!TemAnimacaoViva && !giroMudou) return;
            Medir();   // protege resize: o globo pode ter recalculado o centro
            Invalidate(rGlobo);
        }

        private void AoMudarFormulario(object sender, EventArgs e) { AtualizarRelogio(); }

        private void AssinarFormulario() {
            Form f = FindForm();
            // Subscribing is skipped when the form has not changed, so repeated handle, parent and
            // visibility events do not stack handlers.
            if (ReferenceEquals(f, formAssinado)) return;
            if (formAssinado != null) formAssinado.Resize -= AoMudarFormulario;
            formAssinado = f;
            if (f != null) f.Resize += AoMudarFormulario;
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); AssinarFormulario(); AtualizarRelogio(); }
        protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); AssinarFormulario(); AtualizarRelogio(); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); AssinarFormulario(); AtualizarRelogio(); }

        protected override void Dispose(bool disposing) {
            // The form subscription and the timer handler are removed before disposal, so no event
            // reaches a disposed control. Both cached bitmaps are released.
            if (disposing && formAssinado != null) { formAssinado.Resize -= AoMudarFormulario; formAssinado = null; }
            if (disposing && relogio != null) { relogio.Enabled = false; relogio.Tick -= AoTique; relogio.Dispose(); relogio = null; }
            if (disposing && fundoCache != null) { fundoCache.Dispose(); fundoCache = null; }
            if (disposing && pontosCache != null) { pontosCache.Dispose(); pontosCache = null; }
            base.Dispose(disposing);
        }

        #endregion

        #region Mouse

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); mouseSobre = true; }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            mouseSobre = false;
            // Leaving clears every hover state, restores the cursor and may restart the timer,
            // since hovering a point or the origin had stopped the rotation.
            hoverPonto = null; hoverOrigem = false; hoverLinha = -1; hoverAcao = false; hoverBotao = -1;
            Cursor = Cursors.Default;
            AtualizarRelogio();
            Invalidate();
        }

        /// <summary>Se o ponto de tela cai sobre o marcador de origem.</summary>
        private bool OrigemEm(Point p) {
            if (visao == null || !visao.Disponivel || !visao.TemOrigem || !rGlobo.Contains(p)) return false;
            double x, y;
            if (!Projetar(visao.OrigemLatitude, visao.OrigemLongitude, lat0, lon0, RaioGlobo, out x, out y)) return false;
            double dx = CentroX + x - p.X, dy = CentroY + y - p.Y;
            // The hit radius is 9 scaled units around the origin's projected centre, a bit larger
            // than the drawn ring.
            double r = Tema.D(9f);
            return dx * dx + dy * dy <= r * r;
        }

        /// <summary>Atualiza os itens embaixo do mouse; true se mudou algo que exige repintura.</summary>
        private bool AtualizarHover(Point p) {
            Medir();
            // O globo quadrado invade a faixa do cartao; ponto/origem/bolas de baixo nao recebem o mouse ali.
            int bot = BotaoCartaoEm(p);
            bool cartao = CartaoVisivel && rCartao.Contains(p);
            int linha = LinhaEm(p);
            bool acao = !rAcao.IsEmpty && rAcao.Contains(p);
            PontoGlobo ponto = (linha < 0 && !acao && !cartao) ? PontoEm(p) : null;
            bool origem = linha < 0 && !acao && !cartao && ponto == null && !modoProposta && OrigemEm(p);
            // The change test compares the point by reference, so a new view with equal
            // coordinates still counts as a change.
            bool mudou = linha != hoverLinha || acao != hoverAcao || origem != hoverOrigem || bot != hoverBotao || !ReferenceEquals(ponto, hoverPonto);
            hoverLinha = linha; hoverAcao = acao; hoverPonto = ponto; hoverOrigem = origem; hoverBotao = bot;
            bool botAtivo = bot >= 0 && BotaoHabilitado(botoes[bot].Id);
            // The hand cursor shows only over targets that react: rows, the action button, enabled
            // card buttons and the origin.
            Cursor = linha >= 0 || acao || botAtivo || origem ? Cursors.Hand : Cursors.Default;
            return mudou;
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Medir();
            mouseSobre = true;
            int bot = BotaoCartaoEm(e.Location);
            // A card button records its id on press and acts only on release; the hit order below
            // mirrors the drawing order.
            if (bot >= 0) { pressBotaoId = botoes[bot].Id; Invalidate(rCartao); return; }
            if (CartaoVisivel && rCartao.Contains(e.Location)) return;   // faixa de cartão que sobrou do globo quadrado
            if (!rAcao.IsEmpty && rAcao.Contains(e.Location)) { pressAcao = true; Invalidate(); return; }
            int linha = LinhaEm(e.Location);
            if (linha >= 0) { pressLinha = linha; pressChave = visao.Processos[linha].Chave; return; }
            // A drag starts only on the first click, so the second click of a double-click does
            // not start a rotation.
            if (rGlobo.Contains(e.Location) && e.Clicks < 2) {
                arrastando = true; arrasteMoveu = false;
                arrasteX = e.X; arrasteY = e.Y;
                hoverPonto = null; hoverOrigem = false;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            Medir();
            mouseP = e.Location; mouseSobre = true;
            if (arrastando) {
                int dx = e.X - arrasteX, dy = e.Y - arrasteY;
                // Movements under 3 scaled pixels in total are ignored, so a slightly shaky click
                // still counts as a click.
                if (!arrasteMoveu && Math.Abs(dx) + Math.Abs(dy) < Tema.D(3)) return;
                arrasteMoveu = true;
                pausado = true;
                // Degrees per pixel are 1 / (R × Rad), so the surface follows the cursor near the
                // centre. With R = 200 that is about 0.29 degrees per pixel. Any real drag also
                // pauses auto-rotation.
                double px = 1.0 / (RaioGlobo * Rad);
                Girar(-dx * px, dy * px);
                arrasteX = e.X; arrasteY = e.Y;
                return;
            }
            bool mudou = AtualizarHover(e.Location);
            if (mudou) AtualizarRelogio();
            // While a point or the origin is hovered the control repaints on every move, because
            // the tooltip follows the cursor.
            if (mudou || hoverPonto != null || hoverOrigem) Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right) {
                Medir();
                // A right-click on the globe cancels an open proposal and raises the cancel
                // action.
                if (modoProposta && rGlobo.Contains(e.Location)) CancelarComEvento();
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            Medir();
            if (pressBotaoId >= 0) {
                int id = pressBotaoId;
                int b = BotaoCartaoEm(e.Location);
                pressBotaoId = -1;
                Invalidate();
                // Acao so na liberacao dentro do mesmo botao; fora dele, apenas cancela o press.
                if (b >= 0 && botoes[b].Id == id) ExecutarBotao(id);
                return;
            }
            bool ap = pressAcao;
            int pl = pressLinha;
            string pc = pressChave;
            bool arr = arrastando, mov = arrasteMoveu;
            // Press and drag state are copied and cleared before anything runs, so a handler that
            // throws or re-enters sees a clean state.
            pressAcao = false; pressLinha = -1; pressChave = ""; arrastando = false;
            if (ap) {
                Invalidate();
                if (!rAcao.IsEmpty && rAcao.Contains(e.Location)) AoPedirAcao();
                return;
            }
            // A press on the globe without real movement is handled as a click: it pauses or
            // resumes, opens the origin correction, or places the proposed point.
            if (arr && !mov) {
                ClicarNoGlobo(e.Location);
            }
            // Refaz o hover e o relógio ao fim do arrasto.
            if (arr) { AtualizarHover(e.Location); AtualizarRelogio(); Invalidate(); }
            // The selection toggles only when the release hits the pressed row and that row still
            // has the program key captured on press. Clicking the selected program again clears
            // it.
            if (pl >= 0 && visao != null && LinhaEm(e.Location) == pl && pl < visao.Processos.Count &&
                (pc.Length == 0 || visao.Processos[pl].Chave == pc)) {
                string chave = visao.Processos[pl].Chave;
                processoSelecionado = processoSelecionado == chave ? "" : chave;
                Invalidate();
                AoSelecionarProcesso();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            Medir();
            if (!rGlobo.Contains(e.Location) || e.Delta == 0) return;
            // Each notch multiplies or divides by 1.25 and the result is clamped to 1..4; for
            // example, 3.2 goes to 4.0 and 4 goes back to 3.2. The hover is then refreshed,
            // because marker positions moved under the cursor.
            double novo = e.Delta > 0 ? zoom * PassoZoom : zoom / PassoZoom;
            zoom = Math.Max(1.0, Math.Min(ZoomMaximo, novo));
            AtualizarHover(e.Location);
            Invalidate();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            Medir();
            // Double-clicks on the action button or the card are left to those controls.
            if (!rGlobo.Contains(e.Location) || !rAcao.IsEmpty && rAcao.Contains(e.Location) || CartaoVisivel && rCartao.Contains(e.Location)) return;
            // The home view is restored at zoom 1 with rotation resumed, and any drag left over
            // from the first click is cancelled.
            lat0 = vistaLat; lon0 = vistaLon; zoom = 1.0; pausado = false;
            arrastando = false;
            AtualizarRelogio();
            Invalidate();
        }

        #endregion
    }
}
