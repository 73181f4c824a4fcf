using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using SellaTro.Geo;
using SellaTro.Modelo;
using SellaTro.Monitor;

namespace SellaTro.Host {
  // Globo, base de localizacao (DB-IP) e historico: a origem do usuario por rede, o download da
  // base, a gravacao dos intervalos do monitor e o ajuste do historico.
  public sealed partial class BandejaRede {
    public const string VariavelBaseGeo = "SELLATRO_BASE_GEO_URL";
    /// <summary>
    /// Counts of one-second ticks: 60 ticks are one minute and 86400 ticks are one day.
    /// </summary>
    private const int TiquesDia = 86400;
    private const int TiquesGravar = 60;

    public const string NomeLocalizacaoWindows = "Localização do Windows";

    public DownloadBaseGeo Download;
    private readonly Dictionary<bool, string> assinaturas = new Dictionary<bool, string>();
    private readonly Dictionary<bool, LocalizacaoWindows> localizacoes = new Dictionary<bool, LocalizacaoWindows>();
    private int tiquesHistorico;
    /// <summary>
    /// Written on a pool thread and read on the UI thread.
    /// </summary>
    private volatile bool expurgando;

    // A localizacao do Windows pedida pelo globo de uma placa: o observador enquanto espera, depois o ponto ou a falta dele.
    private sealed class LocalizacaoWindows {
      public GeoCoordinateWatcher Observador;
      public bool Chegou, Indisponivel;
      public double Latitude, Longitude;
    }

    public static string PastaGeo() { return Path.Combine(Comum.PastaDoEstado(), "geo"); }

    private void PrepararHistorico() {
      string caminho = Path.Combine(PastaGeo(), BaseGeo.NomeArquivo);
      if (File.Exists(caminho)) {
        try {
          Base = BaseGeo.Abrir(caminho);
        } catch (Exception erro) when (erro is InvalidDataException || erro is IOException || erro is UnauthorizedAccessException) {
          Registrar("FALHA", "geo", "A base de localização não abriu: " + erro.Message);
        }
      }
    }

    // Retencao e compactacao fora da thread da interface: cada bloco lido custa uma chamada a DPAPI.
    // Enquanto rodam, o intervalo do monitor espera (o ArmazemHistorico fica travado) e segue no seguinte.
    private void Expurgar(Action depois = null) {
      int dias = AjusteHistorico.NormalizarRetencao(Pref("retencaoDias", AjusteHistorico.RetencaoPadraoDias));
      // Set before queuing, so GravarIntervalo stops draining from this point on.
      expurgando = true;
      ThreadPool.QueueUserWorkItem(_ => {
        try {
          int apagados = Historico.Expurgar(dias, DateTime.UtcNow);
          Historico.Compactar(DateTime.UtcNow);
          if (apagados > 0) RegistrarDeFundo("INFO", "historico", apagados + " dia(s) de histórico apagados pela retenção de " + dias + " dias.");
        } catch (Exception erro) {
          RegistrarDeFundo("FALHA", "historico", "Retenção do histórico falhou: " + erro.GetType().Name + ": " + erro.Message);
        } finally {
          // Cleared in finally, so recording resumes even after a failed purge. The follow-up
          // action runs only after the flag is cleared.
          expurgando = false;
        }
        if (depois != null) NaJanela(Painel, depois);
      });
    }

    // O intervalo do monitor vai para o historico uma vez por minuto (e ao desligar), nao a cada tique.
    private void GravarIntervalo() {
      if (!Monitor.Ativo || expurgando) return;
      IntervaloHistorico intervalo = Monitor.DrenarIntervalo();
      // The interval is drained even when recording is off, so its data is dropped instead of
      // piling up in the monitor.
      if (Pref("gravarHistorico", true)) Historico.Gravar(intervalo);
    }

