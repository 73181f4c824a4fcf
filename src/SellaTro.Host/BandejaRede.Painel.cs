using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SellaTro.Modelo;
using SellaTro.Monitor;
using SellaTro.Rede;

namespace SellaTro.Host {
  // O painel principal: placas, trafego ao vivo, cartoes das rotas, monitor e os botoes de acao.
  public sealed partial class BandejaRede {
    public const int PortaProxy = 1080;
    /// <summary>
    /// Must match PortaProxy. This text is only what the Firefox card shows.
    /// </summary>
    public const string EnderecoProxy = "127.0.0.1:1080";
    private const string NomeFirefox = "firefox";

    public readonly MonitorRede Monitor = new MonitorRede();
    public readonly ModeloServicos Modelo = new ModeloServicos(PortaProxy);
    /// <summary>
    /// It starts with no adapters. AtualizarPlacas gives it their names.
    /// </summary>
    public readonly Trafego Trafego = new Trafego("", "");
    public NetworkInterface PlacaWifi, PlacaEthernet;
    public Captura UltimaCaptura;
    private string enderecosAtuais = "";
    private DateTime monitorDesde;
    private Action acaoAlerta;
    private int tiquesPlacas;

    private void PrepararPainel() {
      Painel.BotaoKill.Text = "Kill";
      Painel.BotaoKill.TextoHover = "Encerrar Firefox";
      Painel.BotaoKill.EstiloHover = EstiloBotao.Perigo;
      Painel.Dicas.SetToolTip(Painel.BotaoPasta, "Abrir a pasta do estado");
      Painel.BotaoKill.Click += (s, e) => EncerrarFirefox();
      Painel.BotaoPasta.Click += (s, e) => AbrirPasta();
      Painel.BotaoCopiarIps.Click += (s, e) => CopiarIps();
      Painel.BotaoRedes.Click += (s, e) => AbrirMenuRedes();
      Painel.IpsVisiveisMudou += (s, e) => AtualizarCartoes();
      Painel.CartaoChrome.IpClicado += (s, e) => Copiar(Ipv4(PlacaEthernet));
      Painel.CartaoFirefox.IpClicado += (s, e) => Copiar(Ipv4(PlacaWifi));
      Painel.Faixa.BotaoAcao.Click += (s, e) => { if (Monitor.Ativo) DesligarMonitor(); else LigarMonitor(); };
      Painel.Alerta.Botao.Click += (s, e) => { if (acaoAlerta != null) acaoAlerta(); };
      Monitor.DefinirPortaProxy(PortaProxy);
      AtualizarPlacas();
    }

    // Placa escolhida nas preferencias ou, sem escolha, a unica do tipo (ou a unica ligada dele).
    public static NetworkInterface[] Candidatas(bool wifi) {
      // All adapters of the type, up or not. Gigabit Ethernet counts as Ethernet.
      return NetworkInterface.GetAllNetworkInterfaces().Where(n => wifi
        ? n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
        : n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet).ToArray();
    }

    private NetworkInterface Escolhida(bool wifi) {
      string id = Pref(wifi ? "placaWifi" : "placaEthernet", "");
      // A saved choice is followed even when the adapter is gone (null) or down. There is no
      // fallback to picking one automatically.
      if (id.Length > 0) return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == id);
      NetworkInterface[] c = Candidatas(wifi);
      NetworkInterface[] ligadas = c.Where(Ligada).ToArray();
      // Example: two Wi-Fi adapters with one up gives the up one. Two up, none up, or none at all
      // gives null.
      return c.Length == 1 ? c[0] : ligadas.Length == 1 ? ligadas[0] : null;
    }

    public static bool Ligada(NetworkInterface ni) {
      return ni != null && ni.OperationalStatus == OperationalStatus.Up;
    }

