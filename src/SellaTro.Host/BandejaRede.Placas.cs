using System;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using SellaTro.Modelo;

namespace SellaTro.Host {
  // Placas: a escolha da Wi-Fi pessoal e da Ethernet da empresa, e a janela de detalhes de uma placa.
  public sealed partial class BandejaRede {
    private JanelaPlacas janelaPlacas;

    private void PrepararPlacas() {
      ItemPlacas.Click += (s, e) => AbrirPlacas();
      Painel.CartaoFirefox.SeloClicado += (s, e) => AbrirAdaptador(PlacaWifi, true);
      Painel.CartaoChrome.SeloClicado += (s, e) => AbrirAdaptador(PlacaEthernet, false);
    }

    // Na subida: um tipo com mais de uma candidata e sem escolha salva pede a janela.
    private void ConferirPlacas() {
      // Only the ambiguous case opens the window. A single candidate, or a saved choice, does not.
      if ((Candidatas(true).Length > 1 && Pref("placaWifi", "").Length == 0) ||
          (Candidatas(false).Length > 1 && Pref("placaEthernet", "").Length == 0)) AbrirPlacas();
    }

    private static string TextoPlaca(NetworkInterface n) {
      string ip = Ipv4(n);
      return n.Name + " — " + n.Description + (ip.Length > 0 ? " · " + ip : "");
    }

    public void AbrirPlacas() {
      if (janelaPlacas != null && !janelaPlacas.IsDisposed) {
        janelaPlacas.Activate();
        return;
      }
      NetworkInterface[] wifi = Candidatas(true), ethernet = Candidatas(false);
      var j = new JanelaPlacas();
      janelaPlacas = j;
      // Ids and texts are paired by index. The current choice is "" when there is no adapter.
      j.DefinirOpcoes(wifi.Select(n => n.Id).ToArray(), wifi.Select(TextoPlaca).ToArray(), PlacaWifi == null ? "" : PlacaWifi.Id,
        ethernet.Select(n => n.Id).ToArray(), ethernet.Select(TextoPlaca).ToArray(), PlacaEthernet == null ? "" : PlacaEthernet.Id);
      // With no adapter at all, the window still opens, but blocked with the reason.
      if (wifi.Length == 0 && ethernet.Length == 0) j.DefinirBloqueio("Nenhuma placa Wi-Fi ou Ethernet foi encontrada neste computador.");
      j.SalvarPedido += (s, e) => {
        // An empty choice keeps the earlier preference, so a saved adapter cannot be cleared here.
        if (j.GuidWifiEscolhido.Length > 0) prefs["placaWifi"] = j.GuidWifiEscolhido;
        if (j.GuidEthernetEscolhido.Length > 0) prefs["placaEthernet"] = j.GuidEthernetEscolhido;
        SalvarPreferencias();
        // Runs after saving, so Escolhida reads the new choices.
        AtualizarPlacas();
        Registrar("INFO", "placas", "Placas escolhidas: Wi-Fi " + (PlacaWifi == null ? "nenhuma" : PlacaWifi.Name) +
          ", Ethernet " + (PlacaEthernet == null ? "nenhuma" : PlacaEthernet.Name) + ".");
        j.Close();
      };
      j.Show();
    }

