using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using SellaTro.Licenca;

[assembly: InternalsVisibleTo("SellaTro.Testes")]

namespace SellaTro.Host {
  // Licenca: estado no painel, janela de licenca, ativacao e liberacao contra o servidor, e a trava
  // que impede o monitor de ligar quando a licenca nao permite.
  public sealed partial class BandejaRede {
    /// <summary>
    /// At one call per second this runs the licence check and revalidation on every 3600th call,
    /// which is once an hour.
    /// </summary>
    private const int TiquesLicenca = 3600;

    // Na pasta do estado, onde quem roda a bandeja sempre pode gravar.
    public static string ArquivoLicenca() { return Path.Combine(Comum.PastaDoEstado(), "licenca.dat"); }

    public ClienteLicenca Licenca;
    public SituacaoLicenca Situacao;
    private JanelaLicenca janelaLicenca;
    private long ultimaRevalidacao;
    private int tiquesLicenca;

    private void PrepararLicenca() {
      // The log callback can fire on the thread-pool revalidation thread, so it goes through
      // RegistrarDeFundo and never touches the list directly.
      Licenca = ClienteLicenca.CriarProducao(Versao(), ArquivoLicenca(), t => RegistrarDeFundo("INFO", "licenca", t));
      Painel.LicencaPedida += (s, e) => AbrirLicenca();
      AtualizarLicenca();
    }

    // A data que a compilacao grava no assembly (SellaTro.csproj), e nao a hora do arquivo, que qualquer um muda.
    public static DateTime DataCompilacao() {
      // First throws if the build left out the DataCompilacao attribute, so a build without it
      // fails on the first licence check.
      string data = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "DataCompilacao").Value;
      // The date must be exactly yyyy-MM-dd. It becomes UTC midnight of that day, so the local
      // time zone cannot move it by a day.
      return DateTime.ParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }

    // Log de uma thread de fundo: grava pelo Comum ja, e poe na lista pela thread da interface.
    private void RegistrarDeFundo(string nivel, string origem, string texto) {
      Comum.RegistrarEvento(nivel, origem, texto);
      var linha = new LinhaEvento { Hora = DateTime.Now, Nivel = nivel, Origem = origem, Texto = texto };
      // The line is built here so Hora is when the event happened, not when the interface thread
      // gets to it.
      NaJanela(Painel, () => Adicionar(linha));
    }

    // Volta a thread da interface pela janela; sem ela (fechada ou fechando), nao ha a quem voltar.
    private static void NaJanela(Control janela, Action acao) {
      try {
        // The handle can be destroyed between the check and BeginInvoke. The catch then drops the
        // action, and the event is already in the file through Comum.
        if (janela.IsHandleCreated && !janela.IsDisposed) janela.BeginInvoke(acao);
      } catch (InvalidOperationException) {
      }
    }

    /// <summary>
    /// This touches the panel, so it must run on the interface thread. Background callers reach it
    /// through NaJanela.
    /// </summary>
    public void AtualizarLicenca() {
      Situacao = Licenca.ObterSituacao(DataCompilacao());
      switch (Situacao.Estado) {
        case EstadoLicenca.Teste:
          // Example: 1 day shows "Teste · 1 dia", 2 shows "Teste · 2 dias". Three days or fewer
          // paint a warning.
          Painel.DefinirLicenca("Teste · " + Situacao.DiasRestantes + (Situacao.DiasRestantes == 1 ? " dia" : " dias"),
            Situacao.DiasRestantes <= 3 ? "aviso" : "");
          break;
        case EstadoLicenca.Ativa:
        // A licence due for revalidation still counts as licensed on the panel. The licence window
        // tells it apart.
        case EstadoLicenca.Revalidar:
          Painel.DefinirLicenca("Licença", "");
          break;
        case EstadoLicenca.Revogada:
        case EstadoLicenca.SemLicenca:
          Painel.DefinirLicenca("Sem licença", "falha");
          break;
        // Every other state shows as expired, including TesteVencido, RevalidacaoVencida and
        // ForaDaCobertura.
        default:
          Painel.DefinirLicenca("Licença vencida", "falha");
          break;
      }
      if (janelaLicenca != null && !janelaLicenca.IsDisposed) MostrarSituacao(janelaLicenca);
      // Um teste que vence com a bandeja rodando desliga o monitor ja ligado.
      if (Monitor.Ativo && LicencaBloqueia()) {
        PararMonitor();
        Registrar("AVISO", "licenca", "Monitor desligado: " + Situacao.Mensagem);
        AtualizarCartoes();
      }
    }

    // O monitor e a funcao paga: sem licenca que permita, a faixa e o alerta levam a janela de licenca.
    private bool LicencaBloqueia() {
      if (!SemLicencaQuePermita()) return false;
      Faixa("falha", "Licença necessária", Situacao.Mensagem, "Ligar");
      MostrarAlerta("falha", "O monitor não liga sem licença", Situacao.Mensagem,
        "Ative a licença com a chave, ou compre uma na janela de licença.", "Abrir licença", AbrirLicenca);
      return true;
    }

