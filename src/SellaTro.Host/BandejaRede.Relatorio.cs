using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SellaTro.Host {
  // Relatorio de rede: a janela escolhe periodo, IPs e pasta; o GeradorRelatorio roda fora da
  // thread da interface e o progresso volta pela janela.
  public sealed partial class BandejaRede {
    private JanelaRelatorio janelaRelatorio;
    /// <summary>
    /// Generation counter. Each new run, cancel or close increments it, making any earlier run
    /// stale.
    /// </summary>
    private int geracao;

    private void PrepararRelatorio() {
      Painel.RelatorioPedido += (s, e) => AbrirRelatorio();
    }

    public JanelaRelatorio AbrirRelatorio() {
      if (janelaRelatorio != null && !janelaRelatorio.IsDisposed) {
        janelaRelatorio.Activate();
        return janelaRelatorio;
      }
      var j = new JanelaRelatorio();
      janelaRelatorio = j;
      j.Pasta = Pref("pastaRelatorio", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
      j.AbrirAoConcluir = Pref("abrirRelatorio", true);
      j.PreferenciaMudou += (s, e) => { prefs["pastaRelatorio"] = j.Pasta; DefinirPref("abrirRelatorio", j.AbrirAoConcluir); };
      j.GerarPedido += (s, e) => Gerar(j, e);
      // Cancel only moves the generation on. The worker sees it through the stop callback.
      j.CancelarPedido += (s, e) => geracao++;
      j.AbrirPedido += (s, e) => AbrirArquivo(e.Caminho, e.Selecionar);
      j.FormClosed += (s, e) => geracao++;
      j.Show();
      return j;
    }

    private List<string> LinhasRedes(bool completos) {
      var linhas = new List<string> {
        "Wi-Fi pessoal (Firefox): " + (PlacaWifi == null ? "sem placa" : PlacaWifi.Name + " · " + Ip(Ipv4(PlacaWifi), completos)),
        "Ethernet da empresa (Chrome e Windows): " + (PlacaEthernet == null ? "sem placa" : PlacaEthernet.Name + " · " + Ip(Ipv4(PlacaEthernet), completos)),
      };
      foreach (string rotulo in RedesPermitidas().Values) linhas.Add("Rede Wi-Fi permitida: " + rotulo);
      if (RedesPermitidas().Count == 0) linhas.Add("Nenhuma rede Wi-Fi na lista de permitidas.");
      return linhas;
    }

    private void Gerar(JanelaRelatorio j, GerarRelatorioEventArgs e) {
      // This run's number. The run is current only while geracao still equals it.
      int minha = ++geracao;
      var gerador = new GeradorRelatorio {
        Periodo = e.Periodo, IpsCompletos = e.IpsCompletos, Pasta = e.Pasta, Historico = Historico, Modelo = Modelo, Base = Base,
        ArquivoEventos = Path.Combine(Comum.PastaDoEstado(), ArquivoEventos), Redes = LinhasRedes(e.IpsCompletos),
        NomeWifi = NomePlaca(true), NomeEthernet = NomePlaca(false)
      };
      // Checked twice: before posting, and again on the interface thread, because a cancel can
      // land in between.
      Action<Action> naJanela = a => { if (minha == geracao && !j.IsDisposed && j.IsHandleCreated) j.BeginInvoke(new Action(() => { if (minha == geracao) a(); })); };
      ThreadPool.QueueUserWorkItem(_ => {
        try {
          // The second callback lets the generator stop as soon as a newer run, a cancel, or a
          // close moved the generation on.
          gerador.Gerar((p, t) => naJanela(() => j.MostrarProgresso(p, t)), () => minha != geracao);
          naJanela(() => {
            j.MostrarConcluido(gerador.CaminhoHtml, gerador.CaminhoPdf ?? "", gerador.ErroPdf ?? "");
            Registrar(gerador.ErroPdf.Length > 0 ? "AVISO" : "INFO", "relatorio", "Relatório gerado em " + gerador.CaminhoHtml +
              (gerador.ErroPdf.Length > 0 ? " (sem PDF: " + gerador.ErroPdf + ")" : " e " + gerador.CaminhoPdf));
            // Opens the PDF when there is one, and the HTML otherwise.
            if (j.AbrirAoConcluir) AbrirArquivo(gerador.CaminhoPdf.Length > 0 ? gerador.CaminhoPdf : gerador.CaminhoHtml, false);
          });
        } catch (OperationCanceledException) {
        } catch (Exception erro) {
          naJanela(() => {
            j.MostrarFalha(erro.Message);
            Registrar("FALHA", "relatorio", "O relatório falhou: " + erro.GetType().Name + ": " + erro.Message);
          });
        }
      });
    }

    private void AbrirArquivo(string caminho, bool selecionar) {
      // Selecting opens the folder that holds the file, not the file itself.
      string alvo = selecionar ? Path.GetDirectoryName(caminho) : caminho;
      try {
        Abrir(alvo);
      } catch (Exception erro) {
        Registrar("FALHA", "relatorio", "Não consegui abrir " + alvo + ": " + erro.Message);
      }
    }
  }
}
