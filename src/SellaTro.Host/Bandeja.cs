using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;
using Microsoft.PowerShell;

namespace SellaTro.Host {
  // Este .exe e o processo da bandeja: ele so abre o runspace e hospeda o
  // script da bandeja.
  public static class Bandeja {
    private const string ScriptBandeja = "bandeja-rede.ps1";
    private const string ArgumentoSair = "--sair";

    // Erro do proprio host. O exit code 1 fica reservado para o script que
    // termina com erros; as duas faixas nao se misturam.
    private const int CodigoErroHost = 2;

    [STAThread]
    public static int Main(string[] args) {
      int saida = Executar(args);
      // Environment.Exit ends the process with this code even if other foreground threads are
      // still running, so the return below is never reached.
      Environment.Exit(saida);
      return saida;
    }

    private static int Executar(string[] args) {
      // Sem argumentos ou so com --sair. Qualquer outro argumento e erro de uso, recusado aqui.
      bool sair = args.Length == 1 && string.Equals(args[0], ArgumentoSair, StringComparison.OrdinalIgnoreCase);
      if (args.Length > 1 || (args.Length == 1 && !sair)) {
        MessageBox.Show(
          "Uso: SellaTro.exe [--sair]", Comum.NomeApp,
          MessageBoxButtons.OK, MessageBoxIcon.Information);
        return CodigoErroHost;
      }

      string caminho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ScriptBandeja);
      if (!File.Exists(caminho)) return Falhar("Arquivo ausente: " + caminho);

      // Sem politica de execucao liberada, o script da bandeja nao rodaria neste runspace.
      Environment.SetEnvironmentVariable("PSExecutionPolicyPreference", "Bypass");

      try {
        var estadoInicial = InitialSessionState.CreateDefault();
        estadoInicial.ExecutionPolicy = ExecutionPolicy.Bypass;
        using (Runspace runspace = RunspaceFactory.CreateRunspace(estadoInicial)) {
          // O script roda na propria thread STA do processo.
          runspace.ApartmentState = ApartmentState.STA;
          runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
          runspace.Open();
          using (PowerShell ps = PowerShell.Create()) {
            ps.Runspace = runspace;
            ps.AddCommand(caminho);
            if (sair) ps.AddParameter("Sair");

            ps.Invoke();

            return CodigoDeSaida(
              runspace.SessionStateProxy.GetVariable("LASTEXITCODE"),
              ps.HadErrors);
          }
        }
      } catch (RuntimeException erro) {
        // Only these two exception types become code 2 with a dialog. Any other exception escapes
        // Main unhandled.
        return Falhar(erro.Message);
      } catch (InvalidOperationException erro) {
        return Falhar(erro.Message);
      }
    }

    // Nem exit nem throw dentro deste metodo: a decisao de processo fica em Executar.
    public static int CodigoDeSaida(object ultimoCodigo, bool teveErros) {
      // Only an int counts as an exit code. A LASTEXITCODE of 3 returns 3 even when there were no
      // errors. A null or non-int value gives 1 if there were errors and 0 if not.
      if (ultimoCodigo is int) return (int)ultimoCodigo;
      return teveErros ? 1 : 0;
    }

    private static int Falhar(string texto) {
      bool gravou = Comum.RegistrarEvento(
        "FALHA", "bandeja", "SellaTro.exe: " + texto);
      // The hint stays empty when the event was logged. Otherwise the dialog tells the user that
      // the log write failed.
      string dica = gravou ? "" : "\n\n(não consegui gravar este erro no log de eventos)";
      MessageBox.Show(
        "Erro ao abrir a bandeja: " + texto + dica, Comum.NomeApp,
        MessageBoxButtons.OK, MessageBoxIcon.Error);
      return CodigoErroHost;
    }
  }
}