    // A ficha de uma placa, a partir do NetworkInterface (sem as chamadas que o Mono nao implementa).
    public FichaAdaptador Ficha(NetworkInterface ni, bool wifi) {
      string titulo = wifi ? "Wi-Fi pessoal · Firefox" : "Ethernet da empresa · Chrome e Windows";
      // With no adapter the card has an empty id and the failure colour.
      if (ni == null) return new FichaAdaptador("", "Sem placa", titulo, "Nenhuma placa escolhida para esta rota.", "falha");
      bool up = Ligada(ni);
      var ficha = new FichaAdaptador(ni.Id, ni.Name, titulo, up ? "Conectada" : "Desconectada", up ? "ok" : "falha");
      var placa = new SecaoAdaptador("Adaptador");
      placa.Adicionar(new LinhaAdaptador("Nome", ni.Name, "", ""));
      placa.Adicionar(new LinhaAdaptador("Descrição", ni.Description, "", ""));
      placa.Adicionar(new LinhaAdaptador("Tipo", ni.NetworkInterfaceType.ToString(), "", ""));
      // Bytes in hex joined by ':', for example 00:1A:2B:3C:4D:5E. An adapter without a MAC shows
      // "—".
      string mac = string.Join(":", ni.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
      placa.Adicionar(new LinhaAdaptador("MAC", mac.Length > 0 ? mac : "—", "", ""));
      placa.Adicionar(new LinhaAdaptador("Estado", up ? "Conectada" : ni.OperationalStatus.ToString(), "", up ? "ok" : "aviso"));
      // Speed is in bit/s: 1000000000 shows "1000 Mbit/s". Zero or less shows "—".
      placa.Adicionar(new LinhaAdaptador("Velocidade", ni.Speed > 0 ? (ni.Speed / 1000000) + " Mbit/s" : "—", "", ""));
      ficha.Adicionar(placa);

      IPInterfaceProperties p = ni.GetIPProperties();
      var enderecos = new SecaoAdaptador("Endereços");
      foreach (UnicastIPAddressInformation u in p.UnicastAddresses) {
        bool v4 = u.Address.AddressFamily == AddressFamily.InterNetwork;
        string ip = u.Address.ToString();
        // The masked form goes along with the full value.
        enderecos.Adicionar(new LinhaAdaptador(v4 ? "IPv4" : "IPv6", ip, ModeloServicos.MascararEndereco(ip), ""));
        if (v4 && u.IPv4Mask != null) enderecos.Adicionar(new LinhaAdaptador("Máscara", u.IPv4Mask.ToString(), "", ""));
      }
      string gw = Gateway(ni);
      enderecos.Adicionar(new LinhaAdaptador("Gateway", gw.Length > 0 ? gw : "—", gw.Length > 0 ? ModeloServicos.MascararEndereco(gw) : "", ""));
      foreach (var d in p.DnsAddresses)
        enderecos.Adicionar(new LinhaAdaptador("DNS", d.ToString(), ModeloServicos.MascararEndereco(d.ToString()), ""));
      bool dhcp = false;
      // Mono does not implement this, and a failed read shows as "Não".
      try {
        dhcp = p.GetIPv4Properties().IsDhcpEnabled;
      } catch (Exception erro) when (erro is NotImplementedException || erro is NetworkInformationException) {
      }
      enderecos.Adicionar(new LinhaAdaptador("DHCP", dhcp ? "Sim" : "Não", "", ""));
      ficha.Adicionar(enderecos);

      var rede = new SecaoAdaptador("Rede");
      string assinatura = AssinaturaDe(ni);
      rede.Adicionar(new LinhaAdaptador("Assinatura", assinatura.Length > 0 ? assinatura : "desconhecida (sem gateway no cache ARP)", "", assinatura.Length > 0 ? "" : "mudo"));
      // Whether a network is allowed only applies to Wi-Fi with a known signature.
      if (wifi && assinatura.Length > 0) {
        bool permitida = RedesPermitidas().ContainsKey(assinatura);
        // "Lista vazia" tells an empty list apart from a network that is simply not on it.
        rede.Adicionar(new LinhaAdaptador("Permitida", permitida ? "Sim" : RedesPermitidas().Count == 0 ? "Lista vazia" : "Não", "", permitida ? "ok" : "aviso"));
      }
      ficha.Adicionar(rede);
      return ficha;
    }

    // Janela pequena: cabecalho com nome, titulo e cor do estado; a lista embaixo.
    public Form AbrirAdaptador(NetworkInterface ni, bool wifi) {
      FichaAdaptador ficha = Ficha(ni, wifi);
      var lista = new ListaAdaptador { Dock = DockStyle.Fill, Ficha = ficha, ValoresVisiveis = Painel.IpsVisiveis };
      var cabeca = new Panel { Dock = DockStyle.Top, Height = Tema.D(64), BackColor = Tema.FundoCabecalho };
      cabeca.Paint += (s, e) => {
        Desenho.Preparar(e.Graphics);
        Desenho.Ponto(e.Graphics, Tema.D(20), Tema.D(22), Tema.F(5), Tema.Cor(ficha.CorEstado));
        Desenho.Texto(e.Graphics, ficha.Nome, Tema.SansSemi(11f), new Rectangle(Tema.D(34), Tema.D(10), cabeca.Width - Tema.D(44), Tema.D(24)), Tema.TextoPrimario);
        Desenho.Texto(e.Graphics, ficha.Titulo + " · " + ficha.Estado, Tema.Sans(9f), new Rectangle(Tema.D(34), Tema.D(34), cabeca.Width - Tema.D(44), Tema.D(20)), Tema.TextoSecundario);
        Desenho.Traco(e.Graphics, Tema.Borda, 0, cabeca.Height - 1, cabeca.Width);
      };
      var janela = new Form {
        Text = "Placa " + ficha.Nome + " — " + Comum.NomeApp, BackColor = Tema.Fundo, ForeColor = Tema.TextoPrimario,
        AutoScaleMode = AutoScaleMode.None, StartPosition = FormStartPosition.CenterScreen, KeyPreview = true,
        Size = new Size(Tema.D(460), Tema.D(520)), MinimumSize = new Size(Tema.D(360), Tema.D(300)), ShowInTaskbar = true
      };
      // The Fill list goes in before the Top header. In the other order, the list would lie under
      // the header.
      janela.Controls.Add(lista);
      janela.Controls.Add(cabeca);
      EventHandler seguir = (s, e) => lista.ValoresVisiveis = Painel.IpsVisiveis;
      Painel.IpsVisiveisMudou += seguir;
      // Unsubscribed on close, so the panel event does not keep the closed window alive.
      janela.FormClosed += (s, e) => Painel.IpsVisiveisMudou -= seguir;
      // KeyPreview lets the form see Escape even when the list has focus.
      janela.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) janela.Close(); };
      lista.CopiaPedida += (s, e) => Copiar(e.Texto);
      janela.Show();
      return janela;
    }
  }
}