    private void TiqueHistorico() {
      // At tick 86400 both conditions hold, and the minute write happens before the purge is
      // queued.
      if (++tiquesHistorico % TiquesGravar == 0) GravarIntervalo();
      if (tiquesHistorico % TiquesDia == 0) Expurgar();
      if (Download == null) return;
      string estado = Download.Estado;
      if (estado == DownloadBaseGeo.EstadoConcluido) {
        // The old base is disposed before the new file is opened.
        if (Base != null) Base.Dispose();
        Base = null;
        PrepararHistorico();   // uma base que não abre fica registrada como falha, e Base fica nula
        if (Base != null) Registrar("INFO", "geo", "Base de localização instalada (" + Base.DataBase.ToString("MM/yyyy") + ").");
      } else if (estado == DownloadBaseGeo.EstadoFalhou || estado == DownloadBaseGeo.EstadoParado) {
        Registrar("FALHA", "geo", "A base de localização não foi baixada: " + Download.Erro);
      } else {
        // Still downloading, so Download is kept and checked again on the next tick.
        return;
      }
      // Done, failed or stopped: clearing Download lets BaixarBase start a new download.
      Download.Dispose();
      Download = null;
    }

    public void BaixarBase() {
      // Only one download runs at a time.
      if (Download != null) return;
      Download = new DownloadBaseGeo(PastaGeo());
      string origem = Environment.GetEnvironmentVariable(VariavelBaseGeo);
      // The trailing slash is trimmed so that the variable's URL joins the path with a single
      // slash.
      if (!string.IsNullOrEmpty(origem)) Download.DefinirOrigemParaTeste(origem.TrimEnd('/') + "/free/dbip-city-lite-{0}.mmdb.gz", 0, 0);
      Download.Iniciar(DateTime.UtcNow);
      Registrar("INFO", "geo", "Baixando a base de localização…");
    }

    private string TextoBase() {
      if (Download != null) return "Baixando a base… " + Download.Percentual + "%";
      return Base == null ? ModeloServicos.EstadoGloboSemBase : "DB-IP City Lite de " + Base.DataBase.ToString("MM/yyyy");
    }

    // Origens salvas: assinatura da rede -> [latitude, longitude, nome].
    public Dictionary<string, object[]> Origens() {
      return Pref("origens", new Dictionary<string, object[]>());
    }

    private void PrepararJanelaGlobo(JanelaFluxo j) {
      j.Globo.AcaoPedida += (s, e) => BaixarBase();
      j.Globo.AcaoOrigem += (s, e) => {
        string acao = j.Globo.UltimaAcaoOrigem;
        LocalizacaoWindows l;
        localizacoes.TryGetValue(j.Wifi, out l);
        if (acao == PainelGlobo.AcaoWindows) {
          PedirLocalizacao(j);
        } else if (acao == PainelGlobo.AcaoCancelarWindows) {
          PararLocalizacao(j.Wifi);
        } else if (acao == PainelGlobo.AcaoConfirmar && l != null && l.Chegou) {
          PararLocalizacao(j.Wifi);
          SalvarOrigem(j.Wifi, l.Latitude, l.Longitude, NomeLocalizacaoWindows);
        } else if (acao == PainelGlobo.AcaoSalvar) {
          PararLocalizacao(j.Wifi);
          SalvarOrigem(j.Wifi, j.Globo.PropostaLatitude, j.Globo.PropostaLongitude, j.Globo.PropostaNome);
        }
        // Every origin action refreshes the globe, including ignored ones.
        AlimentarFluxo(j, true);
      };
      // Closing the window stops any pending location request for its adapter.
      j.FormClosed += (s, e) => PararLocalizacao(j.Wifi);
      j.Globo.ProcessoSelecionadoMudou += (s, e) => {
        if (j.Globo.ProcessoSelecionado.Length > 0) AbrirDetalhes(j, j.Globo.ProcessoSelecionado); else j.FecharGaveta();
      };
      j.Servicos.ChaveExpandidaMudou += (s, e) => j.Globo.ProcessoSelecionado = j.Servicos.ChaveExpandida ?? "";
      j.HistoricoPedido += (s, e) => AbrirAjusteHistorico(j);
    }

