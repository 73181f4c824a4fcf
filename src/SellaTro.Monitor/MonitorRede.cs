/*
 * Counts network traffic per process from a real-time ETW session on the kernel network provider,
 * with the DNS client provider as an optional extra. Each packet is sorted by whether its
 * addresses match the Wi-Fi set, the Ethernet set or loopback to the proxy port. Under one lock,
 * the trace thread adds bytes to two layers. A 61-slot ring per process and per flow feeds the
 * live 60-second view that Capturar builds. A separate interval layer is emptied by
 * DrenarIntervalo for history. A background thread resolves process details outside the lock, and
 * DNS answers are kept per PID and IP to label destinations. Iniciar must run before any capture,
 * and Parar or Dispose stops the session and clears every aggregate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace SellaTro.Monitor {
  // Sessão ETW privada do Kernel-Network. O volume de pacotes é absorvido em estruturas
  // agregadas durante a chamada de evento; a interface gráfica só recebe a foto consolidada.
  public sealed class MonitorRede : IDisposable {
    // Uma sessão ETW nomeada é global do Windows. Se um processo morrer forçosamente antes de
    // chamar Parar(), o próximo StartTrace pode falhar com ERROR_ALREADY_EXISTS e a interface
    // abria sem tráfego. O nome fixo permite recuperar só esta sessão órfã da aplicação.
    public const string NomeSessao = "SellaTro-Monitor";
    /// <summary>
    /// The ring has one slot more than the window so the slot still being filled never overwrites
    /// the oldest closed second. For example, with fechados = 100 the open slot is 100 % 61 = 39,
    /// and closed slots 40..99 land on the other 60 indices.
    /// </summary>
    const int JanelaS = 60, SlotsAnel = JanelaS + 1;

    // Estado compartilhado deliberadamente reutilizado por simplicidade; toda leitura/escrita
    // (inclusive a troca de referência) ocorre dentro do lock.
    readonly object trava = new object();
    // Serializa o ciclo de vida (Iniciar/Parar/Dispose).
    readonly object travaCiclo = new object();
    /// <summary>
    /// Guards only ultimoErro and ultimoErroDominios. Capturar reads UltimoErro while holding
    /// trava, so the lock order is trava first, then travaErro.
    /// </summary>
    readonly object travaErro = new object();
    /// <summary>
    /// All internal times are double seconds since construction, taken from this monotonic clock;
    /// horaBase turns them into wall time through AddSeconds.
    /// </summary>
    readonly Stopwatch relogio = Stopwatch.StartNew();
    readonly DateTime horaBase = DateTime.Now;
    /// <summary>
    /// Replaced as a whole object by DefinirEnderecosLocais and read once per event without the
    /// lock, so a packet is always classified against one consistent pair of sets.
    /// </summary>
    volatile Enderecos enderecos = new Enderecos();
    /// <summary>
    /// After AvancarRelogio is first called, Agora returns relogioManualS for the rest of this
    /// instance's life.
    /// </summary>
    bool relogioManual;
    double relogioManualS;
    /// <summary>
    /// inicioIntervalo is when the open ring slot began; inicioDreno is when the interval that
    /// DrenarIntervalo has not yet delivered began.
    /// </summary>
    double inicioIntervalo;
    double inicioDreno;
    /// <summary>
    /// Live accumulators by PID, one dictionary per group; the loopback/proxy traffic goes into
    /// clientes.
    /// </summary>
    Dictionary<int, Acumulado> wifi = new Dictionary<int, Acumulado>();
    Dictionary<int, Acumulado> ethernet = new Dictionary<int, Acumulado>();
    Dictionary<int, Acumulado> clientes = new Dictionary<int, Acumulado>();
    /// <summary>
    /// Interval layer matching the three groups above. DrenarIntervalo swaps these for empty
    /// dictionaries.
    /// </summary>
    Dictionary<int, PendProcesso> pendWifi = new Dictionary<int, PendProcesso>();
    Dictionary<int, PendProcesso> pendEthernet = new Dictionary<int, PendProcesso>();
    Dictionary<int, PendProcesso> pendClientes = new Dictionary<int, PendProcesso>();
    /// <summary>
    /// Real duration in seconds of each closed slot, at the same index as the byte rings. Rates
    /// divide a slot's bytes by this value.
    /// </summary>
    readonly double[] duracaoAnel = new double[SlotsAnel];
    /// <summary>
    /// fechados counts closed slots and is also the absolute index of the open slot. sequencia is a
    /// global counter that orders recency across processes and flows.
    /// </summary>
    long fechados, sequencia;
    /// <summary>
    /// pidProxy is learned from loopback traffic whose local port equals portaProxy; 0 means not
    /// yet seen.
    /// </summary>
    int portaProxy, pidProxy;
    /// <summary>
    /// cache holds resolved process details, pendentes holds PIDs waiting for resolution, and
    /// sinalPendentes wakes the resolver thread when a new PID is queued.
    /// </summary>
    readonly Dictionary<int, InfoProcesso> cache = new Dictionary<int, InfoProcesso>();
    readonly HashSet<int> pendentes = new HashSet<int>();
    readonly AutoResetEvent sinalPendentes = new AutoResetEvent(false);
    Dictionary<int, string[]> servicos = new Dictionary<int, string[]>();
    double proximoServicos;
    /// <summary>
    /// Per-PID map from answered IP to name. dnsTotal counts entries across all inner dictionaries
    /// and dnsSeq orders them by last use for eviction.
    /// </summary>
    readonly Dictionary<int, Dictionary<string, EntradaDns>> dnsPorPid = new Dictionary<int, Dictionary<string, EntradaDns>>();
    Dictionary<string, string> dominiosProxy = new Dictionary<string, string>();
    int dnsTotal;
    long dnsSeq;
    double proximaLimpezaDns;
    double proximaFonteProxy;
    long dnsRecebidos, dnsDescartados;
    /// <summary>
    /// Called outside the lock, at most once every IntervaloFonteProxyS seconds, to fetch an
    /// IP-to-domain map for the proxy's own connections.
    /// </summary>
    public Func<IDictionary<string, string>> FonteDominiosProxy;
    /// <summary>
    /// Unmanaged trace properties buffer owned by the running session and freed by Parar.
    /// </summary>
    IntPtr props = IntPtr.Zero;
    /// <summary>
    /// Reused for every event by the single ProcessTrace thread; Registrar and RegistrarDns pass
    /// their own arrays instead of these.
    /// </summary>
    readonly byte[] bufferCallback = new byte[MaxCargaCallback];
    readonly byte[] bufferDns = new byte[DecodificadorDns.MaxBytesCarga];
    string ultimoErro = "";
    string ultimoErroDominios = "";
    /// <summary>
    /// A value of 0 means no session or trace handle is held.
    /// </summary>
    ulong sessao, handleTraco;
    Thread threadTraco, threadResolvedor;
    volatile bool ativo, parando;
    volatile bool dnsAtivo, filtroDns;
    readonly string nomeSessao;
    DateTime inicioCaptura;
    /// <summary>
    /// Holds a reference to the callback delegate so the garbage collector cannot collect it while
    /// native code still holds its function pointer.
    /// </summary>
    ApiEtw.RetornoEvento manter;
    long errosCallback;

    /// <summary>
    /// The keys are raw address bytes turned into strings by Chave, so lookups compare bytes and
    /// never parse text.
    /// </summary>
    sealed class Enderecos {
      public HashSet<string> Wifi = new HashSet<string>();
      public HashSet<string> Ethernet = new HashSet<string>();
    }
    /// <summary>
    /// Bytes holds both directions per slot and Tx holds only sent bytes, so received bytes are
    /// Bytes minus Tx. Selo is the last slot index written, and -1 means never written.
    /// </summary>
    sealed class Fluxo {
      public bool Tcp, V6; public int PortaLocal, PortaRemota;
      public long[] Bytes = new long[SlotsAnel], Tx = new long[SlotsAnel];
      public long Selo = -1, Total; public double Ultimo; public long Seq; public string Endereco = "";
    }
    sealed class PendPorta { public long Bytes; public int Conexoes; }
    sealed class PendDestino { public byte[] Endereco; public bool Tcp; public int Porta; public long Bytes; public string Dominio = ""; }
    /// <summary>
    /// Interval totals for one process. BytesExcedente gathers bytes to destinations that arrived
    /// after the destination cap was reached.
    /// </summary>
    sealed class PendProcesso {
      public long Rx, Tx, BytesExcedente; public bool V6;
      public HashSet<string> Fluxos = new HashSet<string>();
      public Dictionary<int, PendPorta> Portas = new Dictionary<int, PendPorta>();
      public Dictionary<string, PendDestino> Destinos = new Dictionary<string, PendDestino>();
    }
    /// <summary>
    /// Live state for one PID: per-slot Rx and Tx rings, session totals, first and last seen times,
    /// flows, and session bytes per port key.
    /// </summary>
    sealed class Acumulado {
      public int Pid;
      public long[] Rx = new long[SlotsAnel], Tx = new long[SlotsAnel];
      public long Selo = -1, RxSessao, TxSessao;
      public double Primeiro, Ultimo;
      public long Seq;
      public Dictionary<string, Fluxo> Fluxos = new Dictionary<string, Fluxo>();
      public Dictionary<int, long> SessaoPortas = new Dictionary<int, long>();
    }
    sealed class EntradaDns { public double Expira; public long Seq; public string Nome = ""; }
    sealed class RefDns { public int Pid; public string Ip; public long Seq; }

    /// <summary>
    /// Packs protocol, direction and port into one int. For example, inbound TCP port 443 gives
    /// 131072 + 65536 + 443 = 197051.
    /// </summary>
    static int ChavePorta(bool tcp, bool entrada, int porta) {
      return (tcp ? BitTcpPorta : 0) | (entrada ? BitEntradaPorta : 0) | (porta & MascaraPorta);
    }
    public MonitorRede() : this(NomeSessao) {}
    public MonitorRede(string nomeSessao) {
      // A null or empty name falls back to the shared fixed session name.
      this.nomeSessao = string.IsNullOrEmpty(nomeSessao) ? NomeSessao : nomeSessao;
      this.inicioCaptura = horaBase;
    }
    public bool Ativo { get { return ativo; } }
    public string UltimoErro { get { lock (travaErro) { return ultimoErro; } } }
    public long ErrosCallback { get { return Interlocked.Read(ref errosCallback); } }
    /// <summary>
    /// Both DNS flags read false whenever the session is not active, even if they were set during
    /// start-up.
    /// </summary>
    public bool DnsAtivo { get { return ativo && dnsAtivo; } }
    public bool FiltroDnsPorId { get { return ativo && filtroDns; } }
    public long DnsRecebidos { get { return Interlocked.Read(ref dnsRecebidos); } }
    public long DnsDescartados { get { return Interlocked.Read(ref dnsDescartados); } }
    public int EntradasDns { get { lock (trava) { return dnsTotal; } } }
    public string UltimoErroDominios { get { lock (travaErro) { return ultimoErroDominios; } } }

    /// <summary>
    /// Monitor locks are reentrant, so callers that already hold trava can call this.
    /// </summary>
    double Agora() { lock (trava) { return relogioManual ? relogioManualS : relogio.Elapsed.TotalSeconds; } }

    /// <summary>
    /// The first call freezes the clock at the start of the open slot and then advances it. For
    /// example, with inicioIntervalo = 10.2, AvancarRelogio(1) makes Agora return 11.2.
    /// </summary>
    public void AvancarRelogio(double segundos) {
      lock (trava) {
        if (!relogioManual) { relogioManual = true; relogioManualS = inicioIntervalo; }
        relogioManualS += segundos;
      }
    }

    /// <summary>
    /// Builds the new sets completely before publishing the reference, so the callback sees either
    /// the old pair or the new pair, never a mix.
    /// </summary>
    public void DefinirEnderecosLocais(string[] ipsWifi, string[] ipsEthernet) {
      Enderecos e = new Enderecos();
      e.Wifi = Conjunto(ipsWifi);
      e.Ethernet = Conjunto(ipsEthernet);
      enderecos = e;
    }
    public void DefinirPortaProxy(int porta) {
      // Changing the port forgets the learned proxy PID until loopback traffic on the new port
      // shows it again.
      lock (trava) { if (porta != portaProxy) { pidProxy = 0; } portaProxy = porta; }
    }
    /// <summary>
    /// Skips null, empty or unparsable entries and keeps only 4- or 16-byte addresses. A null array
    /// gives an empty set.
    /// </summary>
    static HashSet<string> Conjunto(string[] ips) {
      HashSet<string> r = new HashSet<string>();
      if (ips == null) return r;
      foreach (string t in ips) {
        IPAddress ip; if (string.IsNullOrEmpty(t) || !IPAddress.TryParse(t.Trim(), out ip)) continue;
        byte[] b = ip.GetAddressBytes();
        if (b.Length == 4 || b.Length == 16) r.Add(Chave(b, 0, b.Length));
      }
      return r;
    }
    static string Chave(byte[] b, int desloc, int n) {
      char[] c = new char[n];
      for (int i = 0; i < n; i++) c[i] = (char)b[desloc + i];
      return new string(c);
    }
    /// <summary>
    /// Returns false so failure paths can end with return Falha(...).
    /// </summary>
    bool Falha(string mensagem) { lock (travaErro) ultimoErro = mensagem; return false; }

    /// <summary>
    /// Always increments the counter, but keeps only the first message until something clears
    /// ultimoErro.
    /// </summary>
    void RegistrarErroCallback(Exception ex) {
      Interlocked.Increment(ref errosCallback);
      lock (travaErro) {
        if (ultimoErro.Length == 0)
          ultimoErro = "callback: " + ex.GetType().Name + ": " + ex.Message;
      }
    }
    public static bool PararSessaoOrfa() { return PararSessaoOrfa(NomeSessao); }
    /// <summary>
    /// Stops the session by name with handle 0. A session that is not found also counts as success,
    /// and the properties buffer is freed in every case.
    /// </summary>
    public static bool PararSessaoOrfa(string nome) {
      IntPtr p = ApiEtw.AlocarProps();
      try {
        uint r = ApiEtw.ControlTraceW(0, string.IsNullOrEmpty(nome) ? NomeSessao : nome, p, ApiEtw.EVENT_TRACE_CONTROL_STOP);
        return r == 0 || r == ApiEtw.ERROR_WMI_INSTANCE_NOT_FOUND;
      } finally { Marshal.FreeHGlobal(p); }
    }

    /// <summary>
    /// First enables the provider with an event-ID filter for the query-completed event only, which
    /// also sets filtroDns. If that fails, it enables the provider without a filter and AoEventoDns
    /// discards the other events. If both fail, only ultimoErroDominios records it and network
    /// capture goes on without names.
    /// </summary>
    void HabilitarDns(ulong s) {
      dnsAtivo = false; filtroDns = false;
      lock (travaErro) { ultimoErroDominios = ""; }
      uint r = ApiEtw.HabilitarComFiltroDeId(s, ApiEtw.DnsClient, ApiEtw.NivelInformativo, ApiEtw.PalavrasChaveDns, IdDnsConsultaConcluida);
      if (r == 0) {
        dnsAtivo = true; filtroDns = true; return;
      }
      Guid provedorDns = ApiEtw.DnsClient;
      uint r2 = ApiEtw.EnableTraceEx2(s, ref provedorDns, ApiEtw.EVENT_CONTROL_CODE_ENABLE_PROVIDER,
        ApiEtw.NivelInformativo, ApiEtw.PalavrasChaveDns, 0, 0, IntPtr.Zero);
      if (r2 == 0) { dnsAtivo = true; return; }
      lock (travaErro) ultimoErroDominios = "EnableTraceEx2(DNS-Client) falhou, código " + r2;
    }

    // Sempre libera props/handles no lugar em que foram criados; o chamador apenas decide
    // se mantém a referência do handle da thread ETW no estado da instância.
    public bool Iniciar() {
      lock (travaCiclo) {
        // A second call while running is a no-op that reports success.
        if (ativo) return true;
        Parar();   // o que sobrou de uma sessão que terminou sozinha
        try {
          if (!Environment.Is64BitProcess) return Falha("monitor exige processo de 64 bits");
          // Resets the aggregates and moves the interval anchors to the current clock, so the
          // first slot starts now.
          ZerarDados();
          IntPtr p = ApiEtw.AlocarProps();
          ulong h; uint e = ApiEtw.StartTraceW(out h, nomeSessao, p);
          // Retries only once, with a fresh properties buffer. If the retry also fails, the
          // generic error path below frees the buffer and reports the code.
          if (e == ApiEtw.ERROR_ALREADY_EXISTS) {
            // O nome é dedicado ao SellaTro. A recuperação é preferível a abrir uma
            // interface com "0 Erros" e nenhum tráfego por causa de uma execução anterior.
            ApiEtw.ControlTraceW(0, nomeSessao, p, ApiEtw.EVENT_TRACE_CONTROL_STOP);
            Marshal.FreeHGlobal(p);
            p = ApiEtw.AlocarProps();
            e = ApiEtw.StartTraceW(out h, nomeSessao, p);
          }
          if (e != 0) { Marshal.FreeHGlobal(p);
            return Falha("StartTrace falhou, código " + e + (e == ApiEtw.ErroAcessoNegado ? " (exige administrador)" : ""));
          }
          Guid g = ApiEtw.KernelNetwork;
          e = ApiEtw.EnableTraceEx2(h, ref g, ApiEtw.EVENT_CONTROL_CODE_ENABLE_PROVIDER, ApiEtw.NivelInformativo,
            ApiEtw.PalavrasChaveIp, 0, 0, IntPtr.Zero);
          // Each failure after StartTrace stops the session it just created and frees the buffer,
          // so no named session is left running.
          if (e != 0) { ApiEtw.ControlTraceW(h, null, p, ApiEtw.EVENT_TRACE_CONTROL_STOP); Marshal.FreeHGlobal(p);
            return Falha("EnableTraceEx2 falhou, código " + e);
          }
          // Runs after the network provider is enabled, and its failure does not abort the start.
          HabilitarDns(h);
          ApiEtw.EVENT_TRACE_LOGFILE log = new ApiEtw.EVENT_TRACE_LOGFILE();
          log.LoggerName = nomeSessao;
          // Tempo real, com callback por EVENT_RECORD.
          log.ProcessTraceMode = ApiEtw.PROCESS_TRACE_MODE_REAL_TIME | ApiEtw.PROCESS_TRACE_MODE_EVENT_RECORD;
          manter = AoEvento; log.EventCallback = manter;
          ulong th = ApiEtw.OpenTraceW(ref log);
          // Read at once after OpenTraceW, before any other call can overwrite the thread's last
          // Win32 error.
          int oe = Marshal.GetLastWin32Error();
          // Both the 64-bit and the 32-bit all-ones handle values are treated as failure.
          if (th == ulong.MaxValue || th == 0xffffffffu) {
            ApiEtw.ControlTraceW(h, null, p, ApiEtw.EVENT_TRACE_CONTROL_STOP); Marshal.FreeHGlobal(p);
            return Falha("OpenTrace falhou, código " + oe);
          }
          // The handles are stored and ativo is set before the threads start, because
          // ProcessarTraco reads handleTraco and Parar relies on sessao.
          sessao = h; handleTraco = th; props = p; parando = false;
          lock (travaErro) { ultimoErro = ""; }
          ativo = true;
          threadTraco = new Thread(ProcessarTraco); threadTraco.IsBackground = true;
          threadTraco.Name = "SellaTro-ETW"; threadTraco.Start();
          threadResolvedor = new Thread(ResolverEmFundo); threadResolvedor.IsBackground = true;
          threadResolvedor.Name = "SellaTro-Nomes"; threadResolvedor.Start();
          return true;
        } catch (Exception ex) { return Falha("Iniciar: " + ex.GetType().Name + ": " + ex.Message); }
      }
    }
    /// <summary>
    /// ProcessTrace blocks until the session stops. If it returns while parando is false, the
    /// session ended on its own, so ativo drops and the next Iniciar runs Parar to clean up.
    /// </summary>
    void ProcessarTraco() {
      try { uint r = ApiEtw.ProcessTrace(new ulong[] { handleTraco }, 1, IntPtr.Zero, IntPtr.Zero);
        if (!parando) { Falha("ProcessTrace terminou, código " + r); ativo = false; }
      } catch (Exception ex) { Falha("ProcessTrace: " + ex.GetType().Name + ": " + ex.Message); ativo = false; }
    }
    /// <summary>
    /// Can be called repeatedly. It stops the session, waits up to EsperaParadaMs for the trace
    /// thread, closes handles, wakes and joins the resolver, and always clears ativo and the data.
    /// </summary>
    public void Parar() {
      lock (travaCiclo) {
        bool rodando = sessao != 0 || threadTraco != null;
        if (rodando) {
          parando = true;
          if (sessao != 0 && props != IntPtr.Zero) {
            uint r = ApiEtw.ControlTraceW(sessao, null, props, ApiEtw.EVENT_TRACE_CONTROL_STOP);
            if (r != 0 && r != ApiEtw.ERROR_WMI_INSTANCE_NOT_FOUND) Falha("ControlTrace(parar) falhou, código " + r);
          }
          if (threadTraco != null && !threadTraco.Join(EsperaParadaMs)) Falha("a thread do ETW não terminou em " + EsperaParadaMs + " ms");
          if (handleTraco != 0) ApiEtw.CloseTrace(handleTraco);
          if (props != IntPtr.Zero) Marshal.FreeHGlobal(props);
          props = IntPtr.Zero; sessao = 0; handleTraco = 0; threadTraco = null;
        }
        ativo = false;
        // The Set lets the resolver leave its wait at once and see parando rather than wait out
        // the full timeout.
        if (threadResolvedor != null) { sinalPendentes.Set(); threadResolvedor.Join(EsperaResolvedorMs); threadResolvedor = null; }
        ZerarDados();
      }
    }
    public void Dispose() { Parar(); sinalPendentes.Dispose(); }
    /// <summary>
    /// Replaces every aggregate and re-anchors both interval starts to the current clock. For
    /// example, with the clock at 42.5 s, inicioCaptura becomes horaBase plus 42.5 s.
    /// </summary>
    void ZerarDados() {
      lock (trava) {
        wifi = new Dictionary<int, Acumulado>(); ethernet = new Dictionary<int, Acumulado>(); clientes = new Dictionary<int, Acumulado>();
        pendWifi = new Dictionary<int, PendProcesso>(); pendEthernet = new Dictionary<int, PendProcesso>(); pendClientes = new Dictionary<int, PendProcesso>();
        fechados = 0; Array.Clear(duracaoAnel, 0, duracaoAnel.Length); sequencia = 0; pidProxy = 0;
        cache.Clear(); pendentes.Clear(); proximoServicos = 0;
        dnsPorPid.Clear(); dnsTotal = 0; dnsSeq = 0; proximaLimpezaDns = 0;
        dominiosProxy = new Dictionary<string, string>(); proximaFonteProxy = 0;
        Interlocked.Exchange(ref dnsRecebidos, 0); Interlocked.Exchange(ref dnsDescartados, 0);
        inicioIntervalo = relogioManual ? relogioManualS : relogio.Elapsed.TotalSeconds;
        inicioDreno = inicioIntervalo;
        inicioCaptura = horaBase.AddSeconds(inicioIntervalo);
      }
    }

    /// <summary>
    /// Reads the event ID, user-data length and data pointer at fixed offsets from ApiEtw. It
    /// recognises the DNS provider by comparing its GUID as two 64-bit halves. Network payloads are
    /// cut to 64 bytes, which still covers the IPv6 ports that end at byte 44. Exceptions are
    /// counted and the event is dropped.
    /// </summary>
    void AoEvento(IntPtr registro) {
      try {
        int id = Marshal.ReadInt16(registro, ApiEtw.DeslocIdEvento) & 0xffff;
        int tamanho = Marshal.ReadInt16(registro, ApiEtw.DeslocTamanhoDados) & 0xffff;
        IntPtr dados = Marshal.ReadIntPtr(registro, ApiEtw.DeslocDados);
        if (dados == IntPtr.Zero || tamanho <= 0) return;
        if (Marshal.ReadInt64(registro, ApiEtw.DeslocProvedor) == ApiEtw.DnsProvedorBaixo
            && Marshal.ReadInt64(registro, ApiEtw.DeslocProvedor + 8) == ApiEtw.DnsProvedorAlto) {
          AoEventoDns(registro, id, tamanho, dados); return;
        }
        int n = tamanho < MaxCargaCallback ? tamanho : MaxCargaCallback;
        Marshal.Copy(dados, bufferCallback, 0, n);
        Processar(id, bufferCallback, n);
      } catch (Exception ex) {
        // Nothing is rethrown into the native callback.
        RegistrarErroCallback(ex);
      }
    }
    /// <summary>
    /// Events with another ID or version are counted as discarded. The client PID comes from the
    /// event header, not from the payload.
    /// </summary>
    void AoEventoDns(IntPtr registro, int id, int tamanho, IntPtr dados) {
      if (id != IdDnsConsultaConcluida || Marshal.ReadByte(registro, ApiEtw.DeslocVersaoEvento) != VersaoDnsConsultaConcluida) {
        Interlocked.Increment(ref dnsDescartados); return;
      }
      int pidCliente = Marshal.ReadInt32(registro, ApiEtw.DeslocIdProcesso);
      int n = tamanho < DecodificadorDns.MaxBytesCarga ? tamanho : DecodificadorDns.MaxBytesCarga;
      Marshal.Copy(dados, bufferDns, 0, n);
      ProcessarDns(pidCliente, bufferDns, n);
    }
    // Entrada direta de cargas, pelo mesmo parser do callback ETW.
    public void Registrar(int idEvento, byte[] carga) {
      if (carga == null) return; Processar(idEvento, carga, carga.Length);
    }
    public void RegistrarDns(int pidCliente, byte[] carga) {
      if (carga == null) return; ProcessarDns(pidCliente, carga, carga.Length);
    }
    /// <summary>
    /// A PID of 0 or below, or a payload that does not decode, counts as discarded. A decoded
    /// answer with no addresses is counted neither as received nor as discarded.
    /// </summary>
    void ProcessarDns(int pid, byte[] c, int len) {
      ConsultaDns consulta = pid > 0 ? DecodificadorDns.Decodificar(c, len) : null;
      if (consulta == null) { Interlocked.Increment(ref dnsDescartados); return; }
      if (consulta.Enderecos.Length == 0) return;
      double agora;
      lock (trava) { agora = Agora(); InserirDns(pid, consulta, agora); }
      Interlocked.Increment(ref dnsRecebidos);
    }

    // --- DNS: process PID -> { IP answered -> nome, visto por último }.
    // Chamador segura trava. Nada da rede é consultado dentro desta seção crítica.
    void InserirDns(int pid, ConsultaDns q, double agora) {
      Dictionary<string, EntradaDns> porIp;
      if (!dnsPorPid.TryGetValue(pid, out porIp)) {
        porIp = new Dictionary<string, EntradaDns>();
        dnsPorPid[pid] = porIp;
      }
      foreach (string ip in q.Enderecos) {
        EntradaDns e;
        if (!porIp.TryGetValue(ip, out e)) { e = new EntradaDns(); porIp[ip] = e; dnsTotal++; }
        e.Nome = q.Nome; e.Expira = agora + ValidadeDnsS; e.Seq = ++dnsSeq;
      }
      if (dnsTotal > MaxEntradasDns) DespejarDns(agora);
    }
    /// <summary>
    /// Keeps dnsTotal in step with the entries and drops a PID's dictionary once it is empty.
    /// </summary>
    void RemoverDns(int pid, string ip) {
      Dictionary<string, EntradaDns> porIp;
      if (!dnsPorPid.TryGetValue(pid, out porIp) || !porIp.Remove(ip)) return;
      dnsTotal--;
      if (porIp.Count == 0) dnsPorPid.Remove(pid);
    }
    // PIDs reutilizados não devem herdar nomes de um cliente antigo.
    void RemoverDnsDoPid(int pid) {
      Dictionary<string, EntradaDns> porIp; if (!dnsPorPid.TryGetValue(pid, out porIp)) return;
      dnsTotal -= porIp.Count; dnsPorPid.Remove(pid);
    }
    // Chamador já segura o lock: remove todo registro vencido antes de consultá-lo.
    void LimparDnsVencido(double agora) {
      List<RefDns> vencidos = new List<RefDns>();
      foreach (KeyValuePair<int, Dictionary<string, EntradaDns>> pe in dnsPorPid)
        foreach (KeyValuePair<string, EntradaDns> ie in pe.Value)
          if (ie.Value.Expira < agora) { RefDns r = new RefDns(); r.Pid = pe.Key; r.Ip = ie.Key; vencidos.Add(r); }
      foreach (RefDns r in vencidos) RemoverDns(r.Pid, r.Ip);
    }
    // Teto rígido: remove as entradas de sequência mais antiga.
    void DespejarDns(double agora) {
      LimparDnsVencido(agora);
      int meta = (int)(MaxEntradasDns * 0.875);
      if (dnsTotal <= meta) return;
      List<RefDns> refs = new List<RefDns>(dnsTotal);
      foreach (KeyValuePair<int, Dictionary<string, EntradaDns>> pe in dnsPorPid)
        foreach (KeyValuePair<string, EntradaDns> ie in pe.Value) { RefDns r = new RefDns(); r.Pid = pe.Key; r.Ip = ie.Key; r.Seq = ie.Value.Seq; refs.Add(r); }
      refs.Sort(delegate(RefDns x, RefDns y) { return x.Seq.CompareTo(y.Seq); });
      int remover = dnsTotal - meta;
      for (int i = 0; i < remover && i < refs.Count; i++) RemoverDns(refs[i].Pid, refs[i].Ip);
    }
    /// <summary>
    /// The proxy map is checked first, and only for the learned proxy PID; otherwise this PID's own
    /// DNS answers are used. The caller must hold trava, because a hit changes Expira and Seq,
    /// which keeps often-used names from eviction. Unknown addresses return "" with an empty
    /// source.
    /// </summary>
    string BuscarDominio(int pid, string ip, double agora, out string fonte) {
      fonte = "";
      if (ip == null || ip.Length == 0) return "";
      string nomeProxy;
      if (pid != 0 && pid == pidProxy && dominiosProxy.TryGetValue(ip, out nomeProxy)) {
        fonte = FonteProxy; return nomeProxy;
      }
      Dictionary<string, EntradaDns> porIp;
      EntradaDns entrada;
      if (!dnsPorPid.TryGetValue(pid, out porIp) || !porIp.TryGetValue(ip, out entrada)) return "";
      // Vê-lo novamente estende a vida desta resposta; não cria uma entrada genérica para IPs desconhecidos.
      if (entrada.Expira < agora) { RemoverDns(pid, ip); return ""; }
      entrada.Expira = agora + ValidadeDnsS; entrada.Seq = ++dnsSeq; fonte = FonteDns; return entrada.Nome;
    }

    /// <summary>
    /// The time check and the next deadline are set under the lock, but the source runs outside it.
    /// After an exception the previous map stays in use and the next try waits a full interval.
    /// </summary>
    void AtualizarDominiosProxySeVencido() {
      Func<IDictionary<string, string>> fonte = FonteDominiosProxy;
      if (fonte == null) return;
      double agora;
      lock (trava) { agora = Agora(); if (agora < proximaFonteProxy) return; proximaFonteProxy = agora + IntervaloFonteProxyS; }
      try {
        Dictionary<string, string> atualizado = CopiarDominiosProxy(fonte());
        lock (trava) dominiosProxy = atualizado;
      } catch (Exception ex) { RegistrarErroDominios("fonte de domínios do proxy falhou", ex); }
    }
    void RegistrarErroDominios(string texto, Exception ex) {
      string detalhe = ex == null ? "" : " (" + ex.GetType().Name + ")";
      lock (travaErro) ultimoErroDominios = texto + detalhe;
    }
    /// <summary>
    /// Copies at most MaxDominiosProxy pairs. Keys that are neither normalisable IPv6 nor at most
    /// 15 chars, and names that normalise to empty, are skipped; a later duplicate key overwrites
    /// an earlier one.
    /// </summary>
    static Dictionary<string, string> CopiarDominiosProxy(IDictionary<string, string> bruto) {
      Dictionary<string, string> r = new Dictionary<string, string>();
      if (bruto == null) return r;
      foreach (KeyValuePair<string, string> par in bruto) {
        if (r.Count >= MaxDominiosProxy) break;
        if (par.Key == null) continue;
        // IPv6 costuma chegar expandido no log do proxy e abreviado nas conexões capturadas.
        // Normalizar a chave aqui permite consultar sem custo adicional no callback ETW.
        string chave = par.Key.IndexOf(':') >= 0 ? DecodificadorDns.NormalizarEnderecoTexto(par.Key)
          : par.Key.Length <= TamMaxEnderecoTexto ? par.Key : "";
        string nome = DecodificadorDns.NormalizarNome(par.Value);
        if (chave.Length != 0 && nome.Length != 0) r[chave] = nome;
      }
      return r;
    }

    // Sem resolução de nomes: roda no callback ETW, fora da trava.
    static int Classificar(byte[] c, int desloc, int n, Enderecos e) {
      bool loop;
      if (n == 4) loop = c[desloc] == 127;
      else { loop = c[desloc + n - 1] == 1; for (int i = 0; i < n - 1 && loop; i++) if (c[desloc + i] != 0) loop = false; }
      if (loop) return PlacaLoopback;
      string s = Chave(c, desloc, n);
      if (e.Wifi.Contains(s)) return PlacaWifi;
      if (e.Ethernet.Contains(s)) return PlacaEthernet; return PlacaOutra;
    }

    /// <summary>
    /// Payload layout: PID at byte 0, uint32 size at 4, local address at 8, remote address at 8 +
    /// size, then the two ports big-endian. For IPv4 that means at least 20 bytes. Unknown event
    /// IDs are ignored.
    /// </summary>
    void Processar(int id, byte[] c, int len) {
      bool v6, tcp, enviado;
      switch (id) {
        case IdTcpEnviadoV4: v6 = false; tcp = true; enviado = true; break;
        case IdTcpRecebidoV4: v6 = false; tcp = true; enviado = false; break;
        case IdUdpEnviadoV4: v6 = false; tcp = false; enviado = true; break;
        case IdUdpRecebidoV4: v6 = false; tcp = false; enviado = false; break;
        case IdTcpEnviadoV6: v6 = true; tcp = true; enviado = true; break;
        case IdTcpRecebidoV6: v6 = true; tcp = true; enviado = false; break;
        case IdUdpEnviadoV6: v6 = true; tcp = false; enviado = true; break;
        case IdUdpRecebidoV6: v6 = true; tcp = false; enviado = false; break;
        default: return;
      }
      int tam = v6 ? TamEnderecoV6 : TamEnderecoV4, desloc = v6 ? DeslocPortasV6 : DeslocPortasV4;
      if (len > c.Length) len = c.Length;
      if (len < desloc + 4) return;

      int pid = BitConverter.ToInt32(c, 0); long bytes = BitConverter.ToUInt32(c, 4);
      int deslocLocal = 8, deslocRemoto = 8 + tam;
      // Big-endian read: for example, bytes 0x01 and 0xBB give 443.
      int localP = (c[desloc] << 8) | c[desloc + 1];
      int remotoP = (c[desloc + 2] << 8) | c[desloc + 3];
      Enderecos e = enderecos;
      int pLocal = Classificar(c, deslocLocal, tam, e), pRemoto = Classificar(c, deslocRemoto, tam, e);
      bool localOk = pLocal != PlacaOutra, remotoOk = pRemoto != PlacaOutra;
      bool entrada;
      // The side whose address is on a known interface is treated as ours. When neither side or
      // both sides match, the rule below picks one. If the chosen side is unknown, the packet is
      // dropped.
      if (localOk && !remotoOk) entrada = true;
      else if (remotoOk && !localOk) entrada = false;
      else entrada = tcp ? false : !enviado; // ambíguo: no TCP a segunda ponta é a local; no UDP decide o sentido.
      // The interface comes from our side. desP and the port swap make sure the other side is
      // always stored as remote.
      int placa = entrada ? pLocal : pRemoto;
      if (placa == PlacaOutra) return;
      int desP = entrada ? deslocRemoto : deslocLocal;
      int portaLocal = entrada ? localP : remotoP, portaRemota = entrada ? remotoP : localP;
      lock (trava) {
        Dictionary<int, Acumulado> grupo;
        // On loopback only traffic to the proxy port counts, as a client of the proxy. A packet
        // whose local port is the proxy port only records the proxy PID.
        if (placa == PlacaLoopback) {
          if (portaProxy <= 0) return;
          if (portaLocal == portaProxy) { pidProxy = pid; return; }
          if (portaRemota != portaProxy) return;
          grupo = clientes;
        } else {
          grupo = placa == PlacaWifi ? wifi : ethernet;
        }
        Acumular(grupo, pid, tcp, v6, enviado, portaLocal, portaRemota, c, desP, tam, bytes);
      }
    }
    /// <summary>
    /// k is the open slot's index. A PID seen for the first time is queued for resolution unless it
    /// is already cached. When Selo is behind k, the stale slots are zeroed before bytes are added.
    /// </summary>
    void Acumular(Dictionary<int, Acumulado> grupo, int pid, bool tcp, bool v6, bool enviado,
        int portaLocal, int portaRemota, byte[] c, int deslocRemoto, int n, long bytes) {
      double agora = Agora(); long k = fechados;
      sequencia++;
      Acumulado a;
      if (!grupo.TryGetValue(pid, out a)) { a = new Acumulado(); a.Pid = pid; a.Primeiro = agora; grupo[pid] = a;
        if (!cache.ContainsKey(pid) && pendentes.Add(pid)) sinalPendentes.Set(); }
      a.Ultimo = agora; a.Seq = sequencia;
      if (a.Selo < k) { LimparSlots(a.Rx, a.Selo, k); LimparSlots(a.Tx, a.Selo, k); a.Selo = k; }
      int slot = (int)(k % SlotsAnel);
      if (enviado) { a.Tx[slot] += bytes; a.TxSessao += bytes; } else { a.Rx[slot] += bytes; a.RxSessao += bytes; }
      // The lower port is taken as the service side. SessaoPortas adds new keys only while it
      // holds fewer than 256, but keys already present keep growing.
      bool entradaPorta = portaLocal < portaRemota;
      int chavePorta = ChavePorta(tcp, entradaPorta, entradaPorta ? portaLocal : portaRemota);
      // Chave numérica por protocolo, sentido e porta.
      long bytesPorta;
      if (a.SessaoPortas.TryGetValue(chavePorta, out bytesPorta)) a.SessaoPortas[chavePorta] = bytesPorta + bytes;
      else if (a.SessaoPortas.Count < MaxPortasSessao) a.SessaoPortas[chavePorta] = bytes;
      // Chave do fluxo: protocolo, portas e IP remoto.
      char[] rc = new char[3 + n]; rc[0] = tcp ? 'T' : 'U'; rc[1] = (char)portaLocal; rc[2] = (char)portaRemota;
      for (int i = 0; i < n; i++) rc[3 + i] = (char)c[deslocRemoto + i];
      string chave = new string(rc);
      Fluxo f;
      if (!a.Fluxos.TryGetValue(chave, out f)) {
        f = new Fluxo(); f.Tcp = tcp; f.V6 = v6; f.PortaLocal = portaLocal; f.PortaRemota = portaRemota;
        byte[] ip = new byte[n]; Array.Copy(c, deslocRemoto, ip, 0, n); f.Endereco = new IPAddress(ip).ToString();
        a.Fluxos[chave] = f;
      }
      if (f.Selo < k) { LimparSlots(f.Bytes, f.Selo, k); LimparSlots(f.Tx, f.Selo, k); f.Selo = k; }
      f.Bytes[slot] += bytes; f.Total += bytes; f.Ultimo = agora; f.Seq = sequencia; if (enviado) f.Tx[slot] += bytes;
      // Above 512 flows, the oldest ones by Seq are trimmed.
      if (a.Fluxos.Count > MaxFluxosPorProcesso) DespejarFluxosAntigos(a);
      AcumularIntervalo(grupo, pid, chave, tcp, v6, enviado, portaLocal, portaRemota, c, deslocRemoto, n, bytes, chavePorta, f.Endereco, agora);
    }

    // O slot de 60s continua sendo o mostrador em vivo. Esta visão totaliza somente os bytes
    // aceitos no intervalo em andamento e é entregue por DrenarIntervalo().
    void AcumularIntervalo(Dictionary<int, Acumulado> grupo, int pid, string chaveFluxo, bool tcp, bool v6,
        bool enviado, int portaLocal, int portaRemota, byte[] c, int deslocRemoto, int n, long bytes,
        int chavePorta, string enderecoTexto, double agora) {
      // Zero-byte events change only the live layer, not the interval.
      if (bytes <= 0) return;
      // The pending map is chosen by reference identity with the live group, so the two layers
      // always stay split the same way.
      Dictionary<int, PendProcesso> pend = ReferenceEquals(grupo, wifi) ? pendWifi : ReferenceEquals(grupo, ethernet) ? pendEthernet : pendClientes;
      PendProcesso pp;
      if (!pend.TryGetValue(pid, out pp)) { pp = new PendProcesso(); pend[pid] = pp; }
      if (enviado) pp.Tx += bytes; else pp.Rx += bytes;
      if (v6) pp.V6 = true;
      PendPorta pportas;
      // Past 64 port keys, a new port's bytes still count in Rx and Tx but get no port row. A
      // connection is counted once per flow key in the interval, up to 2048 keys.
      if (!pp.Portas.TryGetValue(chavePorta, out pportas) && pp.Portas.Count < MaxPortasIntervalo) {
        pportas = new PendPorta(); pp.Portas[chavePorta] = pportas;
      }
      if (pportas != null) pportas.Bytes += bytes;
      if (pp.Fluxos.Count < MaxFluxosIntervalo && pp.Fluxos.Add(chaveFluxo) && pportas != null) pportas.Conexoes++;
      // The destination key leaves out the local port, so several flows to the same remote address
      // and port merge into one destination.
      char[] rc = new char[2 + n]; rc[0] = tcp ? 'T' : 'U'; rc[1] = (char)portaRemota;
      for (int i = 0; i < n; i++) rc[2 + i] = (char)c[deslocRemoto + i];
      string cd = new string(rc);
      PendDestino pd;
      if (pp.Destinos.TryGetValue(cd, out pd)) pd.Bytes += bytes;
      else if (pp.Destinos.Count < MaxDestinosIntervalo) {
        // The domain is looked up once, when the destination is created. ConstruirRegistros tries
        // again if it was still empty.
        pd = new PendDestino(); pd.Endereco = new byte[n]; Array.Copy(c, deslocRemoto, pd.Endereco, 0, n); pd.Tcp = tcp; pd.Porta = portaRemota; pd.Bytes = bytes; string origem; pd.Dominio = BuscarDominio(pid, enderecoTexto, agora, out origem); pp.Destinos[cd] = pd;
      } else pp.BytesExcedente += bytes;
    }
    /// <summary>
    /// Zeroes slots selo+1..k, limited to the last 61 indices. For example, selo=5 and k=8 clear
    /// slots 6, 7 and 8; selo=-1 and k=200 start at 140 and clear the whole ring.
    /// </summary>
    static void LimparSlots(long[] bins, long selo, long k) {
      long ini = selo + 1;
      long mais = k - JanelaS;
      if (ini < mais) ini = mais;
      if (ini < 0) ini = 0;
      for (long n = ini; n <= k; n++) bins[(int)(n % SlotsAnel)] = 0;
    }
    /// <summary>
    /// Sorts by Seq, oldest first, and keeps 448 flows. For example, 513 flows lose their 65
    /// oldest.
    /// </summary>
    static void DespejarFluxosAntigos(Acumulado a) {
      List<KeyValuePair<string, Fluxo>> fluxos = new List<KeyValuePair<string, Fluxo>>(a.Fluxos);
      fluxos.Sort(delegate(KeyValuePair<string, Fluxo> x, KeyValuePair<string, Fluxo> y) {
        return x.Value.Seq.CompareTo(y.Value.Seq);
      });
      int remover = fluxos.Count - 448;
      for (int i = 0; i < remover; i++) a.Fluxos.Remove(fluxos[i].Key);
    }
    /// <summary>
    /// Takes and clears the pending set under the lock, then resolves outside it. This can run at
    /// the same time on the resolver thread and on a caller of Capturar or DrenarIntervalo.
    /// </summary>
    void ResolverPendentes() {
      int[] pids;
      lock (trava) {
        if (pendentes.Count == 0) return;
        pids = new int[pendentes.Count]; pendentes.CopyTo(pids); pendentes.Clear();
      }
      foreach (int pid in pids) {
        InfoProcesso info = Processos.Obter(pid); // WMI/WIN32: jamais dentro do lock.
        lock (trava) cache[pid] = info;
      }
    }
    // Thread dedicada: a consulta WMI cara nunca ocorre no callback ETW nem na UI thread.
    void ResolverEmFundo() {
      while (!parando) {
        sinalPendentes.WaitOne(EsperaPendentesMs);
        if (parando) break;
        try { ResolverPendentes(); } catch (Exception ex) { RegistrarErroCallback(ex); }
      }
    }
    /// <summary>
    /// Returns 0 for a slot not written since Selo, or one the ring has already reused. For
    /// example, with selo=100 only k in 40..100 returns stored bytes.
    /// </summary>
    static long Bin(long[] bins, long selo, long k) {
      if (k < 0 || k > selo || k <= selo - SlotsAnel) return 0;
      return bins[(int)(k % SlotsAnel)];
    }
    /// <summary>
    /// Sums only closed slots, from fechadosAgora-60 to fechadosAgora-1, never the open slot. For
    /// example, fechados=5 sums slots 0..4.
    /// </summary>
    static long Soma(long[] bins, long selo, long fechadosAgora) {
      long soma = 0;
      long inicio = fechadosAgora - JanelaS;
      if (inicio < 0) inicio = 0;
      for (long k = inicio; k < fechadosAgora; k++) soma += Bin(bins, selo, k);
      return soma;
    }
    /// <summary>
    /// Refreshes at most every 30 s, and the query runs outside the lock.
    /// </summary>
    void AtualizarServicosSeVencido() {
      double agora;
      bool atualizar;
      lock (trava) { agora = Agora(); atualizar = agora >= proximoServicos; if (atualizar) proximoServicos = agora + IntervaloServicosS; }
      if (!atualizar) return;
      // WMI e COM ficam fora da trava: AoEvento() bloquearia na UI/serviços em RPC.
      Dictionary<int, string[]> novo = ServicosWindows.PorPid();
      lock (trava) servicos = novo;
    }

    // Entrega o intervalo concluído e zera apenas a camada de persistência; o mostrador em
    // vivo de 60s continua lendo o anel acima sem nenhuma lógica duplicada.
    public IntervaloHistorico DrenarIntervalo() {
      ResolverPendentes(); AtualizarServicosSeVencido(); AtualizarDominiosProxySeVencido();
      lock (trava) {
        double agora = Agora();
        double segundos = agora - inicioDreno;
        if (segundos < 0) segundos = 0;
        IntervaloHistorico r = new IntervaloHistorico();
        r.InicioUtc = horaBase.AddSeconds(inicioDreno).ToUniversalTime();
        r.Segundos = (int)Math.Round(segundos);
        r.Wifi = ConstruirRegistros(pendWifi, agora); r.Ethernet = ConstruirRegistros(pendEthernet, agora); r.ClientesProxy = ConstruirRegistros(pendClientes, agora);
        // A zero-second interval that still has records is reported as 1 second.
        if (r.Segundos < 1 && (r.Wifi.Length + r.Ethernet.Length + r.ClientesProxy.Length) > 0) r.Segundos = 1;
        pendWifi = new Dictionary<int, PendProcesso>(); pendEthernet = new Dictionary<int, PendProcesso>(); pendClientes = new Dictionary<int, PendProcesso>();
        inicioDreno = agora;
        return r;
      }
    }
    /// <summary>
    /// Skips processes with no bytes and names each one from the cache or a provisional name. A
    /// process that was never resolved (not the proxy, not PID 0 or 4, no path) gets
    /// NomeSemProcessoHistorico. Bytes over the destination cap become one extra destination that
    /// has only Bytes set, and the list then goes through AgregadorHistorico.Agrupar.
    /// </summary>
    RegistroProcesso[] ConstruirRegistros(Dictionary<int, PendProcesso> pend, double agora) {
      var lista = new List<RegistroProcesso>();
      foreach (KeyValuePair<int, PendProcesso> pa in pend) {
        var p = pa.Value; if (p.Rx + p.Tx == 0) continue;
        var item = new RegistroProcesso();
        InfoProcesso info;
        if (cache.TryGetValue(pa.Key, out info)) { item.Nome = info.Nome ?? ""; item.Caminho = info.Caminho ?? ""; item.Descricao = info.Descricao ?? ""; item.Empresa = info.Empresa ?? ""; }
        else item.Nome = Processos.NomeProvisorio(pa.Key);
        item.EhProxy = pidProxy != 0 && pa.Key == pidProxy;
        // Processo encerrado mantém o mesmo sentinela do sumário atual, evitando um nome vazio no banco.
        if (!item.EhProxy && pa.Key != 0 && pa.Key != 4 && item.Caminho.Length == 0 && item.Nome == Processos.NomeProvisorio(pa.Key))
          item.Nome = NomeSemProcessoHistorico;
        string[] svcs;
        if (servicos.TryGetValue(pa.Key, out svcs)) item.Servicos = svcs;
        item.Rx = p.Rx; item.Tx = p.Tx; item.Ipv6 = p.V6; item.Conexoes = p.Fluxos.Count;
        item.Portas = new RegistroPorta[p.Portas.Count]; int i = 0;
        // Decodifica a chave numérica: bit 17 TCP, bit 16 entrada, porta nos 16 bits baixos.
        foreach (KeyValuePair<int, PendPorta> po in p.Portas) { RegistroPorta r = new RegistroPorta();
          r.Tcp = (po.Key & BitTcpPorta) != 0; r.Entrada = (po.Key & BitEntradaPorta) != 0;
          r.Porta = po.Key & MascaraPorta; r.Bytes = po.Value.Bytes; r.Conexoes = po.Value.Conexoes; item.Portas[i++] = r; }
        bool existeExcedente = p.BytesExcedente > 0;
        item.Destinos = new RegistroDestino[p.Destinos.Count + (existeExcedente ? 1 : 0)]; i = 0;
        foreach (PendDestino d in p.Destinos.Values) {
          RegistroDestino r = new RegistroDestino(); r.Endereco = new IPAddress(d.Endereco).ToString(); r.Porta = d.Porta; r.Tcp = d.Tcp; r.Bytes = d.Bytes; r.Dominio = d.Dominio;
          if (r.Dominio.Length == 0) { string fonte; r.Dominio = BuscarDominio(pa.Key, r.Endereco, agora, out fonte); }
          item.Destinos[i++] = r; }
        if (existeExcedente) { RegistroDestino r = new RegistroDestino(); r.Bytes = p.BytesExcedente; item.Destinos[i] = r; }
        lista.Add(item);
      }
      return AgregadorHistorico.Agrupar(lista, MaxPortasIntervalo, MaxDestinosIntervalo, false);
    }

    /// <summary>
    /// Closes the open slot by storing its real length (at least 0.001 s), increments fechados and
    /// starts a new slot now, so the views built below always have k ≥ 0. For example, captures at
    /// 10.0 s and 11.02 s give a slot of 1.02 s.
    /// </summary>
    public Captura Capturar() {
      ResolverPendentes(); AtualizarServicosSeVencido(); AtualizarDominiosProxySeVencido();
      lock (trava) {
        double agora = Agora(), seg = agora - inicioIntervalo; if (seg < MinIntervaloS) seg = MinIntervaloS;
        duracaoAnel[(int)(fechados % SlotsAnel)] = seg; fechados++; inicioIntervalo = agora;
        Expirar(agora);
        return new Captura {
          Hora = horaBase.AddSeconds(agora), Inicio = inicioCaptura, Ativo = ativo, Erro = UltimoErro, PidProxy = pidProxy,
          Wifi = Montar(wifi, agora), Ethernet = Montar(ethernet, agora), ClientesProxy = Montar(clientes, agora) };
      }
    }

    /// <summary>
    /// A flow expires after 120 s without bytes, and a process after 300 s.
    /// </summary>
    const int ExpiraFluxoS = 120, ExpiraProcessoS = 300;
    const int MaxFluxosPorProcesso = 512, MaxProcessos = 40, MaxPortas = 8, MaxDestinos = 24;
    public const string NomeSemProcessoHistorico = "PID 0";
    // O banco precisa de mais destinos distintos no intervalo de 1s que a mini-timeline exibe.
    // Portas ainda têm pequeno teto para não transformar cada ephemeral port em linha de tabela.
    const int MaxPortasSessao = 256, MaxPortasIntervalo = 64, MaxDestinosIntervalo = 64;
    const double IntervaloServicosS = 30, MinIntervaloS = 0.001;
    const int MaxCargaCallback = 64;
    const int MaxFluxosIntervalo = 2048;
    const int EsperaParadaMs = 5000, EsperaResolvedorMs = 2000, EsperaPendentesMs = 1000;
    public const double ValidadeDnsS = 600;
    public const int MaxEntradasDns = 8192;
    public const double IntervaloFonteProxyS = 5;
    const int MaxDominiosProxy = 8192;
    const double IntervaloLimpezaDnsS = 60;
    const int IdDnsConsultaConcluida = 3008;
    const byte VersaoDnsConsultaConcluida = 0;
    const int TamMaxEnderecoTexto = 15;
    public const string FonteDns = "dns";
    public const string FonteProxy = "proxy";
    const int IdTcpEnviadoV4 = 10, IdTcpRecebidoV4 = 11, IdUdpEnviadoV4 = 42, IdUdpRecebidoV4 = 43;
    const int IdTcpEnviadoV6 = 26, IdTcpRecebidoV6 = 27, IdUdpEnviadoV6 = 58, IdUdpRecebidoV6 = 59;
    const int TamEnderecoV4 = 4, TamEnderecoV6 = 16, DeslocPortasV4 = 16, DeslocPortasV6 = 40;
    const int PlacaWifi = 0, PlacaEthernet = 1, PlacaLoopback = 2, PlacaOutra = -1;
    // Chave de porta: 0..15 porta, bit 16 entrada, bit 17 TCP.
    const int BitTcpPorta = 1 << 17;
    const int BitEntradaPorta = 1 << 16;
    const int MascaraPorta = 0xffff;
    /// <summary>
    /// A PID's cache entry and DNS answers are dropped only once it is gone from all three groups.
    /// Expired DNS entries are swept at most every 60 s.
    /// </summary>
    void Expirar(double agora) {
      List<int> removidos = new List<int>(); ExpirarGrupo(wifi, agora, removidos); ExpirarGrupo(ethernet, agora, removidos); ExpirarGrupo(clientes, agora, removidos);
      // O cache de exibição segue o mesmo ciclo de vida dos acumuladores. Sem isto, um processo
      // reaproveitado por outro PID exibiria nome/ícone antigos even depois do tráfego expirar.
      foreach (int pid in removidos) {
        if (!wifi.ContainsKey(pid) && !ethernet.ContainsKey(pid) && !clientes.ContainsKey(pid)) {
          cache.Remove(pid);
          RemoverDnsDoPid(pid);
        }
      }
      if (agora >= proximaLimpezaDns) { LimparDnsVencido(agora); proximaLimpezaDns = agora + IntervaloLimpezaDnsS; }
    }
    /// <summary>
    /// Processes idle for more than 300 s are removed whole. In the others, only flows idle for
    /// more than 120 s are dropped; keys are collected before removal.
    /// </summary>
    static void ExpirarGrupo(Dictionary<int, Acumulado> grupo, double agora, List<int> removidos) {
      List<int> mortos = null;
      foreach (KeyValuePair<int, Acumulado> pa in grupo) {
        Acumulado a = pa.Value;
        if (agora - a.Ultimo > ExpiraProcessoS) { if (mortos == null) mortos = new List<int>(); mortos.Add(pa.Key); continue; }
        List<string> portas = null;
        foreach (KeyValuePair<string, Fluxo> fp in a.Fluxos) if (agora - fp.Value.Ultimo > ExpiraFluxoS) { if (portas == null) portas = new List<string>(); portas.Add(fp.Key); }
        if (portas != null) foreach (string k in portas) a.Fluxos.Remove(k);
      }
      if (mortos != null) foreach (int m in mortos) { grupo.Remove(m); removidos.Add(m); }
    }
    /// <summary>
    /// Ranks by bytes in the last 60 closed seconds, then by session total, then by lower PID, and
    /// keeps the top 40.
    /// </summary>
    UsoProcesso[] Montar(Dictionary<int, Acumulado> grupo, double agora) {
      if (grupo.Count == 0) return new UsoProcesso[0];
      var lista = new List<Acumulado>(grupo.Values);
      var pontos = new Dictionary<Acumulado, long>(lista.Count);
      foreach (Acumulado a in lista) pontos[a] = Soma(a.Rx, a.Selo, fechados) + Soma(a.Tx, a.Selo, fechados);
      lista.Sort(delegate(Acumulado x, Acumulado y) { int r = pontos[y].CompareTo(pontos[x]); if (r == 0) r = (y.RxSessao + y.TxSessao).CompareTo(x.RxSessao + x.TxSessao); if (r == 0) r = x.Pid.CompareTo(y.Pid); return r; });
      int count = lista.Count < MaxProcessos ? lista.Count : MaxProcessos; UsoProcesso[] r = new UsoProcesso[count];
      for (int i = 0; i < count; i++) r[i] = Converter(lista[i], agora);
      return r;
    }
    /// <summary>
    /// The current rate is the last closed slot's bytes divided by its length: for example, 5000
    /// bytes in a 1.25 s slot gives 4000 B/s. The 60-point series runs oldest first, and points
    /// before slot 0 stay 0.
    /// </summary>
    UsoProcesso Converter(Acumulado a, double agora) {
      UsoProcesso p = new UsoProcesso(); p.Pid = a.Pid; InfoProcesso info; if (!cache.TryGetValue(a.Pid, out info)) { info = new InfoProcesso(); info.Pid = a.Pid; info.Nome = Processos.NomeProvisorio(a.Pid); } p.Info = info;
      string[] svcs; if (servicos.TryGetValue(a.Pid, out svcs)) p.Servicos = svcs;
      p.RxSessao = a.RxSessao; p.TxSessao = a.TxSessao; p.Rx60 = Soma(a.Rx, a.Selo, fechados); p.Tx60 = Soma(a.Tx, a.Selo, fechados);
      p.PrimeiroVisto = horaBase.AddSeconds(a.Primeiro);
      p.UltimoVisto = horaBase.AddSeconds(a.Ultimo);
      long k = fechados - 1; double d = duracaoAnel[(int)(k % SlotsAnel)];
      p.RxAgora = Bin(a.Rx, a.Selo, k) / d; p.TxAgora = Bin(a.Tx, a.Selo, k) / d;
      float[] serie = new float[JanelaS];
      for (int i = 0; i < JanelaS; i++) { long j = fechados - JanelaS + i;
        if (j >= 0) serie[i] = (float)((Bin(a.Rx, a.Selo, j) + Bin(a.Tx, a.Selo, j)) / duracaoAnel[(int)(j % SlotsAnel)]); }
      p.Serie = serie;
      Dictionary<int, UsoPorta> portas = new Dictionary<int, UsoPorta>();
      // Starts from the session port keys. Flows whose port key is missing because of the 256-key
      // cap add a row whose session bytes come from the first such flow's total.
      foreach (KeyValuePair<int, long> po in a.SessaoPortas) {
        UsoPorta u = new UsoPorta();
        u.Protocolo = (po.Key & BitTcpPorta) != 0 ? "TCP" : "UDP"; u.Porta = po.Key & MascaraPorta;
        u.Entrada = (po.Key & BitEntradaPorta) != 0; u.BytesSessao = po.Value; portas[po.Key] = u;
      }
      Dictionary<string, UsoDestino> destinos = new Dictionary<string, UsoDestino>();
      // Only flows with bytes in the window count as connections. Destinations merge by protocol,
      // address and remote port, and received bytes now are the flow's bytes minus its sent bytes.
      foreach (Fluxo f in a.Fluxos.Values) {
        long s = Soma(f.Bytes, f.Selo, fechados); if (s <= 0) continue;
        p.Conexoes++; if (f.V6) p.Ipv6 = true;
        string protocolo = f.Tcp ? "TCP" : "UDP"; bool entrada = f.PortaLocal < f.PortaRemota;
        int porta = entrada ? f.PortaLocal : f.PortaRemota, chave = ChavePorta(f.Tcp, entrada, porta);
        UsoPorta up; if (!portas.TryGetValue(chave, out up)) { up = new UsoPorta(); up.Protocolo = protocolo; up.Porta = porta; up.Entrada = entrada; up.BytesSessao = f.Total; portas[chave] = up; }
        up.Bytes60 += s; up.Conexoes++;
        string cd = protocolo + "|" + f.Endereco + "|" + f.PortaRemota; UsoDestino ud;
        if (!destinos.TryGetValue(cd, out ud)) { ud = new UsoDestino(); ud.Endereco = f.Endereco; ud.Porta = f.PortaRemota; ud.Protocolo = protocolo; string fonte; ud.Dominio = BuscarDominio(a.Pid, f.Endereco, agora, out fonte); ud.FonteDominio = fonte; destinos[cd] = ud; }
        ud.Bytes60 += s; ud.BytesSessao += f.Total;
        long nb = Bin(f.Bytes, f.Selo, k), nt = Bin(f.Tx, f.Selo, k);
        ud.TxAgora += nt / d; ud.RxAgora += (nb - nt) / d;
      }
      // Keeps the top 8 ports and the top 24 destinations, ranked by 60-second bytes, then session
      // bytes, then port or address.
      var tops = new List<UsoPorta>(portas.Values);
      tops.Sort(delegate(UsoPorta x, UsoPorta y) { int r = y.Bytes60.CompareTo(x.Bytes60); if (r == 0) r = y.BytesSessao.CompareTo(x.BytesSessao); if (r == 0) r = x.Porta.CompareTo(y.Porta); return r; });
      if (tops.Count > MaxPortas) tops.RemoveRange(MaxPortas, tops.Count - MaxPortas); p.Portas = tops.ToArray();
      var dest = new List<UsoDestino>(destinos.Values);
      dest.Sort(delegate(UsoDestino x, UsoDestino y) { int r = y.Bytes60.CompareTo(x.Bytes60); if (r == 0) r = y.BytesSessao.CompareTo(x.BytesSessao); if (r == 0) r = string.CompareOrdinal(x.Endereco, y.Endereco); return r; });
      if (dest.Count > MaxDestinos) dest.RemoveRange(MaxDestinos, dest.Count - MaxDestinos); p.Destinos = dest.ToArray();
      return p;
    }
  }
}