    public static string[] Enderecos(NetworkInterface ni) {
      if (ni == null) return new string[0];
      // IPv4 and IPv6 unicast addresses, in the order the system reports them.
      return ni.GetIPProperties().UnicastAddresses
        .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork || u.Address.AddressFamily == AddressFamily.InterNetworkV6)
        .Select(u => u.Address.ToString()).ToArray();
    }

    public static string Ipv4(NetworkInterface ni) {
      // IPv4 is told apart by having no ':'. Gives "" when the adapter has none.
      return Enderecos(ni).FirstOrDefault(a => a.IndexOf(':') < 0) ?? "";
    }

    public static string Gateway(NetworkInterface ni) {
      if (ni == null) return "";
      // Only the first IPv4 gateway. An IPv6 gateway shows as none.
      var g = ni.GetIPProperties().GatewayAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
      return g == null ? "" : g.Address.ToString();
    }

    // Mostra o IP inteiro ou mascarado (192.168.x.x), como o olho do painel manda.
    public string Ip(string ip) {
      return Ip(ip, Painel.IpsVisiveis);
    }

    public static string Ip(string ip, bool completo) {
      if (string.IsNullOrEmpty(ip)) return "—";
      return completo ? ip : ModeloServicos.MascararEndereco(ip);
    }

    // Relê as placas; quando os enderecos mudam, o monitor e o amostrador passam a segui-los.
    public void AtualizarPlacas() {
      PlacaWifi = Escolhida(true);
      PlacaEthernet = Escolhida(false);
      string[] wifi = Enderecos(PlacaWifi), ethernet = Enderecos(PlacaEthernet);
      string chave = string.Join(",", wifi) + "|" + string.Join(",", ethernet);
      // Names are set on every call, so a renamed adapter is followed even when its addresses stay
      // the same.
      Trafego.DefinirPlacas(PlacaWifi == null ? "" : PlacaWifi.Name, PlacaEthernet == null ? "" : PlacaEthernet.Name);
      if (chave != enderecosAtuais) {
        enderecosAtuais = chave;
        // Cleared only when the address key changes, together with the monitor's local addresses.
        assinaturas.Clear();
        Monitor.DefinirEnderecosLocais(wifi, ethernet);
      }
      foreach (JanelaFluxo j in janelasFluxo.Values) j.DefinirPlaca(NomePlaca(j.Wifi));
      AtualizarCartoes();
    }

    public string NomePlaca(bool wifi) {
      NetworkInterface ni = wifi ? PlacaWifi : PlacaEthernet;
      return ni == null ? "sem placa" : ni.Name;
    }

    public void AtualizarCartoes() {
      PintarRota(Painel.CartaoFirefox, PlacaWifi, true, Trafego.TaxaWifi);
      PintarRota(Painel.CartaoChrome, PlacaEthernet, false, Trafego.TaxaEthernet);
      bool wifiOk = Ligada(PlacaWifi), ethOk = Ligada(PlacaEthernet);
      Painel.Rodape.Texto = Monitor.Ativo ? "Monitorando desde " + monitorDesde.ToString("HH:mm") : "Monitor desligado";
      Painel.Rodape.TextoDireita = "Wi-Fi " + (wifiOk ? "ok" : "fora") + " · Ethernet " + (ethOk ? "ok" : "fora");
      // Green only when both adapters are up. One down turns it amber.
      Painel.Rodape.CorPonto = wifiOk && ethOk ? Tema.Verde : Tema.Ambar;
    }

    private void PintarRota(CartaoRota c, NetworkInterface ni, bool wifi, float taxa) {
      Color cor = wifi ? Tema.Verde : Tema.Azul;
      c.DefinirCabeca(wifi ? "globo" : "bussola", wifi ? "Firefox" : "Chrome",
        ni == null ? "sem placa" : ni.Name, cor);
      c.RotuloIp = "IPv4 da placa";
      c.DefinirIp(Ip(Ipv4(ni)), Tema.TextoPrimario);
      c.DefinirLinha(1, "Gateway", Ip(Gateway(ni)), Tema.TextoPrimario);
      string dns = ni == null ? "" : string.Join(", ", ni.GetIPProperties().DnsAddresses.Select(a => Ip(a.ToString())));
      // The Wi-Fi route goes through the local proxy, so its card shows the proxy where Ethernet
      // shows DNS.
      c.DefinirLinha(2, wifi ? "Proxy" : "DNS", wifi ? EnderecoProxy : (dns.Length > 0 ? dns : "—"), Tema.TextoPrimario);
      PintarRodape(c, ni, taxa);
    }

    private static void PintarRodape(CartaoRota c, NetworkInterface ni, float taxa) {
      c.DefinirRodape("ponto", ni == null ? "Placa não encontrada" : Ligada(ni) ? "Conectada" : "Desconectada",
        Ligada(ni) ? Tema.Verde : Tema.Vermelho, Formato.Taxa(taxa));
    }

    // Um segundo do painel: amostra o trafego e le a captura do monitor.
    private void TiquePainel() {
      // Every fifth one-second tick re-reads the adapters, so a change shows within about 5 s.
      if (++tiquesPlacas % 5 == 0) AtualizarPlacas();
      Trafego.Amostrar();
      Fluxo(Painel.FluxoWifi, true, PlacaWifi);
      Fluxo(Painel.FluxoEthernet, false, PlacaEthernet);
      PintarRodape(Painel.CartaoFirefox, PlacaWifi, Trafego.TaxaWifi);
      PintarRodape(Painel.CartaoChrome, PlacaEthernet, Trafego.TaxaEthernet);
      // Null while the monitor is off, so nothing reads a stale capture.
      UltimaCaptura = Monitor.Ativo ? Monitor.Capturar() : null;
    }

    private void Fluxo(CartaoFluxo cartao, bool wifi, NetworkInterface ni) {
      float[] rx = Trafego.Recebidos(wifi), tx = Trafego.Enviados(wifi);
      string rotulo = (wifi ? "Wi-Fi" : "Ethernet") + (ni == null ? " · sem placa" : " · " + ni.Name);
      cartao.DefinirTextos(rotulo, Formato.Taxa(wifi ? Trafego.TaxaWifi : Trafego.TaxaEthernet), Tema.TextoPrimario,
        "↓ " + Formato.Taxa(rx[rx.Length - 1]), wifi ? Tema.Verde : Tema.Azul, "↑ " + Formato.Taxa(tx[tx.Length - 1]));
      cartao.DefinirSerie(wifi ? Trafego.SerieWifi() : Trafego.SerieEthernet());
    }

    // Monitor: liga na subida da bandeja, desliga e religa pelo botao da faixa.
    private void IniciarMonitor() {
      try {
        // Having no orphan session to stop is the normal case, so it is logged only as INFO.
        MonitorRede.PararSessaoOrfa();
      } catch (Exception erro) {
        Comum.RegistrarEvento("INFO", "monitor", "Sem sessão órfã para parar (" + erro.GetType().Name + ").");
      }
      LigarMonitor();
    }

    public void LigarMonitor() {
      // Cleared before the licence check, so it is false even when the licence then blocks the
      // start.
      monitorDesligado = false;
      // Refreshed first, so a trial that just ran out blocks this start.
      AtualizarLicenca();
      if (LicencaBloqueia()) return;
      if (Monitor.Iniciar()) {
        monitorDesde = DateTime.Now;
        Painel.OcultarAlerta();
        Faixa("ok", "Monitor ligado", "Firefox pelo Wi-Fi, o resto do Windows pela Ethernet", "Desligar");
        Registrar("INFO", "monitor", "Monitor ligado.");
      } else {
        Faixa("falha", "Monitor indisponível", Monitor.UltimoErro, "Ligar");
        MostrarAlerta("falha", "O monitor não iniciou", Monitor.UltimoErro, "No Windows, abra o Sellatro como administrador.",
          "Tentar de novo", LigarMonitor);
        Registrar("FALHA", "monitor", "O monitor não iniciou: " + Monitor.UltimoErro);
      }
      AtualizarCartoes();
    }

    public void DesligarMonitor() {
      monitorDesligado = true;
      PararMonitor();
      Faixa("inativo", "Monitor desligado", "Ligue pelo botão para voltar a monitorar", "Ligar");
      Registrar("INFO", "monitor", "Monitor desligado.");
      AtualizarCartoes();
    }

    // Grava o minuto em curso e para a captura (o Parar do monitor zera o que nao foi drenado).
    private void PararMonitor() {
      GravarIntervalo();
      Monitor.Parar();
      UltimaCaptura = null;
    }

    private void Faixa(string estado, string titulo, string subtitulo, string botao) {
      Painel.Faixa.Estado = estado;
      // The header dot takes the colour the band derives from Estado, so Estado must be set first.
      Painel.Cabecalho.CorPonto = Painel.Faixa.CorEstado;
      Painel.Faixa.Titulo = titulo;
      Painel.Faixa.Subtitulo = subtitulo;
      Painel.Faixa.BotaoAcao.Text = botao;
      Painel.Faixa.PerformLayout();
    }

    private void MostrarAlerta(string tipo, string titulo, string corpo, string dica, string botao, Action acao) {
      // Only one alert action is kept. A new alert replaces the action of the old button.
      acaoAlerta = acao;
      Painel.MostrarAlerta(tipo, titulo, corpo, dica, botao);
    }

    // Botoes da linha de acoes.
    public int EncerrarFirefox() {
      int n = 0;
      // Each process handle is released. Processes that already exited or refuse Kill are logged
      // and not counted.
      foreach (Process p in Process.GetProcessesByName(NomeFirefox)) using (p) {
        try {
          p.Kill();
          n++;
        } catch (Exception erro) when (erro is InvalidOperationException || erro is System.ComponentModel.Win32Exception) {
          Registrar("FALHA", "kill", "Não consegui encerrar o processo " + p.Id + ": " + erro.Message);
        }
      }
      Registrar(n > 0 ? "AVISO" : "INFO", "kill", n > 0 ? "Firefox encerrado (" + n + " processo" + (n > 1 ? "s" : "") + ")." : "Nenhum Firefox rodando.");
      return n;
    }

    private void AbrirPasta() {
      try {
        // The folder is created first, so opening it works even before anything has been saved.
        Directory.CreateDirectory(Comum.PastaDoEstado());
        Abrir(Comum.PastaDoEstado());
      } catch (Exception erro) {
        Registrar("FALHA", "bandeja", "Não consegui abrir a pasta " + Comum.PastaDoEstado() + ": " + erro.Message);
      }
    }

    // Abre uma pasta, um arquivo ou uma pagina: no Windows pelo shell; fora dele, onde o Mono nao abre pelo shell, pelo xdg-open.
    public static void Abrir(string alvo) {
      if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true });
      else Process.Start(new ProcessStartInfo("xdg-open", "\"" + alvo.Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
    }

    private void Copiar(string texto) {
      if (string.IsNullOrEmpty(texto)) return;
      try {
        // The text stays on the clipboard after the app exits. A busy clipboard is tried 5 times,
        // 100 ms apart, before ExternalException.
        Clipboard.SetDataObject(texto, true, 5, 100);
      } catch (ExternalException erro) {
        Registrar("FALHA", "bandeja", "Não consegui copiar: " + erro.Message);
      }
    }

    public void CopiarIps() {
      Copiar("Chrome e Windows (Ethernet): " + (Ipv4(PlacaEthernet).Length > 0 ? Ipv4(PlacaEthernet) : "—") +
        Environment.NewLine + "Firefox (Wi-Fi): " + (Ipv4(PlacaWifi).Length > 0 ? Ipv4(PlacaWifi) : "—"));
    }

    // Redes Wi-Fi permitidas: assinatura da rede (AssinaturaRede) -> rotulo (o gateway).
    public Dictionary<string, string> RedesPermitidas() {
      return Pref("redesPermitidas", new Dictionary<string, string>());
    }

    // A assinatura da rede de uma placa (a mesma impressao que o codigo salga com "Origem"), ou "".
    public static string AssinaturaDe(NetworkInterface ni) {
      if (ni == null) return "";
      try {
        return AssinaturaRede.Calcular(ni.Name);
      } catch (Exception erro) when (erro is DllNotFoundException || erro is EntryPointNotFoundException) {
        Comum.RegistrarEvento("FALHA", "redes", "Assinatura da rede indisponível: " + erro.GetType().Name);
        return "";
      }
    }

    public bool PermitirRedeAtual() {
      string assinatura = AssinaturaDe(PlacaWifi);
      if (assinatura.Length == 0) {
        Registrar("AVISO", "redes", "A rede Wi-Fi atual não pôde ser identificada (sem placa, sem gateway ou gateway fora do cache ARP).");
        return false;
      }
      var redes = RedesPermitidas();
      // Allowing the same network again replaces its label, without a duplicate entry.
      redes[assinatura] = "Rede do gateway " + (Gateway(PlacaWifi).Length > 0 ? Ip(Gateway(PlacaWifi)) : "?");
      DefinirPref("redesPermitidas", redes);
      Registrar("INFO", "redes", "Rede permitida: " + redes[assinatura] + ".");
      return true;
    }

    public void RemoverRede(string assinatura) {
      var redes = RedesPermitidas();
      string rotulo;
      // An unknown signature changes nothing and logs nothing.
      if (!redes.TryGetValue(assinatura, out rotulo)) return;
      redes.Remove(assinatura);
      DefinirPref("redesPermitidas", redes);
      Registrar("INFO", "redes", "Rede removida: " + rotulo + ".");
    }

    private void AbrirMenuRedes() {
      var menu = new ContextMenuStrip();
      menu.Items.Add("Permitir a rede atual", null, (s, e) => PermitirRedeAtual());
      var redes = RedesPermitidas();
      if (redes.Count > 0) menu.Items.Add(new ToolStripSeparator());
      foreach (var r in redes) {
        // A local copy, so each menu item removes its own network.
        string assinatura = r.Key;
        menu.Items.Add("Remover " + r.Value, null, (s, e) => RemoverRede(assinatura));
      }
      MenuEscuro.Aplicar(menu);
      // Dispose is deferred, since Closed fires while the menu is still finishing its close.
      menu.Closed += (s, e) => menu.BeginInvoke(new Action(menu.Dispose));
      menu.Show(Painel.BotaoRedes, new Point(0, Painel.BotaoRedes.Height));
    }
  }
}