    // "Localização do Windows": o observador responde depois, noutra thread; a resposta volta pela janela.
    private void PedirLocalizacao(JanelaFluxo j) {
      // A new request cancels the previous one for the same adapter.
      PararLocalizacao(j.Wifi);
      var l = new LocalizacaoWindows { Observador = new GeoCoordinateWatcher() };
      localizacoes[j.Wifi] = l;
      // The handlers capture l, so a late answer can be matched against the current request.
      l.Observador.PositionChanged += (s, e) => NaJanela(j, () => ChegouLocalizacao(j, l, e.Position.Location));
      l.Observador.StatusChanged += (s, e) => {
        if (e.Status == GeoPositionStatus.Disabled || e.Status == GeoPositionStatus.NoData) NaJanela(j, () => ChegouLocalizacao(j, l, null));
      };
      l.Observador.Start();
    }

    private void ChegouLocalizacao(JanelaFluxo j, LocalizacaoWindows l, GeoCoordinate ponto) {
      LocalizacaoWindows atual;
      // Drops answers from an observer that was replaced or stopped, and any second answer after
      // the first, because Observador is null by then.
      if (!localizacoes.TryGetValue(j.Wifi, out atual) || atual != l || l.Observador == null) return;
      l.Observador.Dispose();
      l.Observador = null;
      // An unknown GeoCoordinate has a NaN latitude and is treated the same as no data.
      if (ponto == null || double.IsNaN(ponto.Latitude)) {
        l.Indisponivel = true;
        Registrar("AVISO", "globo", "A localização do Windows não está disponível (desligada ou sem dados).");
      } else {
        l.Chegou = true;
        l.Latitude = ponto.Latitude;
        l.Longitude = ponto.Longitude;
      }
      AlimentarFluxo(j, true);
    }

    private void PararLocalizacao(bool wifi) {
      LocalizacaoWindows l;
      if (!localizacoes.TryGetValue(wifi, out l)) return;
      if (l.Observador != null) l.Observador.Dispose();
      localizacoes.Remove(wifi);
    }

    public void SalvarOrigem(bool wifi, double latitude, double longitude, string nome) {
      string rede = AssinaturaDe(wifi ? PlacaWifi : PlacaEthernet);
      // Without a network signature there is no key, so nothing is saved.
      if (rede.Length == 0) return;
      var origens = Origens();
      origens[rede] = new object[] { latitude, longitude, nome };
      DefinirPref("origens", origens);
      Registrar("INFO", "globo", "Origem desta rede: " + nome + ".");
    }

    public VisaoGlobo VisaoDoGlobo(JanelaFluxo j, ResultadoGlobo g) {
      var v = new VisaoGlobo { Disponivel = g.Disponivel, Estado = g.Estado, NaoLocalizados = g.NaoLocalizados, Pontos = g.Pontos, Processos = g.Processos };
      if (Base == null) {
        v.Estado = TextoBase();
        v.TextoAcao = Download == null ? "Baixar base" : "";
        return v;
      }
      v.Rodape = "Localização: DB-IP.com · base de " + Base.DataBase.ToString("MM/yyyy");
      string rede;
      object[] origem;
      // The signature is computed once per adapter and then reused from assinaturas.
      if (!assinaturas.TryGetValue(j.Wifi, out rede)) assinaturas[j.Wifi] = rede = AssinaturaDe(j.Wifi ? PlacaWifi : PlacaEthernet);
      // An origin saved for this network takes precedence over the Windows location. Entries
      // without exactly three items are ignored.
      if (rede.Length > 0 && Origens().TryGetValue(rede, out origem) && origem.Length == 3) {
        v.TemOrigem = true;
        v.OrigemLatitude = Convert.ToDouble(origem[0]);
        v.OrigemLongitude = Convert.ToDouble(origem[1]);
        v.OrigemLocal = Convert.ToString(origem[2]);
        v.OrigemFonte = "Escolhida no mapa para esta rede";
        return v;
      }
      LocalizacaoWindows l;
      localizacoes.TryGetValue(j.Wifi, out l);
      if (l != null && l.Chegou) {
        v.TemOrigem = true;
        v.OrigemLatitude = l.Latitude;
        v.OrigemLongitude = l.Longitude;
        v.OrigemLocal = NomeLocalizacaoWindows;
        v.OrigemFonte = NomeLocalizacaoWindows;
        v.CartaoOrigem = OrigemEnderecoGlobo.CartaoProposto;
        v.CartaoTitulo = "Você está aqui?";
        v.CartaoDetalhe = "A localização do Windows indica este ponto. Está certo?";
      } else if (l != null && !l.Indisponivel) {
        v.CartaoOrigem = OrigemEnderecoGlobo.CartaoWindows;
        v.CartaoTitulo = "Aguardando a localização do Windows…";
        v.CartaoDetalhe = "O Windows está procurando onde este computador está.";
      } else {
        v.CartaoOrigem = OrigemEnderecoGlobo.CartaoEscolher;
        // The Windows location is offered only when the network can be identified, since an origin
        // without a signature is not saved.
        v.OfereceWindows = rede.Length > 0;
        v.CartaoTitulo = "De onde sai o tráfego?";
        v.CartaoDetalhe = rede.Length == 0 ? "Esta rede não pôde ser identificada (sem gateway no cache ARP)." :
          l != null ? "A localização do Windows não está disponível. Escolha no mapa o seu lugar nesta rede." : "Escolha no mapa o seu lugar nesta rede.";
      }
      return v;
    }

