using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SellaTro.Host {
  // A bandeja: icone, painel, preferencias, lista de eventos e o relogio de 1 s em que
  // as outras partes (arquivos BandejaRede.*.cs) penduram o seu trabalho.
  public sealed partial class BandejaRede : IDisposable {
    private const string ArquivoPid = "bandeja.pid";
    private const string ArquivoSair = "bandeja.sair";
    private const string ArquivoPreferencias = "preferencias.json";
    private const string ArquivoEventos = "eventos.jsonl";
    /// <summary>
    /// Twenty seconds in all: PedirSaida polls every 100 ms, at most 200 times.
    /// </summary>
    private const int EsperaSairMs = 20000;

    public readonly PainelRede Painel = new PainelRede();
    public readonly NotifyIcon Icone = new NotifyIcon();
    public readonly ContextMenuStrip Menu = new ContextMenuStrip();
    public readonly ToolStripMenuItem ItemPlacas = new ToolStripMenuItem("Escolher placas…");
    public readonly System.Windows.Forms.Timer Relogio = new System.Windows.Forms.Timer();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private Dictionary<string, object> prefs = new Dictionary<string, object>();
    private bool carregando;
    private bool saindo;

    // Chamado pelo bandeja-rede.ps1. Devolve o exit code do processo (nunca 2, que e do host).
    public static int Executar(bool sair) {
      string pasta = Comum.PastaDoEstado();
      Directory.CreateDirectory(pasta);
      if (sair) return PedirSaida(pasta);
      // Only one tray per user. A second launch just returns 0.
      if (OutraBandeja(pasta) != null) return 0;

      string pid = Path.Combine(pasta, ArquivoPid);
      // A stop request left over from before would close this new tray on its first tick.
      File.Delete(Path.Combine(pasta, ArquivoSair));
      // Written before the message loop so a --sair run can find this process. The finally removes
      // it however the loop ends.
      File.WriteAllText(pid, Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
      try {
        // Must be set before any window exists, and the constructor below creates them. With it,
        // UI-thread errors reach ThreadException and are logged instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        using (var bandeja = new BandejaRede()) {
          Application.ThreadException += (s, e) =>
            bandeja.Registrar("FALHA", "bandeja", e.Exception.GetType().Name + ": " + e.Exception.Message);
          bandeja.Iniciar();
          Application.Run();
        }
      } finally {
        File.Delete(pid);
      }
      return 0;
    }

    // A bandeja que roda para este usuario, ou null. Um bandeja.pid que sobrou (queda, falta de luz) pode ter um PID
    // reaproveitado: so conta o processo que ja rodava quando o arquivo foi gravado.
    private static Process OutraBandeja(string pasta) {
      int id;
      string caminho = Path.Combine(pasta, ArquivoPid);
      if (!File.Exists(caminho) || !int.TryParse(File.ReadAllText(caminho).Trim(), out id)) return null;
      // This process's own PID in the file is not "another" tray.
      if (id == Process.GetCurrentProcess().Id) return null;
      try {
        Process p = Process.GetProcessById(id);
        // A process that started after the file was written cannot be the one that wrote it. Both
        // times are local.
        return p.HasExited || p.StartTime > File.GetLastWriteTime(caminho) ? null : p;
      } catch (Exception erro) when (erro is ArgumentException || erro is System.ComponentModel.Win32Exception) {
        // Um PID reaproveitado por um processo que este usuario nem consulta (servico) nao e a bandeja dele.
        return null;
      }
    }

    // --sair: pede o fim pela pasta do estado e espera a bandeja terminar.
    private static int PedirSaida(string pasta) {
      Process outra = OutraBandeja(pasta);
      if (outra == null) return 0;
      File.WriteAllText(Path.Combine(pasta, ArquivoSair), "");
      // WaitForExit de um processo que nao e filho nao espera no Mono: vale a pasta do estado.
      for (int t = 0; t < EsperaSairMs / 100 && OutraBandeja(pasta) != null; t++) Thread.Sleep(100);
      // The result is 0 even after the timeout; a tray that is late to exit is only logged.
      if (OutraBandeja(pasta) != null) Comum.RegistrarEvento("AVISO", "bandeja", "A bandeja não terminou a tempo depois do --sair.");
      return 0;
    }

    public BandejaRede() {
      Icone.Icon = DesenharIcone();
      Icone.Text = Comum.NomeApp;
      Menu.Items.Add("Abrir painel", null, (s, e) => MostrarPainel());
      Menu.Items.Add(ItemPlacas);
      Menu.Items.Add(new ToolStripSeparator());
      Menu.Items.Add("Sair", null, (s, e) => Sair());
      MenuEscuro.Aplicar(Menu);
      Icone.ContextMenuStrip = Menu;
      Icone.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) AlternarPainel(); };

      Painel.Cabecalho.Titulo = Comum.NomeApp;
      Painel.Cabecalho.Versao = Versao();
      // A user close only hides the panel. It really closes while quitting, or for any other close
      // reason such as Windows shutting down.
      Painel.FormClosing += (s, e) => {
        if (saindo || e.CloseReason != CloseReason.UserClosing) return;
        e.Cancel = true;
        Painel.Hide();
      };
      Painel.Abas.Definir(FiltroEventos.Todos, "Todos", Tema.TextoSecundario);
      Painel.Abas.Definir(FiltroEventos.Falhas, "Falhas", Tema.Vermelho);
      Painel.Agrupar.Text = "Agrupar repetidos";
      Painel.Lista.DetalheClicado += (s, e) => MostrarDetalhe(e.Grupo.Ultima);
      Painel.PreferenciaMudou += (s, e) => SalvarPreferencias();
      Painel.IpsVisiveisMudou += (s, e) => SalvarPreferencias();

      // Events load first because CarregarPreferencias may itself register a warning in the list.
      CarregarEventos();
      // Preferences must be loaded before the Preparar* steps, which read them (PrepararSonda
      // reads "somSonda").
      CarregarPreferencias();
      PrepararPainel();
      PrepararSonda();
      PrepararLicenca();
      PrepararPlacas();
      PrepararFluxo();
      PrepararHistorico();
      PrepararRelatorio();
      // One tick per second. Each part counts its own ticks from this.
      Relogio.Interval = 1000;
      Relogio.Tick += (s, e) => Tique();
    }

    public void Iniciar() {
      Icone.Visible = true;
      MostrarPainel();
      IniciarMonitor();
      ConferirPlacas();
      Expurgar();
      // The clock starts last, after the monitor and the card check have run once.
      Relogio.Start();
    }

    public static string Versao() {
      Version v = Assembly.GetExecutingAssembly().GetName().Version;
      return v.Major + "." + v.Minor + "." + v.Build;
    }

    private static Icon DesenharIcone() {
      using (var bmp = new Bitmap(16, 16))
      using (Graphics g = Graphics.FromImage(bmp)) {
        Desenho.Preparar(g);
        Desenho.Preencher(g, new RectangleF(0, 0, 16, 16), 4f, Tema.Fundo);
        Desenho.Ponto(g, 8f, 8f, 5f, Tema.Verde);
        Desenho.Ponto(g, 8f, 8f, 2f, Tema.Fundo);
        return Icon.FromHandle(bmp.GetHicon());
      }
    }

    public void MostrarPainel() {
      Painel.Show();
      Painel.Reposicionar();
      Painel.Activate();
    }

    public void AlternarPainel() {
      if (Painel.Visible) Painel.Hide(); else MostrarPainel();
    }

    public void Tique() {
      // The stop request is consumed before quitting so it cannot also stop the next tray.
      if (File.Exists(Path.Combine(Comum.PastaDoEstado(), ArquivoSair))) {
        File.Delete(Path.Combine(Comum.PastaDoEstado(), ArquivoSair));
        Sair();
        // Nothing else runs on the tick that quits.
        return;
      }
      TiquePainel();
      TiqueSonda();
      TiqueLicenca();
      TiqueHistorico();
      TiqueFluxo();
    }

    public void Sair() {
      // Repeat calls do nothing, for example the menu and the stop file on the same tick.
      if (saindo) return;
      // This must come before saindo is set, because SalvarPreferencias returns early once
      // quitting.
      SalvarPreferencias();
      saindo = true;
      Relogio.Stop();
      PararMonitor();
      Icone.Visible = false;
      // With saindo set, the FormClosing handler lets the panel really close.
      Painel.Close();
      Application.ExitThread();
    }

    // Registra no log (Comum) e mostra na lista do painel.
    public void Registrar(string nivel, string origem, string texto, string detalhe = "") {
      Comum.RegistrarEvento(nivel, origem, texto);
      // Detalhe only reaches the list. The log line has no field for it, so it is gone after a
      // restart.
      Adicionar(new LinhaEvento { Hora = DateTime.Now, Nivel = nivel, Origem = origem, Texto = texto, Detalhe = detalhe ?? "" });
    }

    private void Adicionar(LinhaEvento linha) {
      Painel.Lista.Adicionar(linha);
      Painel.Lista.Reconstruir();
      Painel.BotaoEventos.Contador = Painel.Lista.TotalFalhas;
    }

    private void MostrarDetalhe(LinhaEvento l) {
      string texto = l.Hora.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " · " + l.Nivel + " · " + l.Origem +
        "\n\n" + l.Texto + (string.IsNullOrEmpty(l.Detalhe) ? "" : "\n\n" + l.Detalhe);
      MessageBox.Show(Painel, texto, Comum.NomeApp, MessageBoxButtons.OK,
        l.Nivel == "FALHA" ? MessageBoxIcon.Error : MessageBoxIcon.Information);
    }

    // As ultimas linhas de eventos.jsonl, ate o limite da lista.
    private void CarregarEventos() {
      string caminho = Path.Combine(Comum.PastaDoEstado(), ArquivoEventos);
      if (!File.Exists(caminho)) return;
      string[] linhas;
      try {
        linhas = File.ReadAllLines(caminho, Encoding.UTF8);
      } catch (IOException) {
        return;
      }
      // Reads only the tail. With 5000 lines and a limit of 1000, it starts at index 4000.
      for (int i = Math.Max(0, linhas.Length - Painel.Lista.MaxEntradas); i < linhas.Length; i++) {
        try {
          var d = json.Deserialize<Dictionary<string, object>>(linhas[i]);
          DateTime hora;
          // The format matches what Comum writes. A timestamp that does not parse leaves
          // DateTime.MinValue.
          DateTime.TryParseExact(Texto(d, "ts"), "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out hora);
          Painel.Lista.Adicionar(new LinhaEvento { Hora = hora, Nivel = Texto(d, "nivel"), Origem = Texto(d, "origem"), Texto = Texto(d, "texto") });
        } catch (ArgumentException) {
          // Linha cortada ou estranha: fica de fora.
        } catch (InvalidOperationException) {
        }
      }
      Painel.Lista.Reconstruir();
      Painel.BotaoEventos.Contador = Painel.Lista.TotalFalhas;
    }

    private static string Texto(Dictionary<string, object> d, string chave) {
      object v;
      return d != null && d.TryGetValue(chave, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    }

    // Preferencias: tudo o que as janelas avisam em PreferenciaMudou, num so arquivo.
    private void CarregarPreferencias() {
      try {
        string caminho = Path.Combine(Comum.PastaDoEstado(), ArquivoPreferencias);
        if (File.Exists(caminho)) prefs = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(caminho, Encoding.UTF8)) ?? prefs;
      } catch (Exception erro) when (erro is IOException || erro is ArgumentException || erro is InvalidOperationException) {
        Registrar("AVISO", "bandeja", "Preferências ilegíveis; valendo o padrão.", erro.Message);
      }
      // Setting panel properties may raise PreferenciaMudou. carregando keeps that from writing
      // half-loaded values over the file.
      carregando = true;
      try {
        // Each preference falls back to the panel's current value when it is absent or cannot be
        // converted.
        Painel.Transparencia = Pref("transparencia", Painel.Transparencia);
        Painel.RealcarComMouse = Pref("realcar", Painel.RealcarComMouse);
        Painel.Abas.Selecionada = Pref("aba", Painel.Abas.Selecionada);
        Painel.Agrupar.Marcada = Pref("agrupar", Painel.Agrupar.Marcada);
        Painel.Fixado = Pref("fixado", Painel.Fixado);
        Painel.Ancorado = Pref("ancorado", Painel.Ancorado);
        // A saved position only applies when the panel is not anchored.
        if (!Painel.Ancorado) Painel.Location = new Point(Pref("esquerda", Painel.Left), Pref("topo", Painel.Top));
        Painel.AlturaExpandida = Pref("alturaExpandida", Painel.AlturaExpandida);
        Painel.Recolhido = Pref("recolhido", Painel.Recolhido);
        Painel.IpsVisiveis = Pref("ipsVisiveis", Painel.IpsVisiveis);
      } finally {
        carregando = false;
      }
    }

    public T Pref<T>(string chave, T padrao) {
      object v;
      if (!prefs.TryGetValue(chave, out v) || v == null) return padrao;
      try {
        // JSON numbers come back as int or decimal, so values are converted to T rather than cast.
        // A failed conversion gives the default.
        return (T)json.ConvertToType(v, typeof(T));
      } catch (Exception erro) when (erro is InvalidOperationException || erro is ArgumentException || erro is FormatException) {
        return padrao;
      }
    }

    public void DefinirPref(string chave, object valor) {
      prefs[chave] = valor;
      SalvarPreferencias();
    }

    public void SalvarPreferencias() {
      // Nothing is written while loading or once quitting has begun.
      if (carregando || saindo) return;
      prefs["transparencia"] = Painel.Transparencia;
      prefs["realcar"] = Painel.RealcarComMouse;
      prefs["aba"] = Painel.Abas.Selecionada;
      prefs["agrupar"] = Painel.Agrupar.Marcada;
      prefs["fixado"] = Painel.Fixado;
      prefs["ancorado"] = Painel.Ancorado;
      // The position is only updated when not anchored. Otherwise the last saved position stays in
      // the file.
      if (!Painel.Ancorado) {
        prefs["esquerda"] = Painel.Left;
        prefs["topo"] = Painel.Top;
      }
      prefs["alturaExpandida"] = Painel.AlturaExpandida;
      prefs["recolhido"] = Painel.Recolhido;
      prefs["ipsVisiveis"] = Painel.IpsVisiveis;
      string pasta = Comum.PastaDoEstado();
      try {
        Directory.CreateDirectory(pasta);
        // The data goes to a temporary file that is then swapped in, so an interrupted write
        // leaves the old preferences intact. File.Replace needs an existing target, hence Move the
        // first time.
        string tmp = Path.Combine(pasta, ArquivoPreferencias + ".tmp");
        File.WriteAllText(tmp, json.Serialize(prefs), new UTF8Encoding(false));
        string destino = Path.Combine(pasta, ArquivoPreferencias);
        if (File.Exists(destino)) File.Replace(tmp, destino, null); else File.Move(tmp, destino);
      } catch (Exception erro) when (erro is IOException || erro is UnauthorizedAccessException) {
        // Goes straight to the log, not through Registrar, so it does not appear in the panel
        // list.
        Comum.RegistrarEvento("FALHA", "bandeja", "Não consegui gravar as preferências: " + erro.Message);
      }
    }

    public void Dispose() {
      Relogio.Dispose();
      Monitor.Dispose();
      if (Download != null) Download.Dispose();
      if (Base != null) Base.Dispose();
      Icone.Dispose();
      Menu.Dispose();
      if (!Painel.IsDisposed) Painel.Dispose();
    }
  }
}
