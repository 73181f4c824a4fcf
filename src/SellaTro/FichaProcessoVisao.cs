/*
 * Describes one process through small view records: alert signals, links in a process chain,
 * contacted domains and listening sockets. FichaProcessoVisao gathers them under a fixed key. Its
 * setters normalise input so that strings are never null, counters are never negative and each
 * state field holds only one of its named values. Impressao folds every field and list entry into
 * one U+001F-separated string, so two cards can be compared as a single string.
 * DetalhesPedidoEventArgs carries a key and a private copy of a PID array.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace SellaTro
{
    /// <summary>
    /// An alert with a severity limited to three values. The severity is trimmed and lower-cased,
    /// and anything other than "alta" or "media" becomes "info". For example, " ALTA " gives
    /// "alta", while "critica" or null gives "info".
    /// </summary>
    public class SinalVisao
    {
        public const string Alta = "alta";
        public const string Media = "media";
        public const string Info = "info";
        private readonly string codigo;
        private readonly string severidade;
        private readonly string texto;
        public SinalVisao(string codigo, string severidade, string texto)
        {
            this.codigo = codigo ?? "";
            this.texto = texto ?? "";
            string s = (severidade ?? "").Trim().ToLowerInvariant();
            this.severidade = s == Alta || s == Media ? s : Info;
        }
        public string Codigo { get { return this.codigo; } }
        public string Severidade { get { return this.severidade; } }
        public string Texto { get { return this.texto; } }
    }
    /// <summary>
    /// One link in a chain of processes, holding its PID, name, path and whether it has ended. A
    /// null name or path is stored as "".
    /// </summary>
    public class EloVisao
    {
        private readonly int pid;
        private readonly string nome;
        private readonly string caminho;
        private readonly bool encerrado;
        public EloVisao(int pid, string nome, string caminho, bool encerrado)
        {
            this.pid = pid;
            this.nome = nome ?? "";
            this.caminho = caminho ?? "";
            this.encerrado = encerrado;
        }
        public int Pid { get { return this.pid; } }
        public string Nome { get { return this.nome; } }
        public string Caminho { get { return this.caminho; } }
        public bool Encerrado { get { return this.encerrado; } }
    }
    /// <summary>
    /// A contacted domain with traffic totals. Byte and IP counts that are not positive are stored
    /// as 0, and this includes NaN bytes because NaN &gt; 0 is false. The source is kept only as
    /// "dns" or "proxy" after trimming and lower-casing, so "DNS" gives "dns" and "cache" gives "".
    /// </summary>
    public class DominioVisao
    {
        private readonly string nome;
        private readonly string fonte;
        private readonly double bytes;
        private readonly int ips;
        public DominioVisao(string nome, double bytes, int ips, string fonte)
        {
            this.nome = nome ?? "";
            this.bytes = bytes > 0 ? bytes : 0d;
            this.ips = ips > 0 ? ips : 0;
            string origem = (fonte ?? "").Trim().ToLowerInvariant();
            this.fonte = origem == "dns" || origem == "proxy" ? origem : "";
        }
        public string Nome { get { return this.nome; } }
        public double Bytes { get { return this.bytes; } }
        public int Ips { get { return this.ips; } }
        public string Fonte { get { return this.fonte; } }
    }
    /// <summary>
    /// A listening socket. The protocol is upper-cased and the address trimmed, but the port is
    /// stored exactly as given.
    /// </summary>
    public class EscutaVisao
    {
        private readonly string protocolo;
        private readonly string endereco;
        private readonly int porta;

        public EscutaVisao(string protocolo, string endereco, int porta)
        {
            this.protocolo = (protocolo ?? "").Trim().ToUpperInvariant();
            this.endereco = (endereco ?? "").Trim();
            this.porta = porta;
        }
        public string Protocolo { get { return this.protocolo; } }
        public string Endereco { get { return this.endereco; } }
        public int Porta { get { return this.porta; } }
        public bool Externa
        {
            get
            {
                return this.endereco == "0.0.0.0" ||
                       this.endereco == "::" ||
                       this.endereco == "[::]";
            }
        }
    }
    public class FichaProcessoVisao
    {
        public const string Pronta = "pronta";
        public const string Carregando = "carregando";
        public const string Indisponivel = "indisponivel";
        public const string AssinaturaValida = "valida";
        public const string AssinaturaInvalida = "invalida";
        public const string AssinaturaAusente = "ausente";
        public const string AssinaturaDesconhecida = "desconhecida";
        /// <summary>
        /// Set once in the constructor and never changed, unlike the other scalar fields, which
        /// stay mutable through their properties.
        /// </summary>
        private readonly string chave;
        public string Chave { get { return this.chave; } }

        public FichaProcessoVisao(string chave, string nome)
        {
            this.chave = chave ?? "";
            this.nome = nome ?? "";
        }

        /// <summary>
        /// Field initialisers run before the constructor body, so the constructor's assignment to
        /// nome replaces this "" default.
        /// </summary>
        private string nome = "";
        private string descricao = "";
        private string empresa = "";
        private string caminho = "";
        private string linhaComando = "";
        private string aviso = "";
        private string assinante = "";
        /// <summary>
        /// A card starts as ready with an unknown signature until a caller sets otherwise.
        /// </summary>
        private string estado = FichaProcessoVisao.Pronta;
        private string assinaturaEstado =
            FichaProcessoVisao.AssinaturaDesconhecida;
        /// <summary>
        /// Starts as an empty array rather than null, so PidsTexto and Impressao can read its
        /// Length without checks.
        /// </summary>
        private int[] pids = new int[0];
        private readonly List<EloVisao> cadeia = new List<EloVisao>();
        private readonly List<SinalVisao> sinais = new List<SinalVisao>();
        private readonly List<EscutaVisao> escutas = new List<EscutaVisao>();
        private readonly List<DominioVisao> dominios = new List<DominioVisao>();
        private readonly List<string> portasTrafego = new List<string>();
        /// <summary>
        /// Public fields skip normalisation. An unset InicioUtc is DateTime.MinValue, which adds 0
        /// ticks to Impressao.
        /// </summary>
        public DateTime InicioUtc;
        public bool ElevacaoConhecida;
        public bool Elevado;
        private double semNomeBytes;
        private int semNomeDestinos;

        public string Nome { get { return this.nome; } set { this.nome = value ?? ""; } }
        public string Descricao { get { return this.descricao; } set { this.descricao = value ?? ""; } }
        public string Empresa { get { return this.empresa; } set { this.empresa = value ?? ""; } }
        public string Caminho { get { return this.caminho; } set { this.caminho = value ?? ""; } }
        public string LinhaComando
        {
            get { return this.linhaComando; }
            set { this.linhaComando = value ?? ""; }
        }
        public string Aviso { get { return this.aviso; } set { this.aviso = value ?? ""; } }
        public string Assinante
        {
            get { return this.assinante; }
            set { this.assinante = value ?? ""; }
        }
        public string Estado
        {
            get { return this.estado; }
            set
            {
                // No trimming or case folding here, unlike AssinaturaEstado. "Carregando", "
                // carregando" and null all become Pronta.
                this.estado = value == FichaProcessoVisao.Carregando ||
                              value == FichaProcessoVisao.Indisponivel
                    ? value
                    : FichaProcessoVisao.Pronta;
            }
        }
        public string AssinaturaEstado
        {
            get { return this.assinaturaEstado; }
            set
            {
                // For example, " Valida " is stored as "valida", while "expirada" is stored as
                // "desconhecida".
                string s = (value ?? "").Trim().ToLowerInvariant();
                this.assinaturaEstado =
                    s == FichaProcessoVisao.AssinaturaValida ||
                    s == FichaProcessoVisao.AssinaturaInvalida ||
                    s == FichaProcessoVisao.AssinaturaAusente
                    ? s
                    : FichaProcessoVisao.AssinaturaDesconhecida;
            }
        }
        public int[] Pids
        {
            get { return this.pids; }
            // The array is cloned, so later edits to the caller's array do not reach the card.
            // Null becomes an empty array.
            set { this.pids = value == null ? new int[0] : (int[])value.Clone(); }
        }
        public double SemNomeBytes
        {
            get { return this.semNomeBytes; }
            // Negative values and NaN both clamp to 0.
            set { this.semNomeBytes = value > 0d ? value : 0d; }
        }
        public int SemNomeDestinos
        {
            get { return this.semNomeDestinos; }
            set { this.semNomeDestinos = value > 0 ? value : 0; }
        }
        /// <summary>
        /// These lists are read-only references with no setter. Callers fill or clear them in
        /// place, and the card keeps the same list instances for its whole life.
        /// </summary>
        public List<EloVisao> Cadeia { get { return this.cadeia; } }
        public List<SinalVisao> Sinais { get { return this.sinais; } }
        public List<EscutaVisao> Escutas { get { return this.escutas; } }
        public List<DominioVisao> Dominios { get { return this.dominios; } }
        public List<string> PortasTrafego { get { return this.portasTrafego; } }
        public string Subtitulo
        {
            get
            {
                // With both parts set the result is "descricao · empresa". Otherwise it is
                // whichever part is non-empty, or "" when both are empty.
                if (this.descricao.Length > 0 && this.empresa.Length > 0)
                {
                    return this.descricao + " · " + this.empresa;
                }
                {
                    return this.descricao.Length > 0 ? this.descricao : this.empresa;
                }
            }
        }
        public string PidsTexto
        {
            get
            {
                if (this.pids.Length == 0) { return ""; }
                // Shows at most six PIDs. Nine PIDs give the first six joined by ", " followed by
                // " +3", and three PIDs give all three with no suffix.
                string[] mostra = new string[Math.Min(this.pids.Length, 6)];
                for (int i = 0; i < mostra.Length; i++)
                {
                    mostra[i] = this.pids[i].ToString(CultureInfo.InvariantCulture);
                }
                return string.Join(", ", mostra) +
                       (this.pids.Length > mostra.Length
                            ? " +" + (this.pids.Length - mostra.Length)
                                       .ToString(CultureInfo.InvariantCulture)
                            : "");
            }
        }
        /// <summary>
        /// Fields are appended in a fixed order, and each list is then appended in its current
        /// order, so reordering a list changes the result. ElevacaoConhecida and Elevado have no
        /// separator between them and form strings such as "TrueFalse". PIDs enter only through
        /// PidsTexto, so any PID past the sixth counts only through the "+n" suffix. The double
        /// values use the current culture's formatting.
        /// </summary>
        public string Impressao()
        {
            StringBuilder s = new StringBuilder(512);
            s.Append(chave).Append('\u001F').Append(estado)
             .Append('\u001F').Append(nome)
             .Append('\u001F').Append(descricao)
             .Append('\u001F').Append(empresa)
             .Append('\u001F').Append(caminho)
             .Append('\u001F').Append(linhaComando)
             .Append('\u001F').Append(aviso)
             .Append('\u001F').Append(assinaturaEstado)
             .Append('\u001F').Append(assinante)
             .Append('\u001F').Append(InicioUtc.Ticks)
             .Append('\u001F').Append(ElevacaoConhecida)
             .Append(Elevado)
             .Append('\u001F').Append(PidsTexto)
             .Append('\u001F').Append(semNomeDestinos)
             .Append('\u001F').Append(semNomeBytes);

            // Each list entry starts with a separator and a one-letter tag (E, S, P, D, T), which
            // keeps entries from different lists distinct. Null entries are skipped. Within an
            // entry the fields run together with no separator.
            foreach (EloVisao elo in cadeia)
            {
                if (elo != null)
                {
                    s.Append('\u001F').Append('E').Append(elo.Pid)
                     .Append(elo.Nome).Append(elo.Encerrado);
                }
            }
            foreach (SinalVisao sinal in sinais)
            {
                if (sinal != null)
                {
                    s.Append('\u001F').Append('S').Append(sinal.Codigo)
                     .Append(sinal.Severidade).Append(sinal.Texto);
                }
            }
            foreach (EscutaVisao escuta in escutas)
            {
                if (escuta != null)
                {
                    s.Append('\u001F').Append('P').Append(escuta.Protocolo)
                     .Append(escuta.Endereco).Append(escuta.Porta);
                }
            }
            foreach (DominioVisao dominio in dominios)
            {
                if (dominio != null)
                {
                    // A domain entry spans two separator-delimited pieces, because its byte count
                    // and IP count are split by an extra U+001F.
                    s.Append('\u001F').Append('D').Append(dominio.Nome)
                     .Append(dominio.Bytes).Append('\u001F').Append(dominio.Ips).Append(dominio.Fonte);
                }
            }
            // Null port strings still add their tag, so the number of T entries always equals the
            // list's count.
            foreach (string item in portasTrafego)
            {
                s.Append('\u001F').Append('T').Append(item ?? "");
            }
            return s.ToString();
        }
    }

    /// <summary>
    /// Event data naming a card key and its PIDs. A null key becomes "", and a null PID array
    /// becomes empty. Any other array is cloned, so the sender's later changes do not alter it.
    /// </summary>
    public class DetalhesPedidoEventArgs : EventArgs
    {
        private readonly string chave;
        private readonly int[] pids;

        public DetalhesPedidoEventArgs(string chave, int[] pids)
        {
            this.chave = chave ?? "";
            this.pids = pids == null ? new int[0] : (int[])pids.Clone();
        }
        public string Chave { get { return this.chave; } }
        public int[] Pids { get { return this.pids; } }
    }
}