    // So a pergunta, sem mexer na faixa nem no alerta (a sonda pergunta a cada minuto).
    private bool SemLicencaQuePermita() {
      // Before the first AtualizarLicenca, Situacao is null, and that does not block.
      return Situacao != null && Situacao.BloqueiaFuncaoPaga;
    }

    private void TiqueLicenca() {
      if (++tiquesLicenca % TiquesLicenca != 0) return;
      AtualizarLicenca();
      // Both values are read here, before the work is queued.
      long agora = ClienteLicenca.AgoraUnix(), anterior = ultimaRevalidacao;
      ThreadPool.QueueUserWorkItem(_ => {
        try {
          ResultadoLicenca r = Licenca.RevalidarSeNecessario(agora, anterior);
          if (r.Tipo == TipoResultadoLicenca.Dispensada) return;
          // The time only advances when a check really happened. A dispensed check leaves the
          // earlier time for the next comparison.
          ultimaRevalidacao = agora;
          NaJanela(Painel, AtualizarLicenca);
        } catch (Exception erro) {
          // A failure leaves ultimaRevalidacao unchanged, so the next hourly tick tries again.
          RegistrarDeFundo("FALHA", "licenca", "Revalidação falhou: " + erro.GetType().Name + ": " + erro.Message);
        }
      });
    }

    private static string Data(long unix) {
      // Zero or less means never validated and shows empty. Otherwise it shows local time, for
      // example 05/03/2024 14:07.
      return unix <= 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    private void MostrarSituacao(JanelaLicenca j) {
      SituacaoLicenca s = Situacao;
      string estado, cor;
      switch (s.Estado) {
        // Here a healthy trial is "ok". The panel label leaves its colour empty instead.
        case EstadoLicenca.Teste: estado = "Teste · " + s.DiasRestantes + (s.DiasRestantes == 1 ? " dia" : " dias"); cor = s.DiasRestantes <= 3 ? "aviso" : "ok"; break;
        case EstadoLicenca.Ativa: estado = "Ativa"; cor = "ok"; break;
        case EstadoLicenca.Revalidar: estado = "Revalidar"; cor = "aviso"; break;
        case EstadoLicenca.TesteVencido: estado = "Teste vencido"; cor = "falha"; break;
        case EstadoLicenca.RevalidacaoVencida: estado = "Revalidação vencida"; cor = "falha"; break;
        case EstadoLicenca.ForaDaCobertura: estado = "Fora da cobertura"; cor = "falha"; break;
        case EstadoLicenca.Revogada: estado = "Revogada"; cor = "falha"; break;
        default: estado = "Sem licença"; cor = "falha"; break;
      }
      // Only the suffix of the key is shown, behind a fixed mask. With no suffix, no key is shown.
      string chave = string.IsNullOrEmpty(s.Sufixo) ? "" : "RP-•••••-•••••-•••••-" + s.Sufixo;
      j.DefinirSituacao(estado, cor, s.Mensagem, chave, s.Plano ?? "", s.CoberturaAte ?? "", Data(s.ValidadoEm));
    }

    public void AbrirLicenca() {
      // There is only one licence window. Asking again brings the open one to the front.
      if (janelaLicenca != null && !janelaLicenca.IsDisposed) {
        janelaLicenca.Activate();
        return;
      }
      var j = new JanelaLicenca();
      janelaLicenca = j;
      MostrarSituacao(j);
      j.AtivarPedido += (s, e) => {
        // The key is read on the interface thread before the server call leaves it.
        string chave = j.ChaveDigitada;
        Falar(j, () => Licenca.Ativar(chave), true);
      };
      j.LiberarPedido += (s, e) => Falar(j, Licenca.Liberar, false);
      j.CompraPedida += (s, e) => {
        try {
          // A failure to open the browser is logged and not thrown out of the click handler.
          Abrir(TransporteHttps.PaginaCompra);
        } catch (Exception erro) {
          Registrar("FALHA", "licenca", "Não consegui abrir a página de compra: " + erro.Message);
        }
      };
      j.Show();
    }

    // Ativar e Liberar falam com o servidor fora da thread da interface.
    private void Falar(JanelaLicenca j, Func<ResultadoLicenca> chamada, bool ativando) {
      j.DefinirOcupado(true, "");
      ThreadPool.QueueUserWorkItem(_ => {
        ResultadoLicenca r;
        try {
          r = chamada();
        } catch (Exception erro) {
          // Any exception becomes a temporary failure, so the window always gets an answer and
          // leaves the busy state.
          r = new ResultadoLicenca { Tipo = TipoResultadoLicenca.FalhaTemporaria, MensagemParaUsuario = "Erro inesperado: " + erro.Message };
        }
        // If the window closed during the call, the result is dropped and the panel is not
        // refreshed from here.
        if (j.IsDisposed || !j.IsHandleCreated) return;
        j.BeginInvoke(new Action(() => {
          bool ok = r.Tipo == TipoResultadoLicenca.Sucesso;
          j.MostrarResultado(r.MensagemParaUsuario, ok);
          // The key is cleared only after a successful activation. After a failure it stays for
          // another try.
          if (ok && ativando) j.LimparChave();
          AtualizarLicenca();
        }));
      });
    }
  }
}
