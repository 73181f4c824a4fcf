using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SellaTro;

/// <summary>
/// O cartão de rota: quem atende o endereço da máquina, o IP em destaque,
/// duas linhas de detalhe e um rodapé de estado.
///
/// <para>O endereço e o selo são <b>interativos</b>: sobre eles o cursor de
/// mão, e um clique avisa o chamador, que decide o que fazer (copiar o IP,
/// abrir os detalhes do adaptador), sem que este item saiba o que é uma área
/// de transferência.</para>
/// </summary>
public class CartaoRota : Elemento
{
    /// <summary>O cursor estava sobre o endereço neste passo.
    /// Guardado para não repintar o cartão a cada pixel de movimento.</summary>
    private bool sobreIp;
    /// <summary>Idem, para o selo de tecnologia.</summary>
    private bool sobreSelo;

    /// <summary>Clique sobre a área do IP. Quem usa decide o que "copiar" é.</summary>
    public event EventHandler IpClicado;

    /// <summary>Clique sobre o selo de tecnologia.</summary>
    public event EventHandler SeloClicado;

    public static int AlturaPadrao { get { return Tema.D(156f); } }

    private string icone = "globo";
    private string nome = "";
    private string selo = "";
    private Color corSelo = Tema.TextoSecundario;
    private string ip = "—";
    private Color corIp = Tema.TextoPrimario;
    private string rotuloIp = "IP público";
    private string rotulo1 = "", valor1 = "";
    private Color cor1 = Tema.TextoPrimario;
    private string rotulo2 = "", valor2 = "";
    private Color cor2 = Tema.TextoPrimario;
    private string glifoRodape = "ponto";
    private string rodapeEsq = "", rodapeDir = "";
    private Color corRodape = Tema.TextoSecundario;

    private readonly DicaEscura dicaIp = new DicaEscura();

    /// <summary>
    /// A faixa do bloco do endereço, logo abaixo da linha do adaptador.
    /// </summary>
    private Rectangle CaixaIp()
    {
        int margem = Tema.D(11f);
        // Must follow OnPaint's layout, where the IP block starts after the 22-pixel first row
        // plus a 7-pixel gap. If one changes without the other, the click area drifts away from
        // the text.
        return new Rectangle(margem, margem + Tema.D(22f) + Tema.D(7f), Width - 2 * margem, Tema.D(30f));
    }

    /// <summary>
    /// Os limites da área de clique do endereço IP, em pixels do cartão: o
    /// texto do endereço, alinhado à direita do bloco, com uma pequena folga.
    /// </summary>
    public Rectangle AreaIp
    {
        get
        {
            Rectangle caixa = CaixaIp();
            // The font must be the one OnPaint uses for the address, or the width won't match the
            // drawn text.
            int largura = Desenho.Largura(ip, Tema.MonoSemi(10f)) + Tema.D(8f);
            // The text's right edge is 10 in from the block, as in OnPaint. Adding 4 here and 8 to
            // the width leaves 4 pixels of slack on each side. An address 100 wide gives an area
            // 108 wide that ends 4 past the text.
            int direita = caixa.Right - Tema.D(10f) + Tema.D(4f);
            return new Rectangle(direita - largura, caixa.Y, largura, caixa.Height);
        }
    }

    /// <summary>O endereço só tem para onde ser copiado enquanto for um IP.
    /// Sem endereço ele é um traço, e clicar num traço é um gesto vazio.</summary>
    private bool IpClicavel { get { return ip != "—"; } }

    /// <summary>
    /// O retângulo do selo de tecnologia, com largura zero quando não há selo.
    /// </summary>
    private Rectangle RetanguloSelo()
    {
        int margem = Tema.D(11f);
        int larguraBloco = Tema.D(22f);
        // With no badge the width is zero and the rectangle sits on the right margin. The name's
        // width then runs up to that edge.
        int largura = selo.Length > 0 ? Desenho.Largura(selo, Tema.Mono(7.5f)) + Tema.D(14f) : 0;
        int altura = Tema.D(20f);
        // The badge is centered in the 22-pixel first row: (22 − 20) / 2 = 1 pixel from the top.
        return new Rectangle(Width - margem - largura, margem + (larguraBloco - altura) / 2, largura, altura);
    }

    /// <summary>
    /// A mesma área do selo do desenho, em pixels do cartão. Vazia quando não há selo.
    /// </summary>
    public Rectangle AreaSelo
    {
        get
        {
            Rectangle r = RetanguloSelo();
            // Returning Empty means Contains is always false when there is no badge.
            return r.Width <= 0 ? Rectangle.Empty : r;
        }
    }

