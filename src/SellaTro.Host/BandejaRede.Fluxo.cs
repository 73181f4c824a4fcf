using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SellaTro.Geo;
using SellaTro.Modelo;
using SellaTro.Monitor;

namespace SellaTro.Host {
  // Janelas de fluxo: uma por placa, alimentadas a cada segundo (ao vivo) ou pelo historico gravado.
  public sealed partial class BandejaRede {
    public ArmazemHistorico Historico;
    public BaseGeo Base;
    /// <summary>
    /// Keyed by the wifi flag, so there is at most one flow window per adapter: true for Wi-Fi,
    /// false for Ethernet.
    /// </summary>
    private readonly Dictionary<bool, JanelaFluxo> janelasFluxo = new Dictionary<bool, JanelaFluxo>();
    private readonly Dictionary<int, IdentidadeProcesso> identidades = new Dictionary<int, IdentidadeProcesso>();
    private readonly HashSet<int> lendoIdentidade = new HashSet<int>();
    private readonly Dictionary<bool, Captura> capturasPeriodo = new Dictionary<bool, Captura>();

    // Periodos das abas: duracao do balde e quantos baldes.
    private static readonly Dictionary<string, Tuple<TimeSpan, int, string>> Periodos = new Dictionary<string, Tuple<TimeSpan, int, string>> {
      { "24h", Tuple.Create(TimeSpan.FromMinutes(15), 96, "Últimas 24 h") },
      { "7d", Tuple.Create(TimeSpan.FromHours(1), 168, "Últimos 7 dias") },
      { "30d", Tuple.Create(TimeSpan.FromHours(6), 120, "Últimos 30 dias") },
    };

    private void PrepararFluxo() {
      Historico = new ArmazemHistorico(Path.Combine(Comum.PastaDoEstado(), "historico"));
      Painel.FluxoWifi.Click += (s, e) => AbrirFluxo(true);
      Painel.FluxoEthernet.Click += (s, e) => AbrirFluxo(false);
    }

    private static string ChavePlaca(bool wifi) { return wifi ? ModeloServicos.PlacaWifi : ModeloServicos.PlacaEthernet; }

    public JanelaFluxo AbrirFluxo(bool wifi) {
      JanelaFluxo j;
      // Reopening brings the existing window forward. A new one is built only after the old one is
      // disposed.
      if (janelasFluxo.TryGetValue(wifi, out j) && !j.IsDisposed) {
        j.Activate();
        return j;
      }
      j = new JanelaFluxo(wifi);
      janelasFluxo[wifi] = j;
      j.DefinirPlaca(NomePlaca(wifi));
      j.Servicos.ValoresVisiveis = Painel.IpsVisiveis;
      j.Globo.ValoresVisiveis = Painel.IpsVisiveis;
      // Only a change of the window's own period passes true and re-queries the history. Ticks
      // pass false, so a history view is not reloaded every second.
      j.PeriodoMudou += (s, e) => AlimentarFluxo(j, true);
      j.Servicos.PeriodoMudou += (s, e) => AlimentarFluxo(j, false);
      j.Servicos.VisibilidadeMudou += (s, e) => DefinirIpsVisiveis(j.Servicos.ValoresVisiveis);
      j.DetalhesPedido += (s, e) => AbrirDetalhes(j, e.Chave);
      j.ImagemPedida += (s, e) => PedirImagem(j, e.Bloco);
      // Leituras pendentes voltam pela janela que fecha: sem ela, os PIDs ficariam marcados como lendo para sempre.
      j.FormClosed += (s, e) => { janelasFluxo.Remove(wifi); capturasPeriodo.Remove(wifi); lendoIdentidade.Clear(); };
      PrepararJanelaGlobo(j);
      j.Show();
      AlimentarFluxo(j, true);
      return j;
    }

    // O olho da tabela e o do painel sao uma configuracao so.
    public void DefinirIpsVisiveis(bool visiveis) {
      Painel.IpsVisiveis = visiveis;
      foreach (JanelaFluxo j in janelasFluxo.Values) {
        j.Servicos.ValoresVisiveis = visiveis;
        j.Globo.ValoresVisiveis = visiveis;
      }
      AtualizarCartoes();
      SalvarPreferencias();
    }

    private void TiqueFluxo() {
      // Iterates over a copy, because a window that closes removes itself from janelasFluxo.
      foreach (JanelaFluxo j in janelasFluxo.Values.ToList()) if (j.AoVivo) AlimentarFluxo(j, false);
      LerIdentidades();
    }