    // O ajuste do historico, num menu suspenso do botao Historico da janela de fluxo.
    public AjusteHistorico AbrirAjusteHistorico(JanelaFluxo j) {
      var ajuste = new AjusteHistorico { Gravar = Pref("gravarHistorico", true), RetencaoDias = Pref("retencaoDias", AjusteHistorico.RetencaoPadraoDias) };
      AtualizarAjuste(ajuste);
      ajuste.GravarMudou += (s, e) => {
        DefinirPref("gravarHistorico", ajuste.Gravar);
        Registrar("INFO", "historico", ajuste.Gravar ? "Gravação do histórico ligada." : "Gravação do histórico desligada.");
      };
      ajuste.RetencaoMudou += (s, e) => {
        DefinirPref("retencaoDias", ajuste.RetencaoDias);
        // A new retention value purges right away, then refreshes the summary if the panel is
        // still open.
        Expurgar(() => { if (!ajuste.IsDisposed) AtualizarAjuste(ajuste); });
      };
      ajuste.ApagarPedido += (s, e) => {
        if (MessageBox.Show(j, "Apagar todo o histórico gravado? Isto não se desfaz.", Comum.NomeApp, MessageBoxButtons.YesNo,
          MessageBoxIcon.Warning) != DialogResult.Yes) return;
        ApagarHistorico();
        AtualizarAjuste(ajuste);
      };
      ajuste.BaseGeoPedida += (s, e) => { BaixarBase(); AtualizarAjuste(ajuste); };
      var menu = new ToolStripDropDown { Padding = Padding.Empty, Renderer = new MenuEscuro() };
      menu.Items.Add(new ToolStripControlHost(ajuste) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = ajuste.Size });
      // Disposal is deferred with BeginInvoke so the menu is not disposed inside its own Closed
      // handler.
      menu.Closed += (s, e) => menu.BeginInvoke(new Action(menu.Dispose));
      menu.Show(j.BotaoHistorico, new System.Drawing.Point(0, j.BotaoHistorico.Height));
      return ajuste;
    }

    public void ApagarHistorico() {
      int n = Historico.ApagarTudo();
      Registrar("AVISO", "historico", "Histórico apagado (" + n + " dia(s)).");
    }

    public void AtualizarAjuste(AjusteHistorico ajuste) {
      ResumoHistorico r = Historico.Resumo();
      ajuste.Resumo = r.Dias == 0 ? "Nada gravado ainda." : r.Dias + " dia(s), " + Formato.Bytes(r.BytesEmDisco) + " em disco, desde " +
        r.MaisAntigoUtc.ToLocalTime().ToString("dd/MM/yyyy");
      ajuste.BaseGeo = TextoBase();
      ajuste.TextoBaseGeo = Base == null ? "Baixar base" : "Atualizar base";
    }
  }
}