    /// <summary>O ponteiro é a mão quando em cima de algo que responde a
    /// clique, e a seta comum no resto; a dica acompanha.</summary>
    private void AtualizarPonteiro()
    {
        Cursor = (sobreIp || sobreSelo) ? Cursors.Hand : Cursors.Default;
        // An empty text removes the tooltip.
        dicaIp.SetToolTip(this, sobreIp ? "Copiar IP"
                                : sobreSelo ? "Detalhes do adaptador" : "");
        // The badge's fill and border depend on sobreSelo, so hovering needs a repaint.
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // While the address is the dash, hovering there gives neither the hand cursor nor the
        // tooltip.
        bool ip_ = IpClicavel && AreaIp.Contains(e.Location);
        bool sel = AreaSelo.Contains(e.Location);
        if (ip_ != sobreIp || sel != sobreSelo) { sobreIp = ip_; sobreSelo = sel; AtualizarPonteiro(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (sobreIp || sobreSelo) { sobreIp = false; sobreSelo = false; AtualizarPonteiro(); }
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// Clique esquerdo no endereço ou no selo avisa quem usa.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        // MouseClick subscribers are notified first, for any button.
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) { return; }
        // The address is tested first. At most one event is raised per click.
        if (IpClicavel && AreaIp.Contains(e.Location) && IpClicado != null) { IpClicado(this, EventArgs.Empty); return; }
        if (AreaSelo.Contains(e.Location) && SeloClicado != null) { SeloClicado(this, EventArgs.Empty); }
    }

    /// <summary>O rótulo do bloco do IP ("IP público" por padrão). O chamador
    /// escolhe; aqui é só texto, igual aos outros rótulos do cartão.</summary>
    public string RotuloIp { get { return rotuloIp; } set { rotuloIp = value ?? ""; Invalidate(); } }

    /// <summary>
    /// Define o bloco de identificação do adaptador (ícone, nome e selo) e
    /// repinta.
    /// </summary>
    /// <param name="icone">"bussola" desenha a bússola; qualquer outro valor, o globo.</param>
    /// <param name="nome">Nome de quem atendeu, já resolvido e traduzido pelo chamador.</param>
    /// <param name="selo">Selo de tecnologia; vazio apaga o selo.</param>
    /// <param name="corSelo">Cor própria do selo.</param>
    public void DefinirCabeca(string icone, string nome, string selo, Color corSelo)
    {
        // Null falls back to the globe, and so does any value other than "bussola".
        this.icone = icone ?? "globo";
        this.nome = nome ?? "";
        this.selo = selo ?? "";
        this.corSelo = corSelo;
        Invalidate();
    }

    /// <summary>Define o IP do bloco em destaque e repinta.</summary>
    public void DefinirIp(string ip, Color cor)
    {
        // Null or empty shows the dash, which also turns off the address click.
        this.ip = string.IsNullOrEmpty(ip) ? "—" : ip;
        corIp = cor;
        Invalidate();
    }

    /// <summary>
    /// Define uma das duas linhas logo abaixo do bloco de IP e repinta.
    /// </summary>
    public void DefinirLinha(int n, string rotulo, string valor, Color cor)
    {
        // Any n other than 1 writes the second line.
        if (n == 1) { rotulo1 = rotulo ?? ""; valor1 = valor ?? ""; cor1 = cor; }
        else { rotulo2 = rotulo ?? ""; valor2 = valor ?? ""; cor2 = cor; }
        Invalidate();
    }

    /// <summary>
    /// Define o rodapé: um glifo opcional à esquerda, o texto do estado e,
    /// à direita, um texto discreto (o horário da medição).
    /// </summary>
    /// <param name="glifo">Chave de <see cref="Desenho.Glifo"/> ou "" sem glifo; "ponto"
    /// desenha o marcador circular.</param>
    public void DefinirRodape(string glifo, string esquerda, Color cor, string direita)
    {
        glifoRodape = glifo ?? "";
        rodapeEsq = esquerda ?? "";
        corRodape = cor;
        rodapeDir = direita ?? "";
        Invalidate();
    }

    /// <summary>
    /// Troca só o texto da esquerda do rodapé, deixando glifo, cor e o texto
    /// da direita como estão. Repinta só se o texto mudou.
    /// </summary>
    public void DefinirRodapeEsquerdo(string esquerda)
    {
        // Null is compared as "", so switching between null and "" doesn't repaint.
        if (rodapeEsq == (esquerda ?? "")) { return; }
        rodapeEsq = esquerda ?? "";
        Invalidate();
    }

    // ---------------------------------------------------------------
    // Desenho
    // ---------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Fundo(g);
        PintarCartao(g, Tema.Cartao, Tema.Borda, 12f);

        int margem = Tema.D(11f);
        int larguraEfetiva = Width - 2 * margem;

        // Primeira linha: glifo do adaptador, nome e o selo de tecnologia.
        int y = margem, h1 = Tema.D(22f);
        RectangleF rGlifo = new RectangleF(margem, y + (h1 - Tema.F(16f)) / 2f, Tema.F(16f), Tema.F(16f));
        if (icone == "bussola")
        {
            Desenho.Bussola(g, rGlifo, Tema.Verde);
        }
        else
        {
            Desenho.Glifo(g, "\uE774", Tema.Icones(10.5f), rGlifo, Tema.AzulClaro);
        }
        Font fonteSelo = Tema.Mono(7.5f);
        Rectangle rSelo = RetanguloSelo();
        if (rSelo.Width > 0)
        {
            Desenho.Preencher(g, rSelo, Tema.F(5f), Tema.Tinta(corSelo, sobreSelo ? 0.22f : 0.13f));
            Desenho.Contornar(g, rSelo, Tema.F(5f), Tema.Tinta(corSelo, sobreSelo ? 0.95f : 0.5f), 1f);
            Desenho.Texto(g, selo, fonteSelo, rSelo, corSelo,
                          TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
                          | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                          | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        }
        int esqNome = margem + Tema.D(24f);
        // The name stops 6 pixels before the badge. With no badge, rSelo.Left is Width minus the
        // margin.
        Desenho.Texto(g, nome, Tema.SansSemi(10.5f), new Rectangle(esqNome, y, rSelo.Left - Tema.D(6f) - esqNome, h1), Tema.TextoPrimario);
        y += h1 + Tema.D(7f);

        // Bloco do IP: rótulo à esquerda, endereço à direita.
        int hIp = Tema.D(30f);
        Rectangle rIp = new Rectangle(margem, y, larguraEfetiva, hIp);
        Desenho.Preencher(g, rIp, Tema.F(7f), Tema.CartaoInterno);
        Desenho.Contornar(g, rIp, Tema.F(7f), Tema.BordaInterna, 1f);
        Desenho.Texto(g, rotuloIp, Tema.Sans(8.25f),
                      new Rectangle(rIp.X + Tema.D(10f), rIp.Y, rIp.Width / 2, hIp), Tema.TextoSecundario);
        // The address box starts a third of the way in and ends 10 pixels from the right, the edge
        // AreaIp mirrors. The label's box, half the width, overlaps it in the middle.
        Desenho.Texto(g, ip, Tema.MonoSemi(10f),
                      new Rectangle(rIp.X + rIp.Width / 3, rIp.Y, rIp.Width * 2 / 3 - Tema.D(10f), hIp), corIp,
                      TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right
                      | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                      | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        y += hIp + Tema.D(7f);

        // Duas linhas de detalhe.
        int altLinha = Tema.D(20f);
        PintarLinha(g, rotulo1, valor1, cor1, new Rectangle(margem, y, larguraEfetiva, altLinha)); y += altLinha;
        PintarLinha(g, rotulo2, valor2, cor2, new Rectangle(margem, y, larguraEfetiva, altLinha)); y += altLinha + Tema.D(5f);

        Desenho.Traco(g, Tema.Borda, margem, y, Width - margem);
        y += Tema.D(5f);

        // Rodapé: glifo opcional, texto de estado e, à direita, um texto
        // discreto (o horário da medição).
        Rectangle rRod = new Rectangle(margem, y, larguraEfetiva, (Height - margem) + Tema.D(2f) - y);
        Font fonteHora = Tema.Mono(8.25f);
        // The right-hand text gets exactly its measured width. The left text gets what remains
        // minus 6 pixels.
        int larguraHora = Desenho.Largura(rodapeDir, fonteHora);
        int esqRodape = rRod.X;
        if (glifoRodape == "ponto")
        {
            Desenho.Ponto(g, esqRodape + Tema.F(4f), rRod.Y + rRod.Height / 2f, Tema.F(3.5f), corRodape);
            // The text starts after the dot: 14 pixels here, 18 after a glyph.
            esqRodape += Tema.D(14f);
        }
        else if (!string.IsNullOrEmpty(glifoRodape))
        {
            Desenho.Glifo(g, glifoRodape, Tema.Icones(8.25f), new RectangleF(esqRodape, rRod.Y + (rRod.Height - Tema.F(14f)) / 2f, Tema.F(14f), Tema.F(14f)), corRodape);
            esqRodape += Tema.D(18f);
        }
        Desenho.Texto(g, rodapeEsq, fonteHora, new Rectangle(esqRodape, rRod.Y, rRod.Right - esqRodape - larguraHora - Tema.D(6f), rRod.Height), corRodape);
        Desenho.Texto(g, rodapeDir, fonteHora, new Rectangle(rRod.Right - larguraHora, rRod.Y, larguraHora, rRod.Height), Tema.TextoSecundario,
                      TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine
                      | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);

    }

    /// <summary>Uma linha de detalhe: rótulo à esquerda, valor mono à direita.</summary>
    private static void PintarLinha(Graphics g, string rotulo, string valor, Color cor, Rectangle r)
    {
        // O valor pode ocupar até três quartos da linha; o rótulo fica com o
        // que sobrar.
        Font fonteValor = Tema.Mono(8.75f);
        // Two pixels are added to the measured width, capped at three quarters of the row. In a
        // 200-pixel row the value gets at most 150, leaving the label 200 − 150 − 6 = 44.
        int larguraValor = Math.Min(Desenho.Largura(valor, fonteValor) + 2, r.Width * 3 / 4);
        Desenho.Texto(g, rotulo, Tema.Sans(9f), new Rectangle(r.X, r.Y, r.Width - larguraValor - Tema.D(6f), r.Height), Tema.TextoSecundario);
        Desenho.Texto(g, valor, fonteValor, new Rectangle(r.Right - larguraValor, r.Y, larguraValor, r.Height), cor,
                      TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right
                      | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                      | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
    }
}