    // Ao vivo: grafico do amostrador e tabela da captura. Periodo: serie e tabela do historico.
    public void AlimentarFluxo(JanelaFluxo j, bool periodoNovo) {
      if (j.IsDisposed) return;
      string placa = ChavePlaca(j.Wifi);
      // Without a geo base, localizar is null.
      Func<string, LocalIp> localizar = Base == null ? (Func<string, LocalIp>)null : Base.Localizar;
      ResultadoCalculo r;
      if (j.AoVivo) {
        j.Servicos.PeriodoExterno = false;
        j.DefinirAoVivo(Trafego.Recebidos(j.Wifi), Trafego.Enviados(j.Wifi), Trafego.Duracoes(), Trafego.Preenchidas, Trafego.HoraUltimaAmostra);
        string periodo = j.Servicos.Periodo == PainelServicos.PeriodoSessao ? ModeloServicos.PeriodoSessao : ModeloServicos.Periodo60s;
        // Only the live view passes the identity cards. The history view at 183 passes null.
        r = Modelo.Calcular(UltimaCaptura, placa, periodo, localizar, identidades);
      } else {
        if (!periodoNovo) return;
        j.Servicos.PeriodoExterno = true;
        DateTime de, ate;
        j.DefinirPeriodo(SerieDoPeriodo(j.ChavePeriodo, j.Wifi, out de, out ate));
        // The period capture is kept so that the drawer reads the same data the table shows.
        capturasPeriodo[j.Wifi] = Historico.Consultar(de, ate);
        r = Modelo.Calcular(capturasPeriodo[j.Wifi], placa, ModeloServicos.PeriodoHistorico, localizar, null);
      }
      j.Servicos.Visao = r.Servicos;
      j.Globo.Visao = VisaoDoGlobo(j, r.Globo);
      if (j.Gaveta.Aberta) MostrarDetalhes(j, j.Gaveta.Chave);
    }

    // Bytes por balde (UTC) em bytes por segundo (hora local); o ultimo balde ainda aberto fica parcial.
    public SeriePeriodo SerieDoPeriodo(string chave, bool wifi, out DateTime deUtc, out DateTime ateUtc) {
      var p = Periodos[chave];
      DateTime agora = DateTime.UtcNow;
      long passo = p.Item1.Ticks;
      // The end is the bucket boundary after now. With 15-minute buckets and now at 10:07 UTC,
      // ateUtc is 10:15 and deUtc is 10:15 the previous day, which spans 96 buckets.
      ateUtc = new DateTime((agora.Ticks / passo + 1) * passo, DateTimeKind.Utc);
      deUtc = ateUtc.AddTicks(-passo * p.Item2);
      SerieHistorico h = Historico.Serie(deUtc, ateUtc, p.Item2);
      // Seconds elapsed in the open last bucket: 10:07 − 10:00 = 420 s, not 900.
      double seg = p.Item1.TotalSeconds, ultimo = (agora - ateUtc.AddTicks(-passo)).TotalSeconds;
      // tx must be at least as long as rx, because the loop below indexes both by rx.Length.
      double[] rx = wifi ? h.WifiRx : h.EthernetRx, tx = wifi ? h.WifiTx : h.EthernetTx;
      var s = new SeriePeriodo {
        InicioLocal = deUtc.ToLocalTime(), SegundosPorBalde = seg, UltimoParcial = true, SegundosUltimoBalde = ultimo,
        Rotulo = p.Item3, Rx = new float[rx.Length], Tx = new float[tx.Length], Aviso = Historico.UltimoErro ?? ""
      };
      for (int i = 0; i < rx.Length; i++) {
        // The open bucket is divided by its elapsed seconds. The floor of 1 avoids a division by
        // zero when now falls exactly on a boundary, where ultimo is 0.
        double d = i == rx.Length - 1 ? Math.Max(1, ultimo) : seg;
        s.Rx[i] = (float)(rx[i] / d);
        s.Tx[i] = (float)(tx[i] / d);
      }
      return s;
    }

    // Cartoes de identidade dos PIDs da captura, lidos fora da thread da interface.
    private void LerIdentidades() {
      Captura c = UltimaCaptura;
      if (c == null || janelasFluxo.Count == 0) return;
      // PIDs of 0 or less, PIDs already known and PIDs already being read are skipped. Distinct is
      // needed because one PID can appear on both adapters.
      int[] novos = c.Wifi.Concat(c.Ethernet).Select(u => u.Pid).Where(p => p > 0 && !identidades.ContainsKey(p) && !lendoIdentidade.Contains(p)).Distinct().ToArray();
      if (novos.Length == 0) return;
      // PIDs are marked before queuing, so the next tick does not queue them again while this read
      // runs.
      foreach (int p in novos) lendoIdentidade.Add(p);
      // Any open window can carry the result back to the UI thread. Count was checked above, so
      // First cannot fail.
      JanelaFluxo alvo = janelasFluxo.Values.First();
      ThreadPool.QueueUserWorkItem(_ => {
        IdentidadeProcesso[] lidas;
        try {
          lidas = LeitorIdentidade.LerLote(novos);
        } catch (Exception erro) {
          RegistrarDeFundo("FALHA", "identidade", "Leitura de identidades falhou: " + erro.Message);
          // On failure the batch comes back empty, but its PIDs are still unmarked below, so they
          // are read again on a later tick.
          lidas = new IdentidadeProcesso[0];
        }
        if (alvo.IsDisposed || !alvo.IsHandleCreated) return;
        alvo.BeginInvoke(new Action(() => {
          // The identity dictionaries are only touched here on the UI thread, never on the pool
          // thread.
          foreach (int p in novos) lendoIdentidade.Remove(p);
          foreach (IdentidadeProcesso id in lidas) if (id != null) identidades[id.Pid] = id;
        }));
      });
    }

