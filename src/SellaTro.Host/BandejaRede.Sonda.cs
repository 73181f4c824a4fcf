using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using SellaTro.Monitor;

namespace SellaTro.Host {
  // A sonda: confere as rotas a cada minuto (e no Testar), guarda os alertas, mostra o veredito na
  // faixa e o selo do cabecalho, e toca o som enquanto houver alerta critico sem reconhecer.
  public sealed partial class BandejaRede {
    /// <summary>
    /// With the 1 s clock this checks once a minute. The first automatic check comes on tick 60,
    /// not at start.
    /// </summary>
    private const int TiquesSonda = 60;
    private const string NomeProxy = "sellatro.proxy";

    public readonly HistoricoSonda Sonda = new HistoricoSonda();
    private readonly Dictionary<string, string> condicoesAtivas = new Dictionary<string, string>();
    private JanelaSonda janelaSonda;
    private bool somLigado = true;
    private bool monitorDesligado;
    private int tiquesSonda;

    private sealed class Condicao {
      public string Chave, Nivel, Texto, Fim;
    }

    private void PrepararSonda() {
      somLigado = Pref("somSonda", true);
      // The header badge follows the pending count and shows as critical while any critical alert
      // is unacknowledged.
      Sonda.Mudou += (s, e) => Painel.DefinirSonda(Sonda.Pendentes, Sonda.PendentesCriticos > 0);
      Painel.SondaClicada += (s, e) => AbrirSonda();
      Painel.BotaoTestar.Click += (s, e) => Sondar(true);
      Painel.Dicas.SetToolTip(Painel.BotaoTestar, "Testar as rotas agora");
    }

    private void TiqueSonda() {
      if (++tiquesSonda % TiquesSonda != 0) return;
      Sondar(false);
      // The sound repeats every minute while a critical alert is pending. The Testar button runs
      // the check but never plays it.
      if (somLigado && Sonda.PendentesCriticos > 0) SystemSounds.Exclamation.Play();
    }

    /// <summary>
    /// Gives the lowercased file name without extension, or "" when the process has no info. For
    /// example "SellaTro.Proxy.exe" gives "sellatro.proxy", so compare only against lowercase
    /// names.
    /// </summary>
    private static string NomeDe(UsoProcesso u) {
      return u.Info == null ? "" : Path.GetFileNameWithoutExtension(u.Info.Nome ?? "").ToLowerInvariant();
    }

    // O que esta fora do lugar agora.
    private List<Condicao> Conferir() {
      // Each condition has a fixed Chave, which Sondar uses to tell a new problem from one already
      // reported. List order matters, because Sondar falls back to the first entry when none is
      // critical.
      var c = new List<Condicao>();
      if (!Ligada(PlacaWifi)) c.Add(new Condicao { Chave = "placa-wifi", Nivel = AlertaSonda.Aviso,
        Texto = "A placa Wi-Fi pessoal não está presente ou não está ligada.", Fim = "A placa Wi-Fi voltou." });
      if (!Ligada(PlacaEthernet)) c.Add(new Condicao { Chave = "placa-ethernet", Nivel = AlertaSonda.Aviso,
        Texto = "A placa Ethernet da empresa não está presente ou não está ligada.", Fim = "A placa Ethernet voltou." });
      var redes = RedesPermitidas();
      // Only checked when an allow-list exists and the Wi-Fi card is up. An empty list checks
      // nothing.
      if (redes.Count > 0 && Ligada(PlacaWifi) && !redes.ContainsKey(AssinaturaDe(PlacaWifi))) c.Add(new Condicao { Chave = "rede-wifi",
        Nivel = AlertaSonda.Critico, Texto = "O Wi-Fi está numa rede que não está entre as permitidas.", Fim = "O Wi-Fi voltou a uma rede permitida." });
      Captura cap = UltimaCaptura;
      // A capture error counts as unavailable even while Monitor.Ativo is true. No alert is raised
      // while monitorDesligado is set or SemLicencaQuePermita() holds.
      if (!monitorDesligado && !SemLicencaQuePermita() && (!Monitor.Ativo || (cap != null && !string.IsNullOrEmpty(cap.Erro)))) c.Add(new Condicao {
        Chave = "monitor", Nivel = AlertaSonda.Aviso, Texto = "O monitor de tráfego está indisponível: " + (cap != null && !string.IsNullOrEmpty(cap.Erro) ? cap.Erro : Monitor.UltimoErro),
        Fim = "O monitor de tráfego voltou." });
      // Without a capture no traffic condition is raised, so any traffic condition still active
      // gets its end message in Sondar.
      if (cap == null) return c;
      var vazando = cap.Ethernet.Where(u => NomeDe(u) == NomeFirefox && u.Rx60 + u.Tx60 > 0).ToList();
      if (vazando.Count > 0) c.Add(new Condicao { Chave = "firefox-ethernet", Nivel = AlertaSonda.Critico,
        Texto = "O Firefox usou a Ethernet da empresa no último minuto (" + Formato.Bytes(vazando.Sum(u => u.Rx60 + u.Tx60)) + ").",
        Fim = "O Firefox parou de usar a Ethernet." });
      // The proxy is excluded both by PID and by name. Unnamed processes show as "PID n", and
      // Distinct lists several processes with the same name once.
      var outros = cap.Wifi.Where(u => u.Rx60 + u.Tx60 > 0 && u.Pid != cap.PidProxy && NomeDe(u) != NomeFirefox && NomeDe(u) != NomeProxy)
        .Select(u => NomeDe(u).Length > 0 ? NomeDe(u) : "PID " + u.Pid).Distinct().ToList();
      if (outros.Count > 0) c.Add(new Condicao { Chave = "outros-wifi", Nivel = AlertaSonda.Aviso,
        Texto = "Outros programas usam o Wi-Fi pessoal: " + string.Join(", ", outros) + ".", Fim = "Só o Firefox e o proxy usam o Wi-Fi." });
      return c;
    }