    // Gaveta: abre com o esqueleto e mostra a ficha; a cada tique a ficha e refeita (a identidade chega depois).
    private void AbrirDetalhes(JanelaFluxo j, string chave) {
      LinhaServico linha = j.Servicos.LinhaDe(chave);
      if (linha == null) return;
      j.Gaveta.Abrir(chave, linha.Nome, linha.Sub, Tema.CorSerie(linha.Slot, j.Wifi ? JanelaFluxo.CorWifi : JanelaFluxo.CorEthernet));
      MostrarDetalhes(j, chave);
    }

    private void MostrarDetalhes(JanelaFluxo j, string chave) {
      // A gaveta le a mesma captura que a tabela mostra: a ao vivo ou a do periodo gravado.
      Captura c = UltimaCaptura;
      // In history mode, TryGetValue sets c to null when there is no period capture, so the live
      // capture never shows up in a history view.
      if (!j.AoVivo) capturasPeriodo.TryGetValue(j.Wifi, out c);
      UsoProcesso uso = c == null ? null : Modelo.LocalizarUso(c, ChavePlaca(j.Wifi), chave);
      int pid;
      // A non-numeric key leaves pid at 0. No identity is ever stored under 0, because
      // LerIdentidades skips PIDs of 0 or less.
      int.TryParse(chave, out pid);
      IdentidadeProcesso id;
      identidades.TryGetValue(pid, out id);
      bool sessao = j.Servicos.Periodo == PainelServicos.PeriodoSessao;
      j.Gaveta.Mostrar(Modelo.MontarFicha(id, uso, sessao, c == null ? 0 : c.PidProxy, chave, c != null && uso == null));
    }

    // Exporta o bloco pedido como PNG, pelo dialogo de salvar.
    private void PedirImagem(JanelaFluxo j, string bloco) {
      using (var dialogo = new SaveFileDialog { Filter = "Imagem PNG|*.png", FileName = "sellatro-" + (j.Wifi ? "wifi" : "ethernet") + "-" + bloco + ".png" }) {
        if (dialogo.ShowDialog(j) != DialogResult.OK) return;
        try {
          SalvarImagem(j, bloco, dialogo.FileName);
          Registrar("INFO", "imagem", "Imagem salva em " + dialogo.FileName + ".");
        } catch (Exception erro) {
          // No Mono, o libgdiplus falha com um System.Exception simples ("Generic Error").
          Registrar("FALHA", "imagem", "Não consegui salvar a imagem: " + erro.Message);
        }
      }
    }

    public void SalvarImagem(JanelaFluxo j, string bloco, string caminho) {
      // The image is never narrower than Tema.D(600).
      int largura = Math.Max(Tema.D(600), j.Grafico.Width + j.Media.Width + Tema.D(16));
      Bitmap corpo;
      if (bloco == "tabela") {
        using (PainelServicos copia = j.Servicos.CopiaParaImagem(largura, ImagemBloco.LimiteLinhasServicos)) corpo = ImagemBloco.Renderizar(copia);
      } else {
        int altura = Math.Max(Tema.D(ImagemBloco.AlturaMinimaGraficoLogica), j.Grafico.Height);
        // The three indicators stack in a right-hand column with two gaps between them. For a
        // height of 400 with gaps of 8 and 16, hi is 128, the indicators start at 0, 136 and 272,
        // and the last one ends at 400.
        int li = j.Media.Width, hi = (altura - Tema.D(16)) / 3, lg = largura - li - Tema.D(8);
        using (GraficoFluxo grafico = j.Grafico.CopiaParaImagem(lg, altura))
        using (Indicador media = j.Media.Copia(li, hi))
        using (Indicador pico = j.Pico.Copia(li, hi))
        using (Indicador total = j.Total.Copia(li, hi))
          corpo = ImagemBloco.Renderizar(largura, altura, g => {
            grafico.PintarEm(g);
            Indicador[] ind = { media, pico, total };
            for (int i = 0; i < ind.Length; i++) {
              g.TranslateTransform(lg + Tema.D(8), i * (hi + Tema.D(8)));
              ind[i].PintarEm(g);
              // The transform is reset after each indicator, so the offsets do not add up.
              g.ResetTransform();
            }
          });
      }
      var ni = j.Wifi ? PlacaWifi : PlacaEthernet;
      string contexto = ImagemBloco.LinhaContexto((j.Wifi ? "Wi-Fi" : "Ethernet") + (ni == null ? "" : " " + ni.Name),
        j.Periodos.TextoSelecionado, j.AoVivo ? "últimos 60 s" : "", DateTime.Now, Painel.IpsVisiveis);
      using (corpo)
      using (Bitmap final = ImagemBloco.Compor(bloco == "tabela" ? "Quem está usando esta placa" : "Tráfego da placa", contexto, corpo))
        final.Save(caminho, ImageFormat.Png);
    }
  }
}