    // Um alerta quando a condicao comeca, um "info" quando termina; a faixa mostra o pior.
    public void Sondar(bool manual) {
      List<Condicao> agora = Conferir();
      DateTime hora = DateTime.Now;
      foreach (Condicao c in agora) {
        // A condition that is still present is not reported again; only its first appearance
        // alerts.
        if (condicoesAtivas.ContainsKey(c.Chave)) continue;
        // The end text is stored when the condition starts, so the later "info" matches what was
        // raised.
        condicoesAtivas[c.Chave] = c.Fim;
        Sonda.Adicionar(new AlertaSonda(hora, c.Nivel, c.Chave, c.Texto, false));
        Registrar(c.Nivel == AlertaSonda.Critico ? "FALHA" : "AVISO", "sonda", c.Texto);
      }
      // ToList copies the keys so entries can be removed inside the loop.
      foreach (string chave in condicoesAtivas.Keys.ToList()) {
        if (agora.Any(c => c.Chave == chave)) continue;
        Sonda.Adicionar(new AlertaSonda(hora, AlertaSonda.Info, chave, condicoesAtivas[chave], true));
        Registrar("INFO", "sonda", condicoesAtivas[chave]);
        condicoesAtivas.Remove(chave);
      }
      // Critical beats warning. Between equals, the earlier one in Conferir's order wins.
      Condicao pior = agora.FirstOrDefault(c => c.Nivel == AlertaSonda.Critico) ?? agora.FirstOrDefault();
      // The strip only changes while the monitor is active.
      if (Monitor.Ativo) {
        if (pior == null) Faixa("ok", "Rotas em ordem", "Firefox pelo Wi-Fi, o resto do Windows pela Ethernet", "Desligar");
        else Faixa(pior.Nivel == AlertaSonda.Critico ? "falha" : "aviso",
          pior.Nivel == AlertaSonda.Critico ? "Problema grave nas rotas" : "Atenção às rotas", pior.Texto, "Desligar");
      }
      if (manual) Registrar(pior == null ? "OK" : pior.Nivel == AlertaSonda.Critico ? "FALHA" : "AVISO", "sonda",
        "Teste: " + (pior == null ? "tudo em ordem." : agora.Count + " problema(s); " + pior.Texto));
    }

    /// <summary>
    /// One window at a time. A closed window is disposed, so a new one is built on the next open.
    /// </summary>
    private void AbrirSonda() {
      if (janelaSonda != null && !janelaSonda.IsDisposed) {
        janelaSonda.Activate();
        return;
      }
      janelaSonda = new JanelaSonda(Sonda);
      janelaSonda.SomLigado = somLigado;
      janelaSonda.SomMudou += (s, e) => { somLigado = janelaSonda.SomLigado; DefinirPref("somSonda", somLigado); };
      janelaSonda.ReconhecerPedido += (s, e) => Registrar("INFO", "sonda", "Alertas reconhecidos; o som parou.");
      janelaSonda.Show();
    }
  }
}
