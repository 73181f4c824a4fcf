/*
 * Stores per-interval network usage records in one file per local calendar day and answers range
 * queries from those files. Gravar encodes an interval into a block (version, start, duration, a
 * table of texts, a table of IP addresses and three process lists), compresses it with Deflate,
 * protects it with DPAPI for the current user and appends it with a length prefix to the file of
 * the interval's local start day. IntervalosDoDia reads the files back through LerBlocos and
 * DecodificarBloco, caching each day and reading only bytes appended since the last read.
 * Consultar, Serie and SeriePorProcesso sort those intervals into time buckets; Compactar rewrites
 * past days as one block per UTC hour, and Expurgar and ApagarTudo delete files. Every public
 * method takes the lock trava, which guards the caches and ultimoErro; failures inside their try
 * blocks are recorded through Falha rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SellaTro.Monitor
{
    /// <summary>
    /// Histórico persistente do uso de banda, indexado por dia (data LOCAL do
    /// início do intervalo, em arquivo YYYY-MM-DD.rph). Camada própria de
    /// persistência: MonitorRede.cs continua sem saber que existe disco. Uma
    /// entrada por processo por ciclo; bytes CUMULATIVOS.
    /// FORMATO v2: cada intervalo é um bloco independente:
    /// início(i64), segundos(i32), tabela de textos (UTF-8), tabela de
    /// endereços IP em 4/16 bytes, e as três listas; cada bloco é
    /// compactado com DeflateStream e cifrado com o DPAPI do usuário.
    /// v1 (sem domínio nos destinos) continua legível.
    /// Cabeçalho do arquivo: magias "RPH1" (intervalos) e "RPHC" (compactado por hora).
    /// </summary>
    public sealed class ArmazemHistorico
    {
        /// <summary>
        /// Folder that holds the day files; every file path is built by combining it with a file
        /// name.
        /// </summary>
        private readonly string pasta;
        /// <summary>
        /// Lock shared by every public method; it guards cache, diasPreparados, internados,
        /// enderecosTexto and ultimoErro, none of which are thread-safe collections.
        /// </summary>
        private readonly object trava = new object();

        /// <summary>
        /// Default retention in days; Expurgar itself takes the day count as a parameter.
        /// </summary>
        public const int RetencaoPadraoDias = 30;

        // Limites de exibição e de fusão por hora.
        public const int MaxDestinosHora = 256;
        public const int MaxDestinosConsulta = 200;
        public const int MaxPortasHora = 256;
        public const int MaxPortasConsulta = 256;
        /// <summary>
        /// Number of buckets in the per-process series that Consultar builds; the bucket width is
        /// the queried span divided by this, so a one-hour query gives 3600 / 60 = 60 seconds per
        /// bucket.
        /// </summary>
        public const int PontosSerie = 60;
        /// <summary>
        /// Largest bucket count SeriePorProcesso accepts; a larger request returns an empty series
        /// and sets ultimoErro instead of allocating the arrays.
        /// </summary>
        public const int MaxBaldesSeriePorProcesso = 20000;
        /// <summary>
        /// Largest encrypted block accepted when reading; a length prefix of zero, a negative one
        /// or one above this stops the scan in LerBlocos and PrepararDia.
        /// </summary>
        private const int MaxBlocoBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Cap on the decompressed size of one block, checked chunk by chunk while inflating, so a
        /// small block that inflates to a huge size is rejected before it fills memory.
        /// </summary>
        private const int MaxPlanoBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Read-side limits on the counts in a block; LerContagem throws when a stored count
        /// exceeds them, which makes the whole block be skipped. MaxEnderecos and MaxInternados
        /// also cap the two string caches.
        /// </summary>
        private const int MaxTextos = 200000;
        private const int MaxEnderecos = 200000;
        private const int MaxProcessosPorLista = 20000;
        private const int MaxServicos = 512;
        private const int MaxPortasPorProcesso = 70000;
        private const int MaxDestinosPorProcesso = 200000;
        /// <summary>
        /// Limit on one stored text in bytes; EscreverTexto cuts longer texts to it, so the
        /// reader's check against the same limit always passes for texts this class wrote.
        /// </summary>
        private const int MaxTextoBytes = 16 * 1024;
        private const int MaxDiasConsulta = 3700;
        private const int MaxInternados = 200000;
        /// <summary>
        /// Version byte at the start of each decoded block; only version 2 is written, version 1
        /// (destinations without a domain) is still accepted when reading.
        /// </summary>
        private const byte VersaoFormatoSemDominio = 1;
        private const byte VersaoFormato = 2;
        /// <summary>
        /// Four-byte file headers: the first marks a file of appended intervals, the second a file
        /// rewritten by Compactar with one block per hour.
        /// </summary>
        private static readonly byte[] MagicoIntervalos = Encoding.ASCII.GetBytes("RPH1");
        private static readonly byte[] MagicoCompactado = Encoding.ASCII.GetBytes("RPHC");
        /// <summary>
        /// Optional entropy passed to both Protect and Unprotect; the two calls must use the same
        /// bytes, otherwise unprotecting fails.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("SellaTro.Historico.v1");
        private const int TamanhoMagico = 4;
        /// <summary>
        /// Used to cap the duration of a merged hourly block at two hours.
        /// </summary>
        private const int SegundosPorHora = 3600;
        private const string FormatoDia = "yyyy-MM-dd";
        private const string ExtensaoTemporaria = ".tmp";
        /// <summary>
        /// Flag bits for the process flags byte; BitEhProxy and BitTcp share the value 1 but are
        /// applied to different bytes.
        /// </summary>
        private const byte BitEhProxy = 1;
        private const byte BitIpv6 = 2;
        private const byte BitTcp = 1;
        private const byte BitEntrada = 2;

        /// <summary>
        /// Matches day files and the .tmp files Compactar writes beside them; files with other
        /// names in the folder are ignored by ListarArquivos.
        /// </summary>
        private static readonly Regex PadraoArquivo = new Regex(
            @"^\d{4}-\d{2}-\d{2}\.rph(\.tmp)?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Cache entry for one day file. Tamanho and Escrita hold the file length and UTC
        /// last-write time seen at the last read, to detect change; Fim is the byte offset up to
        /// which blocks were consumed, so appended data can be read incrementally; Compactado
        /// records which header the file had.
        /// </summary>
        private sealed class CacheDia
        {
            public long Tamanho;
            public long Fim;
            public DateTime Escrita;
            public bool Compactado;
            public List<IntervaloHistorico> Intervalos = new List<IntervaloHistorico>();
        }

        /// <summary>
        /// Keyed by the bare file name returned by NomeDoDia, not by the full path.
        /// </summary>
        private readonly Dictionary<string, CacheDia> cache =
            new Dictionary<string, CacheDia>();
        /// <summary>
        /// Full paths whose trailing partial block was already checked by PrepararDia in this
        /// instance, so the check runs at most once per path until Compactar or a delete removes
        /// the entry.
        /// </summary>
        private readonly HashSet<string> diasPreparados =
            new HashSet<string>();
        /// <summary>
        /// Interning table: equal texts decoded from different blocks share one string instance; it
        /// is emptied wholesale when it reaches MaxInternados.
        /// </summary>
        private readonly Dictionary<string, string> internados =
            new Dictionary<string, string>();
        /// <summary>
        /// Cache from raw address bytes (as a char-per-byte key) to their textual form, emptied
        /// wholesale at MaxEnderecos entries.
        /// </summary>
        private readonly Dictionary<string, string> enderecosTexto =
            new Dictionary<string, string>();

        public ArmazemHistorico(string pasta)
        {
            if (string.IsNullOrEmpty(pasta)) throw new ArgumentException("pasta obrigatória");
            this.pasta = pasta;
            // A failure here does not throw; it is only recorded, and Gravar calls CreateDirectory
            // again before each write.
            try { Directory.CreateDirectory(pasta); }
            catch (Exception ex) { Falha("criar a pasta do histórico falhou", ex); }
        }

        /// <summary>
        /// Tabelas internas de um bloco: textos dos metadados (nome, caminho e
        /// serviço se repetem entre processos) e IPs em bytes. Endereço vazio
        /// ou ilegível vira o índice -1.
        /// </summary>
        private sealed class Tabelas
        {
            /// <summary>
            /// Index in Textos is the order of first appearance; that index is what the lists store
            /// in place of the text.
            /// </summary>
            public List<string> Textos = new List<string>();
            public Dictionary<string, int> IndiceTexto = new Dictionary<string, int>();
            /// <summary>
            /// Addresses are stored as the raw 4 or 16 bytes from GetAddressBytes, and the lists
            /// store the index into this table.
            /// </summary>
            public List<byte[]> Enderecos = new List<byte[]>();
            public Dictionary<string, int> IndiceEndereco = new Dictionary<string, int>();

            /// <summary>
            /// Null is mapped to "" so null and empty share one index and both read back as "".
            /// Example: "a", "b", "a" yield indexes 0, 1, 0 and a table of two texts.
            /// </summary>
            public int Texto(string s)
            {
                if (s == null) s = "";
                int i;
                if (!IndiceTexto.TryGetValue(s, out i))
                {
                    i = Textos.Count;
                    Textos.Add(s);
                    IndiceTexto[s] = i;
                }
                return i;
            }

            /// <summary>
            /// Null or empty gives -1 without touching the tables; an unparseable address is also
            /// remembered as -1 so it is not parsed again within the block.
            /// </summary>
            public int Endereco(string s)
            {
                if (string.IsNullOrEmpty(s)) return -1;
                int i;
                if (IndiceEndereco.TryGetValue(s, out i)) return i;
                IPAddress a;
                if (!IPAddress.TryParse(s, out a))
                {
                    IndiceEndereco[s] = -1;
                    return -1;
                }
                i = Enderecos.Count;
                Enderecos.Add(a.GetAddressBytes());
                IndiceEndereco[s] = i;
                return i;
            }
        }

        /// <summary>
        /// Message of the most recent failure; reading it does not clear it.
        /// </summary>
        public string UltimoErro
        {
            get { lock (trava) return ultimoErro; }
        }
        private string ultimoErro = "";

        /// <summary>
        /// Records only the exception type name beside the text, not its message.
        /// </summary>
        private void Falha(string texto, Exception ex)
        { ultimoErro = texto + " (" + ex.GetType().Name + ")"; }

        // ---------------- Blocos: intervalo <-> bytes comprimidos e cifrados ----------------

        private static DateTime ParaUtc(DateTime t)
        {
            // Local times are converted; Unspecified times are relabelled as UTC without shifting,
            // so callers must pass UTC or Local.
            if (t.Kind == DateTimeKind.Local) return t.ToUniversalTime();
            return DateTime.SpecifyKind(t, DateTimeKind.Utc);
        }

        /// <summary>
        /// Invariant culture keeps the digits and calendar of the file name independent of the
        /// user's culture settings.
        /// </summary>
        private static string NomeDoDia(DateTime diaLocal)
        { return diaLocal.ToString(FormatoDia, CultureInfo.InvariantCulture) + ".rph"; }

        /// <summary>
        /// A day file holds the intervals whose start falls on that local calendar date; an instant
        /// at 23:30 UTC lands on the next local date in a zone two hours ahead of UTC and on the
        /// same date in a zone three hours behind.
        /// </summary>
        private static DateTime DiaLocal(DateTime utc)
        { DateTime u = ParaUtc(utc); return u.ToLocalTime().Date; }

        private string CaminhoDoNome(string nome)
        { return Path.Combine(pasta, nome); }

        /// <summary>
        /// Arquivos efetivos e, opcionalmente, temporários deixados por uma
        /// compactação interrompida.
        /// </summary>
        private List<KeyValuePair<string, DateTime>> ListarArquivos(bool incluirTemporarios)
        {
            var encontrados = new List<KeyValuePair<string, DateTime>>();
            if (!Directory.Exists(pasta)) return encontrados;
            // Only the top level of the folder is scanned.
            foreach (string caminho in Directory.GetFiles(pasta))
            {
                string nome = Path.GetFileName(caminho);
                if (!PadraoArquivo.IsMatch(nome)) continue;
                if (!incluirTemporarios && nome.EndsWith(ExtensaoTemporaria, StringComparison.Ordinal))
                    continue;
                DateTime dia;
                // The first ten characters are the date; the regex checks only the shape, so a
                // name such as a month of 13 matches it but fails TryParseExact and is skipped.
                if (DateTime.TryParseExact(nome.Substring(0, FormatoDia.Length), FormatoDia,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out dia))
                    encontrados.Add(new KeyValuePair<string, DateTime>(caminho, dia));
            }
            return encontrados;
        }

        private static void EscreverTexto(BinaryWriter w, string s)
        {
            // Truncation counts UTF-8 bytes, not characters, and the prefix written is the byte
            // length.
            byte[] b = Encoding.UTF8.GetBytes(s ?? "");
            if (b.Length > MaxTextoBytes) Array.Resize(ref b, MaxTextoBytes);
            w.Write(b.Length);
            w.Write(b);
        }

        /// <summary>
        /// Writes one process list in the exact field order that LerLista reads back; a null list
        /// is written as a count of zero. Texts and addresses go into the tables and only their
        /// indexes are written here.
        /// </summary>
        private static void EscreverLista(BinaryWriter w, RegistroProcesso[] lista, Tabelas t)
        {
            if (lista == null) lista = new RegistroProcesso[0];
            w.Write(lista.Length);
            foreach (RegistroProcesso r in lista)
            {
                w.Write(t.Texto(r.Nome));
                w.Write(t.Texto(r.Caminho));
                w.Write(t.Texto(r.Descricao));
                w.Write(t.Texto(r.Empresa));
                string[] sv = r.Servicos ?? new string[0];
                w.Write(sv.Length);
                foreach (string nome in sv) w.Write(t.Texto(nome));
                // One flags byte carries both booleans of the record.
                w.Write((byte)((r.EhProxy ? BitEhProxy : 0) | (r.Ipv6 ? BitIpv6 : 0)));
                w.Write(r.Rx);
                w.Write(r.Tx);
                w.Write(r.Conexoes);
                RegistroPorta[] ps = r.Portas ?? new RegistroPorta[0];
                w.Write(ps.Length);
                foreach (RegistroPorta p in ps)
                {
                    w.Write((byte)((p.Tcp ? BitTcp : 0) | (p.Entrada ? BitEntrada : 0)));
                    // Ports are stored as 16-bit unsigned values.
                    w.Write((ushort)p.Porta);
                    w.Write(p.Bytes);
                    w.Write(p.Conexoes);
                }
                RegistroDestino[] ds = r.Destinos ?? new RegistroDestino[0];
                w.Write(ds.Length);
                foreach (RegistroDestino d in ds)
                {
                    // Index -1 stands for an empty or unparseable address; LerLista accepts -1 and
                    // no other negative index.
                    w.Write(t.Endereco(d.Endereco));
                    w.Write((byte)(d.Tcp ? 1 : 0));
                    w.Write((ushort)d.Porta);
                    w.Write(d.Bytes);
                    // The domain index is the field that version 1 blocks lack.
                    w.Write(t.Texto(d.Dominio));
                }
            }
        }

        /// <summary>
        /// Lists are written to a separate stream first because the text and address tables are
        /// filled while writing them, and the plain layout needs the finished tables before the
        /// lists.
        /// </summary>
        private static byte[] CodificarBloco(IntervaloHistorico iv)
        {
            var t = new Tabelas();
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                EscreverLista(w, iv.Wifi, t);
                EscreverLista(w, iv.Ethernet, t);
                EscreverLista(w, iv.ClientesProxy, t);
            }
            var plano = new MemoryStream();
            using (var pw = new BinaryWriter(plano))
            {
                // Plain layout: version byte, start ticks in UTC, duration in seconds, text count
                // and texts, address count and addresses, then the list bytes.
                pw.Write(VersaoFormato);
                pw.Write(ParaUtc(iv.InicioUtc).Ticks);
                pw.Write(iv.Segundos);
                pw.Write(t.Textos.Count);
                foreach (string s in t.Textos) EscreverTexto(pw, s);
                pw.Write(t.Enderecos.Count);
                // Each address is prefixed by its length in one byte, which is 4 or 16.
                foreach (byte[] b in t.Enderecos) { pw.Write((byte)b.Length); pw.Write(b); }
                pw.Write(ms.ToArray());
            }
            var comprimido = new MemoryStream();
            // leaveOpen keeps comprimido usable; the compressed bytes are complete only once the
            // DeflateStream is disposed and flushes its last block.
            using (var ds = new DeflateStream(comprimido, CompressionMode.Compress, true))
            {
                byte[] dados = plano.ToArray();
                ds.Write(dados, 0, dados.Length);
            }
            // CurrentUser scope: the block can only be unprotected under the same Windows user
            // account.
            return ProtectedData.Protect(comprimido.ToArray(), Entropia,
                DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Totals for one identity within one group during Consultar; Primeiro and Ultimo start at
        /// opposite extremes so the first interval seen sets both.
        /// </summary>
        private sealed class ProcConsulta
        {
            public int Pid;
            public AcumuladorRegistro Acum;
            public double[] Serie = new double[PontosSerie];
            public DateTime Primeiro = DateTime.MaxValue;
            public DateTime Ultimo = DateTime.MinValue;
        }

        /// <summary>
        /// Rejects a negative count or one above the given limit with InvalidDataException before
        /// any array of that size is allocated.
        /// </summary>
        private static int LerContagem(BinaryReader r, int max)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > max) throw new InvalidDataException("contagem fora do limite");
            return n;
        }

        private string Internar(string s)
        {
            string existente;
            if (internados.TryGetValue(s, out existente)) return existente;
            // Clearing only loses sharing: strings already handed out stay valid, and new texts
            // start filling the table again.
            if (internados.Count >= MaxInternados) internados.Clear();
            internados[s] = s;
            return s;
        }

        private string TextoDeEndereco(byte[] b)
        {
            // Each byte becomes one char in the range 0 to 255, so the key maps one-to-one to the
            // byte array, and 4- and 16-byte addresses cannot collide because their lengths
            // differ.
            var caracteres = new char[b.Length];
            for (int i = 0; i < b.Length; i++) caracteres[i] = (char)b[i];
            string chave = new string(caracteres);
            string texto;
            if (enderecosTexto.TryGetValue(chave, out texto)) return texto;
            if (enderecosTexto.Count >= MaxEnderecos) enderecosTexto.Clear();
            texto = new IPAddress(b).ToString();
            enderecosTexto[chave] = texto;
            return texto;
        }

        /// <summary>
        /// Mirrors EscreverLista field for field; counts go through LerContagem and text or address
        /// indexes through Indice, so malformed data raises InvalidDataException, which LerBlocos
        /// catches to skip the block.
        /// </summary>
        private RegistroProcesso[] LerLista(BinaryReader r, string[] textos,
            string[] enderecos, byte versao)
        {
            int n = LerContagem(r, MaxProcessosPorLista);
            var lista = new RegistroProcesso[n];
            for (int i = 0; i < n; i++)
            {
                var reg = new RegistroProcesso();
                reg.Nome = Indice(textos, r.ReadInt32());
                reg.Caminho = Indice(textos, r.ReadInt32());
                reg.Descricao = Indice(textos, r.ReadInt32());
                reg.Empresa = Indice(textos, r.ReadInt32());
                int sv = LerContagem(r, MaxServicos);
                // Zero services leave Servicos null, while Portas and Destinos are always assigned
                // arrays, possibly empty.
                if (sv > 0)
                {
                    reg.Servicos = new string[sv];
                    for (int k = 0; k < sv; k++)
                        reg.Servicos[k] = Indice(textos, r.ReadInt32());
                }
                byte fl = r.ReadByte();
                reg.EhProxy = (fl & BitEhProxy) != 0;
                reg.Ipv6 = (fl & BitIpv6) != 0;
                reg.Rx = r.ReadInt64();
                reg.Tx = r.ReadInt64();
                reg.Conexoes = r.ReadInt32();
                int np = LerContagem(r, MaxPortasPorProcesso);
                reg.Portas = new RegistroPorta[np];
                for (int k = 0; k < np; k++)
                {
                    var p = new RegistroPorta();
                    byte pf = r.ReadByte();
                    p.Tcp = (pf & BitTcp) != 0;
                    p.Entrada = (pf & BitEntrada) != 0;
                    p.Porta = r.ReadUInt16();
                    p.Bytes = r.ReadInt64();
                    p.Conexoes = r.ReadInt32();
                    reg.Portas[k] = p;
                }
                int nd = LerContagem(r, MaxDestinosPorProcesso);
                reg.Destinos = new RegistroDestino[nd];
                for (int k = 0; k < nd; k++)
                {
                    var d = new RegistroDestino();
                    int ix = r.ReadInt32();
                    // Index -1 leaves Endereco unassigned; any other negative index rejects the
                    // block.
                    if (ix >= 0) d.Endereco = Indice(enderecos, ix);
                    else if (ix != -1) throw new InvalidDataException("índice de endereço inválido");
                    d.Tcp = (r.ReadByte() & BitTcp) != 0;
                    d.Porta = r.ReadUInt16();
                    d.Bytes = r.ReadInt64();
                    // Version 1 blocks carry no domain field, so reading it there would shift
                    // every following field; Dominio stays unassigned and ConverterGrupo later
                    // maps null to "".
                    if (versao >= VersaoFormato) d.Dominio = Indice(textos, r.ReadInt32());
                    reg.Destinos[k] = d;
                }
                lista[i] = reg;
            }
            return lista;
        }

        private static string Indice(string[] tabela, int i)
        {
            // Also used for address indexes, so the message says text even for an address table.
            if (i < 0 || i >= tabela.Length) throw new InvalidDataException("índice de texto inválido");
            return tabela[i];
        }

        /// <summary>
        /// Abre um bloco v2 ou v1 (sem domínio nos destinos); a versão vai no
        /// próprio plano, então as duas convivem num mesmo arquivo. A
        /// compactação grava v2: arquivo antigo é convertido ao formato novo.
        /// </summary>
        private IntervaloHistorico DecodificarBloco(byte[] cifrado)
        {
            // Fails with an exception for data protected by another user or with other entropy;
            // LerBlocos catches it and skips the block.
            byte[] comprimido = ProtectedData.Unprotect(cifrado, Entropia,
                DataProtectionScope.CurrentUser);
            var saida = new MemoryStream();
            using (var ms = new MemoryStream(comprimido))
            using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
            {
                // Inflating in chunks and checking the running size before each write bounds
                // memory to MaxPlanoBytes plus one chunk.
                byte[] buf = new byte[32768];
                int n;
                while ((n = ds.Read(buf, 0, buf.Length)) > 0)
                {
                    if (saida.Length + n > MaxPlanoBytes)
                        throw new InvalidDataException("bloco grande demais");
                    saida.Write(buf, 0, n);
                }
            }
            // Rewinds the output so it can be parsed from the version byte.
            saida.Position = 0;
            using (var r = new BinaryReader(saida))
            {
                byte versao = r.ReadByte();
                if (versao != VersaoFormato && versao != VersaoFormatoSemDominio)
                    throw new InvalidDataException("versão desconhecida");
                long ticks = r.ReadInt64();
                // Ticks outside the DateTime range would make the constructor throw; this turns
                // that into the same InvalidDataException as other bad data.
                if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                    throw new InvalidDataException("data inválida");
                var iv = new IntervaloHistorico();
                iv.InicioUtc = new DateTime(ticks, DateTimeKind.Utc);
                iv.Segundos = r.ReadInt32();
                int nt = LerContagem(r, MaxTextos);
                var textos = new string[nt];
                for (int i = 0; i < nt; i++)
                {
                    int tamanhoTexto = r.ReadInt32();
                    if (tamanhoTexto < 0 || tamanhoTexto > MaxTextoBytes)
                        throw new InvalidDataException("texto fora do limite");
                    byte[] b = r.ReadBytes(tamanhoTexto);
                    if (b.Length != tamanhoTexto) throw new InvalidDataException("texto truncado");
                    textos[i] = Internar(Encoding.UTF8.GetString(b));
                }
                int na = LerContagem(r, MaxEnderecos);
                var enderecos = new string[na];
                for (int i = 0; i < na; i++)
                {
                    // The address length byte is read as an unsigned value from 0 to 255, then
                    // only 4 and 16 are accepted.
                    int tamanhoEndereco = r.ReadByte();
                    byte[] b = r.ReadBytes(tamanhoEndereco);
                    if (b.Length != tamanhoEndereco ||
                        (tamanhoEndereco != 4 && tamanhoEndereco != 16))
                        throw new InvalidDataException("endereço inválido");
                    enderecos[i] = TextoDeEndereco(b);
                }
                // The three lists are read in the order CodificarBloco wrote them: Wi-Fi,
                // Ethernet, proxy clients.
                iv.Wifi = LerLista(r, textos, enderecos, versao);
                iv.Ethernet = LerLista(r, textos, enderecos, versao);
                iv.ClientesProxy = LerLista(r, textos, enderecos, versao);
                return iv;
            }
        }

        /// <summary>
        /// No bounds check here; the caller checks that at least TamanhoMagico bytes exist before
        /// comparing.
        /// </summary>
        private static bool IgualA(byte[] a, byte[] dados, int desloc)
        {
            for (int i = 0; i < a.Length; i++) if (dados[desloc + i] != a[i]) return false;
            return true;
        }

        /// <summary>
        /// Lê os blocos (cada um com prefixo de 4 bytes do tamanho) a partir
        /// de <paramref name="inicio"/>; blocos ilegíveis são pulados e um
        /// bloco com tamanho impossível interrompe a leitura (um arquivo
        /// truncado não derruba o resto do histórico).
        /// <paramref name="fim"/> devolve a posição consumida (cabeçalho +
        /// blocos válidos) para o cache saber desde onde ler depois.
        /// </summary>
        private void LerBlocos(string caminho, long inicio, List<IntervaloHistorico> destino,
            out long fim, out bool compactado)
        {
            // fim starts at inicio so an early return reports that nothing was consumed.
            fim = inicio;
            compactado = false;
            byte[] tudo;
            long sobra;
            // Sharing write and delete lets Gravar append or Compactar replace the file while it
            // is being read; the bytes read are the length seen when opening.
            using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                sobra = fs.Length - inicio;
                // Nothing past the consumed offset: no new blocks.
                if (sobra <= 0) return;
                // The tail must fit in one array; if not, fim jumps to the end so the cache does
                // not retry this data.
                if (sobra > int.MaxValue)
                {
                    ultimoErro = "arquivo do histórico grande demais";
                    fim = fs.Length;
                    return;
                }
                fs.Position = inicio;
                tudo = new byte[(int)sobra];
                int lido = 0;
                while (lido < tudo.Length)
                {
                    int n = fs.Read(tudo, lido, tudo.Length - lido);
                    // The file may hold fewer bytes than its reported length, for instance if it
                    // was shortened meanwhile; the array is trimmed to what was read.
                    if (n <= 0) break;
                    lido += n;
                }
                if (lido < tudo.Length) Array.Resize(ref tudo, lido);
            }
            int pos = 0;
            // The header is checked only when reading from the start; incremental reads begin past
            // it.
            if (inicio == 0)
            {
                if (tudo.Length < TamanhoMagico) return;
                if (IgualA(MagicoIntervalos, tudo, 0)) compactado = false;
                else if (IgualA(MagicoCompactado, tudo, 0)) compactado = true;
                else
                {
                    ultimoErro = "arquivo do histórico com cabeçalho desconhecido";
                    // With an unknown header the whole content is marked as consumed so the cache
                    // does not reread it until the file changes in a way IntervalosDoDia treats as
                    // a reset.
                    fim = tudo.Length;
                    return;
                }
                pos = TamanhoMagico;
                fim = pos;
            }
            // Each block is a 4-byte length in BitConverter byte order followed by that many
            // protected bytes.
            while (pos + 4 <= tudo.Length)
            {
                int tam = BitConverter.ToInt32(tudo, pos);
                if (tam <= 0 || tam > MaxBlocoBytes)
                {
                    ultimoErro = "bloco do histórico com tamanho inválido; leitura interrompida";
                    // An impossible length marks everything read as consumed, so the data from
                    // here to the current end is not retried.
                    fim = inicio + tudo.Length;
                    return;
                }
                // A block cut off at the end leaves fim at its start, so a later read retries from
                // there once the rest has been written.
                if (pos + 4L + tam > tudo.Length)
                {
                    ultimoErro = "bloco do histórico truncado no fim do arquivo";
                    return;
                }
                var bloco = new byte[tam];
                Buffer.BlockCopy(tudo, pos + 4, bloco, 0, tam);
                // An unreadable block is skipped but fim still moves past it, so it is not decoded
                // again.
                try { destino.Add(DecodificarBloco(bloco)); }
                catch (Exception ex) { Falha("bloco do histórico ilegível, pulado", ex); }
                pos += 4 + tam;
                fim = inicio + pos;
            }
        }

        /// <summary>
        /// Returns the cached list itself, so later incremental reads add to the same list the
        /// caller received; callers only read from it.
        /// </summary>
        private List<IntervaloHistorico> IntervalosDoDia(DateTime diaLocal)
        {
            string nome = NomeDoDia(diaLocal);
            var fi = new FileInfo(CaminhoDoNome(nome));
            if (!fi.Exists)
            {
                cache.Remove(nome);
                return new List<IntervaloHistorico>();
            }
            CacheDia cacheDia;
            if (cache.TryGetValue(nome, out cacheDia))
            {
                // Same length and same write time: the file is taken as unchanged and nothing is
                // read.
                if (cacheDia.Tamanho == fi.Length && cacheDia.Escrita == fi.LastWriteTimeUtc)
                    return cacheDia.Intervalos;
                // A shorter file, a compacted file (rewritten as a whole by Compactar) or an entry
                // that never got past the header is reread from the start instead of from Fim.
                if (fi.Length < cacheDia.Fim || cacheDia.Compactado || cacheDia.Fim < TamanhoMagico)
                {
                    cache.Remove(nome);
                    cacheDia = null;
                }
            }
            try
            {
                if (cacheDia == null) cacheDia = new CacheDia();
                // Incremental read: with Fim 1004 and a file grown to 1504 bytes, only the 500 new
                // bytes are read and their blocks are added to the existing list.
                long inicio = cacheDia.Fim < TamanhoMagico ? 0 : cacheDia.Fim;
                // A full reread starts a new list rather than clearing the old one, so a list
                // returned earlier is not emptied.
                if (inicio == 0) cacheDia.Intervalos = new List<IntervaloHistorico>();
                long fim;
                bool compactado;
                LerBlocos(fi.FullName, inicio, cacheDia.Intervalos, out fim, out compactado);
                // The header type is only known when the read started at offset 0.
                if (inicio == 0) cacheDia.Compactado = compactado;
                cacheDia.Fim = fim;
                cacheDia.Tamanho = fi.Length;
                cacheDia.Escrita = fi.LastWriteTimeUtc;
                cache[nome] = cacheDia;
                return cacheDia.Intervalos;
            }
            catch (Exception ex)
            {
                Falha("leitura do histórico falhou", ex);
                // The entry is dropped so the next call rereads the file from the start.
                cache.Remove(nome);
                return new List<IntervaloHistorico>();
            }
        }

        private static bool TemBytes(IntervaloHistorico iv)
        {
            // An interval whose three lists total zero bytes received and sent is not written at
            // all.
            return SomaBytes(iv.Wifi) + SomaBytes(iv.Ethernet) + SomaBytes(iv.ClientesProxy) > 0;
        }

        private static long SomaBytes(RegistroProcesso[] l)
        {
            long t = 0;
            if (l != null) foreach (RegistroProcesso r in l) if (r != null) t += r.Rx + r.Tx;
            return t;
        }

        /// <summary>
        /// Runs once per path before the first append in this instance: it walks the length
        /// prefixes and cuts a trailing partial block so the new block starts on a block boundary.
        /// Example: a file of 4 header bytes, one 100-byte block with its prefix and 3 stray bytes
        /// has length 111; the walk reaches 108, finds 108 + 4 &gt; 111 and truncates to 108.
        /// </summary>
        private void PrepararDia(string caminho)
        {
            if (!diasPreparados.Add(caminho)) return;
            if (!File.Exists(caminho)) return;
            // Other readers may keep reading while the tail is trimmed.
            using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                long tamanho = fs.Length;
                // A file shorter than the header is emptied, so Gravar sees length 0 and writes a
                // fresh header; the header bytes themselves are not validated here.
                if (tamanho < TamanhoMagico) { fs.SetLength(0); return; }
                long pos = TamanhoMagico;
                var prefixo = new byte[4];
                while (pos < tamanho)
                {
                    if (pos + 4 > tamanho) { fs.SetLength(pos); return; }
                    fs.Position = pos;
                    if (fs.Read(prefixo, 0, 4) != 4) return;
                    int tam = BitConverter.ToInt32(prefixo, 0);
                    // An impossible length stops the walk without truncating anything.
                    if (tam <= 0 || tam > MaxBlocoBytes) return;
                    if (pos + 4L + tam > tamanho) { fs.SetLength(pos); return; }
                    pos += 4 + tam;
                }
            }
        }

        /// <summary>
        /// Grava um intervalo já reunido (fim do ciclo). FileMode.Append:
        /// acrescenta a nova entrada; nunca regrava arquivo grande. Uma cauda
        /// truncada por queda anterior é cortada antes de acrescentar.
        /// </summary>
        public void Gravar(IntervaloHistorico intervalo)
        {
            // Null and zero-byte intervals return before taking the lock.
            if (intervalo == null || !TemBytes(intervalo)) return;
            byte[] bloco;
            string caminho;
            byte[] crus;
            lock (trava)
            {
                try
                {
                    bloco = CodificarBloco(intervalo);
                    Directory.CreateDirectory(pasta);
                    // The target file is chosen by the local date of the interval's start, not by
                    // the current time.
                    caminho = CaminhoDoNome(NomeDoDia(DiaLocal(intervalo.InicioUtc)));
                    PrepararDia(caminho);
                    // Length prefix in BitConverter byte order, the same order LerBlocos and
                    // PrepararDia use to read it.
                    crus = new byte[4 + bloco.Length];
                    BitConverter.GetBytes(bloco.Length).CopyTo(crus, 0);
                    bloco.CopyTo(crus, 4);
                    using (var fs = new FileStream(caminho, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        // Append mode opens at the end; length 0 means a new or emptied file,
                        // which needs the header before its first block.
                        if (fs.Length == 0) fs.Write(MagicoIntervalos, 0, MagicoIntervalos.Length);
                        // Prefix and block go out in one Write call.
                        fs.Write(crus, 0, crus.Length);
                        // Força a escrita no disco para o último bloco não ficar só em buffer.
                        fs.Flush(true);
                    }
                }
                catch (Exception ex) { Falha("gravação do histórico falhou", ex); }
            }
        }

        // ---------------- Consultas ----------------

        private List<IntervaloHistorico> IntervalosDoPeriodo(DateTime deUtc, DateTime ateUtc)
        {
            // Collects intervals overlapping the half-open range from deUtc up to ateUtc by
            // visiting each local day file from the start day to the end day.
            var lista = new List<IntervaloHistorico>();
            DateTime primeiro = DiaLocal(deUtc);
            // One tick is taken off the end so a range ending exactly at local midnight does not
            // load the next day's file; a query from 10:00 to the following midnight reads one
            // day.
            DateTime ultimo = DiaLocal(ateUtc.AddTicks(-1));
            int dias = 0;
            // At most MaxDiasConsulta day files are visited, however wide the range.
            for (DateTime d = primeiro; d <= ultimo && dias < MaxDiasConsulta; d = d.AddDays(1), dias++)
            {
                foreach (IntervaloHistorico iv in IntervalosDoDia(d))
                {
                    // A zero or negative duration is treated as one second so such an interval
                    // still matches when its start is inside the range.
                    DateTime fim = iv.InicioUtc.AddSeconds(iv.Segundos > 0 ? iv.Segundos : 1);
                    // Overlap test: starts before the end of the range and ends after its start.
                    if (iv.InicioUtc < ateUtc && fim > deUtc) lista.Add(iv);
                }
            }
            return lista;
        }

        /// <summary>
        /// Maps a start time to a bucket, clamped to the valid range. Example: a 3600 s span in 60
        /// buckets gives 60 s each; a start 125 s after deUtc gives bucket 2, a start before deUtc
        /// gives bucket 0.
        /// </summary>
        private static int Balde(DateTime inicio, DateTime deUtc, double segundosPorBalde, int baldes)
        {
            int b = (int)((inicio - deUtc).TotalSeconds / segundosPorBalde);
            if (b < 0) b = 0;
            if (b >= baldes) b = baldes - 1;
            return b;
        }

        /// <summary>
        /// Captura no formato da tela de relatório, lida do disco: os processos
        /// do período somados por grupo, com uma série de PontosSerie baldes.
        /// </summary>
        public Captura Consultar(DateTime deUtc, DateTime ateUtc)
        {
            // Builds a Captura from disk: one entry per process identity and group with totals,
            // ports, destinations and a PontosSerie-point rate series.
            deUtc = ParaUtc(deUtc);
            ateUtc = ParaUtc(ateUtc);
            var c = new Captura();
            c.Ativo = true;
            c.Erro = "";
            c.Inicio = deUtc.ToLocalTime();
            c.Hora = ateUtc.ToLocalTime();
            // An empty or reversed range returns before reading, with the lists left as the
            // Captura defaults.
            if (ateUtc <= deUtc) return c;
            lock (trava)
            {
                try
                {
                    double segundosPorBalde = (ateUtc - deUtc).TotalSeconds / PontosSerie;
                    var pidPorId = new Dictionary<string, int>();
                    // Group index 0 is Wi-Fi, 1 Ethernet and 2 proxy clients, matching the order
                    // of the grupos array below.
                    var porGrupo = new Dictionary<string, ProcConsulta>[3];
                    for (int g = 0; g < 3; g++)
                        porGrupo[g] = new Dictionary<string, ProcConsulta>();
                    int pidProxy = 0;
                    foreach (IntervaloHistorico iv in IntervalosDoPeriodo(deUtc, ateUtc))
                    {
                        // Here the whole interval goes into the bucket of its start; Serie instead
                        // spreads it over the buckets it covers.
                        int b = Balde(iv.InicioUtc, deUtc, segundosPorBalde, PontosSerie);
                        DateTime primeiro = iv.InicioUtc.ToLocalTime();
                        DateTime ultimo = iv.InicioUtc.AddSeconds(iv.Segundos).ToLocalTime();
                        RegistroProcesso[][] grupos = { iv.Wifi, iv.Ethernet, iv.ClientesProxy };
                        for (int g = 0; g < 3; g++)
                        {
                            foreach (RegistroProcesso r in grupos[g])
                            {
                                string id = AcumuladorRegistro.Identidade(r);
                                // PID sintético e negativo, um por identidade.
                                int pid;
                                if (!pidPorId.TryGetValue(id, out pid))
                                {
                                    // Numbers run -1, -2, and so on in order of first appearance;
                                    // the same identity keeps one number across all three groups.
                                    pid = -(pidPorId.Count + 1);
                                    pidPorId[id] = pid;
                                }
                                ProcConsulta pc;
                                if (!porGrupo[g].TryGetValue(id, out pc))
                                {
                                    pc = new ProcConsulta();
                                    pc.Pid = pid;
                                    pc.Acum = new AcumuladorRegistro(r);
                                    porGrupo[g][id] = pc;
                                }
                                pc.Acum.Somar(r, true);
                                pc.Serie[b] += r.Rx + r.Tx;
                                if (primeiro < pc.Primeiro) pc.Primeiro = primeiro;
                                if (ultimo > pc.Ultimo) pc.Ultimo = ultimo;
                                // The first identity seen with the proxy flag becomes the
                                // Captura's proxy PID.
                                if (r.EhProxy && pidProxy == 0) pidProxy = pid;
                            }
                        }
                    }
                    c.PidProxy = pidProxy;
                    c.Wifi = ConverterGrupo(porGrupo[0], segundosPorBalde);
                    c.Ethernet = ConverterGrupo(porGrupo[1], segundosPorBalde);
                    c.ClientesProxy = ConverterGrupo(porGrupo[2], segundosPorBalde);
                }
                catch (Exception ex) { Falha("consulta do histórico falhou", ex); }
            }
            return c;
        }

        /// <summary>
        /// Turns the accumulated entries of one group into UsoProcesso items, with the series
        /// converted from bytes per bucket to bytes per second.
        /// </summary>
        private static UsoProcesso[] ConverterGrupo(
            Dictionary<string, ProcConsulta> grupo, double segundosPorBalde)
        {
            var itens = new List<UsoProcesso>(grupo.Count);
            foreach (ProcConsulta p in grupo.Values)
            {
                // The destination and port counts are capped while closing the accumulator.
                RegistroProcesso r = p.Acum.Fechar(MaxDestinosConsulta - 1, MaxPortasConsulta);
                var u = new UsoProcesso();
                u.Pid = p.Pid;
                var info = new InfoProcesso();
                info.Pid = p.Pid;
                info.Nome = r.Nome;
                info.Caminho = r.Caminho;
                info.Descricao = r.Descricao;
                info.Empresa = r.Empresa;
                u.Info = info;
                u.Servicos = r.Servicos;
                // Both the session and 60 fields carry the total over the queried period, and the
                // "now" rates are zero because this data is not live.
                u.RxSessao = u.Rx60 = r.Rx;
                u.TxSessao = u.Tx60 = r.Tx;
                u.RxAgora = 0;
                u.TxAgora = 0;
                float[] serie = new float[PontosSerie];
                for (int i = 0; i < PontosSerie; i++)
                    serie[i] = (float)(p.Serie[i] / segundosPorBalde);
                u.Serie = serie;
                // The MaxValue sentinel, which would mean no interval was seen, is reported as
                // MinValue.
                u.PrimeiroVisto = p.Primeiro == DateTime.MaxValue ? DateTime.MinValue : p.Primeiro;
                u.UltimoVisto = p.Ultimo;
                u.Conexoes = r.Conexoes;
                u.Ipv6 = r.Ipv6;
                u.Portas = new UsoPorta[r.Portas.Length];
                for (int i = 0; i < r.Portas.Length; i++)
                {
                    var up = new UsoPorta();
                    up.Protocolo = r.Portas[i].Tcp ? "TCP" : "UDP";
                    up.Porta = r.Portas[i].Porta;
                    up.Entrada = r.Portas[i].Entrada;
                    up.Bytes60 = up.BytesSessao = r.Portas[i].Bytes;
                    up.Conexoes = r.Portas[i].Conexoes;
                    u.Portas[i] = up;
                }
                u.Destinos = new UsoDestino[r.Destinos.Length];
                for (int i = 0; i < r.Destinos.Length; i++)
                {
                    var ud = new UsoDestino();
                    ud.Endereco = r.Destinos[i].Endereco;
                    ud.Porta = r.Destinos[i].Porta;
                    ud.Protocolo = r.Destinos[i].Tcp ? "TCP" : "UDP";
                    ud.Bytes60 = ud.BytesSessao = r.Destinos[i].Bytes;
                    ud.Dominio = r.Destinos[i].Dominio ?? "";
                    u.Destinos[i] = ud;
                }
                itens.Add(u);
            }
            // Largest total first; ties go to the higher PID, which with negative PIDs means the
            // identity seen first.
            itens.Sort(delegate(UsoProcesso x, UsoProcesso y)
            {
                int c = (y.RxSessao + y.TxSessao).CompareTo(x.RxSessao + x.TxSessao);
                if (c == 0) c = y.Pid.CompareTo(x.Pid);
                return c;
            });
            return itens.ToArray();
        }

        /// <summary>
        /// Série agregada: Rx e Tx somados por balde, separados entre Wi-Fi e
        /// Ethernet; cada intervalo é repartido entre os baldes que cobre.
        /// </summary>
        public SerieHistorico Serie(DateTime deUtc, DateTime ateUtc, int baldes)
        {
            // Builds the aggregate Wi-Fi and Ethernet series; proxy-client lists are not added to
            // it.
            deUtc = ParaUtc(deUtc);
            ateUtc = ParaUtc(ateUtc);
            // A bucket count below 1 is raised to 1 so the division below is defined.
            if (baldes < 1) baldes = 1;
            var s = new SerieHistorico();
            s.InicioUtc = deUtc;
            s.WifiRx = new double[baldes];
            s.WifiTx = new double[baldes];
            s.EthernetRx = new double[baldes];
            s.EthernetTx = new double[baldes];
            // An empty or reversed range returns zeroed arrays with SegundosPorBalde left unset.
            if (ateUtc <= deUtc) return s;
            double baldeS = (ateUtc - deUtc).TotalSeconds / baldes;
            s.SegundosPorBalde = baldeS;
            lock (trava)
            {
                try
                {
                    foreach (IntervaloHistorico iv in IntervalosDoPeriodo(deUtc, ateUtc))
                    {
                        // Offset of the interval's start from the start of the range, negative
                        // when it began earlier.
                        double desloc = (ParaUtc(iv.InicioUtc) - deUtc).TotalSeconds;
                        int primeiro;
                        int ultimo;
                        double[] fracoes;
                        if (iv.Segundos > 0)
                        {
                            // The interval is clipped to the queried range first; the clipped-off
                            // part is dropped, not moved into the edge buckets.
                            double inicioClip = Math.Max(desloc, 0);
                            double fimClip = Math.Min(desloc + iv.Segundos,
                                (ateUtc - deUtc).TotalSeconds);
                            if (fimClip <= inicioClip) continue;
                            primeiro = Math.Max(0, Math.Min(baldes - 1,
                                (int)(inicioClip / baldeS)));
                            // Ceiling minus one keeps an interval ending exactly on a bucket
                            // boundary out of the next bucket.
                            ultimo = Math.Max(primeiro, Math.Min(baldes - 1,
                                (int)Math.Ceiling(fimClip / baldeS) - 1));
                            fracoes = new double[ultimo - primeiro + 1];
                            for (int i = 0; i < fracoes.Length; i++)
                            {
                                double ib = Math.Max(inicioClip,
                                    (primeiro + i) * baldeS);
                                double fb = Math.Min(fimClip,
                                    (primeiro + i + 1) * baldeS);
                                // Each bucket gets the share of the interval's own duration that
                                // falls inside it. Example: with 60 s buckets, an interval
                                // starting at 30 s and lasting 60 s gives 0.5 to bucket 0 and 0.5
                                // to bucket 1.
                                fracoes[i] = fb > ib ? (fb - ib) / iv.Segundos : 0;
                            }
                        }
                        else
                        {
                            // A zero-second interval cannot be spread, so all its bytes go to the
                            // bucket of its start.
                            primeiro = ultimo = Balde(iv.InicioUtc, deUtc, baldeS, baldes);
                            fracoes = new double[] { 1 };
                        }
                        for (int i = 0; i < fracoes.Length; i++)
                        {
                            int b = primeiro + i;
                            foreach (RegistroProcesso r in iv.Wifi)
                            { s.WifiRx[b] += r.Rx * fracoes[i]; s.WifiTx[b] += r.Tx * fracoes[i]; }
                            foreach (RegistroProcesso r in iv.Ethernet)
                            { s.EthernetRx[b] += r.Rx * fracoes[i]; s.EthernetTx[b] += r.Tx * fracoes[i]; }
                        }
                    }
                }
                catch (Exception ex) { Falha("série do histórico falhou", ex); }
            }
            return s;
        }

        /// <summary>
        /// Série individual por processo e grupo. Nome, caminho e serviços vêm
        /// do primeiro registro encontrado; a chave é o grupo mais a
        /// identidade do processo.
        /// </summary>
        public SeriesProcessoHistorico SeriePorProcesso(
            DateTime deUtc, DateTime ateUtc, double segundosBalde)
        {
            // Builds one series per group and process identity using buckets of a fixed width in
            // seconds; bytes go whole into the bucket of the interval's start.
            deUtc = ParaUtc(deUtc);
            ateUtc = ParaUtc(ateUtc);
            var serie = new SeriesProcessoHistorico();
            serie.InicioUtc = deUtc;
            serie.SegundosPorBalde = segundosBalde;
            // Written as !(x >= 1) so NaN is rejected along with widths below one second.
            if (ateUtc <= deUtc || !(segundosBalde >= 1)) return serie;
            // Example: one hour with 300-second buckets gives 12 buckets; a range that does not
            // divide evenly gets a last bucket that is partly outside it.
            double baldesPedidos = Math.Ceiling((ateUtc - deUtc).TotalSeconds / segundosBalde);
            if (baldesPedidos > MaxBaldesSeriePorProcesso)
            {
                lock (trava)
                    ultimoErro = "série por programa pediu baldes demais";
                return serie;
            }
            int baldes = (int)baldesPedidos;
            if (baldes < 1) baldes = 1;
            serie.Baldes = baldes;
            var mapa = new Dictionary<string, SerieProcessoHistorico>();
            lock (trava)
            {
                try
                {
                    foreach (IntervaloHistorico iv in IntervalosDoPeriodo(deUtc, ateUtc))
                    {
                        int balde = Balde(iv.InicioUtc, deUtc, segundosBalde, baldes);
                        RegistroProcesso[][] grupos =
                            { iv.Wifi, iv.Ethernet, iv.ClientesProxy };
                        for (int g = 0; g < grupos.Length; g++)
                        {
                            if (grupos[g] == null) continue;
                            foreach (RegistroProcesso r in grupos[g])
                            {
                                if (r == null) continue;
                                string id = AcumuladorRegistro.Identidade(r);
                                // The group is part of the key, so the same program on Wi-Fi and
                                // on Ethernet yields two separate series.
                                string chave = g + "|" + id;
                                SerieProcessoHistorico item;
                                if (!mapa.TryGetValue(chave, out item))
                                {
                                    item = new SerieProcessoHistorico();
                                    item.Identidade = id;
                                    item.Nome = r.Nome ?? "";
                                    item.Caminho = r.Caminho ?? "";
                                    item.Servicos = r.Servicos ?? new string[0];
                                    item.Grupo = g;
                                    item.Rx = new double[baldes];
                                    item.Tx = new double[baldes];
                                    mapa[chave] = item;
                                }
                                item.Rx[balde] += r.Rx;
                                item.Tx[balde] += r.Tx;
                            }
                        }
                    }
                }
                catch (Exception ex) { Falha("série por programa do histórico falhou", ex); }
            }
            // The map is local, so copying its values after releasing the lock touches no shared
            // state.
            serie.Processos = new SerieProcessoHistorico[mapa.Count];
            mapa.Values.CopyTo(serie.Processos, 0);
            return serie;
        }

        // ---------------- Compactação e retenção ----------------

        private static List<RegistroProcesso> FundirHora(
            List<IntervaloHistorico> grupo, Func<IntervaloHistorico, RegistroProcesso[]> lista)
        {
            // Gathers one list (Wi-Fi, Ethernet or proxy clients) from every interval of the hour
            // and passes them to AgregadorHistorico.Agrupar with the hourly port and destination
            // limits.
            var todos = new List<RegistroProcesso>();
            foreach (IntervaloHistorico iv in grupo) todos.AddRange(lista(iv));
            return new List<RegistroProcesso>(AgregadorHistorico.Agrupar(
                todos, MaxPortasHora, MaxDestinosHora, true));
        }

        /// <summary>
        /// Reúne cada dia anterior a hoje em um bloco por hora (com a poda dos
        /// limites por hora); o arquivo original só é substituído depois que
        /// o temporário foi gravado por inteiro. Falha em um dia preserva o
        /// original e segue para o próximo.
        /// </summary>
        public int Compactar(DateTime agoraUtc)
        {
            // Counts the days actually rewritten.
            int feitos = 0;
            DateTime hoje = DiaLocal(agoraUtc);
            lock (trava)
            {
                foreach (KeyValuePair<string, DateTime> it in ListarArquivos(false))
                {
                    // Today and later days are skipped, since today's file still receives appends
                    // from Gravar.
                    if (it.Value >= hoje) continue;
                    string temporario = it.Key + ExtensaoTemporaria;
                    try
                    {
                        var todos = new List<IntervaloHistorico>();
                        long fim;
                        bool compactado;
                        LerBlocos(it.Key, 0, todos, out fim, out compactado);
                        // An already compacted file or one with no readable block is left as it
                        // is; the temporary file has not been created at this point.
                        if (compactado || todos.Count == 0) continue;
                        var horas = new SortedDictionary<long, List<IntervaloHistorico>>();
                        long ticksPorHora = TimeSpan.TicksPerHour;
                        foreach (IntervaloHistorico iv in todos)
                        {
                            // Hours are keyed in UTC ticks, and the SortedDictionary makes the
                            // hourly blocks be written in time order.
                            long chave = ParaUtc(iv.InicioUtc).Ticks / ticksPorHora;
                            List<IntervaloHistorico> lista;
                            if (!horas.TryGetValue(chave, out lista))
                            { lista = new List<IntervaloHistorico>(); horas[chave] = lista; }
                            lista.Add(iv);
                        }
                        using (var fs = new FileStream(temporario, FileMode.Create,
                            FileAccess.Write, FileShare.None))
                        {
                            fs.Write(MagicoCompactado, 0, MagicoCompactado.Length);
                            foreach (KeyValuePair<long, List<IntervaloHistorico>> h in horas)
                            {
                                DateTime menor = DateTime.MaxValue;
                                DateTime maior = DateTime.MinValue;
                                foreach (IntervaloHistorico iv in h.Value)
                                {
                                    DateTime inicio = ParaUtc(iv.InicioUtc);
                                    DateTime fimIv = inicio.AddSeconds(iv.Segundos);
                                    if (inicio < menor) menor = inicio;
                                    if (fimIv > maior) maior = fimIv;
                                }
                                var fundido = new IntervaloHistorico();
                                fundido.InicioUtc = menor;
                                // The merged duration spans the earliest start to the latest end,
                                // rounded up to whole seconds; a span of 9000 s is cut to 7200.
                                fundido.Segundos = (int)Math.Ceiling((maior - menor).TotalSeconds);
                                if (fundido.Segundos > SegundosPorHora * 2)
                                    fundido.Segundos = SegundosPorHora * 2;
                                fundido.Wifi = FundirHora(h.Value,
                                    delegate(IntervaloHistorico x) { return x.Wifi; }).ToArray();
                                fundido.Ethernet = FundirHora(h.Value,
                                    delegate(IntervaloHistorico x) { return x.Ethernet; }).ToArray();
                                fundido.ClientesProxy = FundirHora(h.Value,
                                    delegate(IntervaloHistorico x) { return x.ClientesProxy; }).ToArray();
                                // Each hourly block uses the same length-prefixed layout that
                                // Gravar appends, so LerBlocos reads both kinds of file.
                                byte[] bloco = CodificarBloco(fundido);
                                fs.Write(BitConverter.GetBytes(bloco.Length), 0, 4);
                                fs.Write(bloco, 0, bloco.Length);
                            }
                            // Força a escrita antes do Replace: o arquivo original é
                            // substituído logo em seguida, então o .tmp tem que estar íntegro no disco.
                            fs.Flush(true);
                        }
                        // Swaps the finished temporary file into place without keeping a backup
                        // copy.
                        File.Replace(temporario, it.Key, null);
                        // The file was rewritten, so its cache entry and preparation mark are
                        // stale and are dropped.
                        cache.Remove(Path.GetFileName(it.Key));
                        diasPreparados.Remove(it.Key);
                        feitos++;
                    }
                    catch (Exception ex)
                    {
                        Falha("compactação do histórico falhou", ex);
                        // On failure the temporary file is removed and the original day file is
                        // left untouched.
                        try { if (File.Exists(temporario)) File.Delete(temporario); }
                        catch (Exception limpeza)
                        { Falha("limpeza do temporário do histórico falhou", limpeza); }
                    }
                }
            }
            return feitos;
        }

        /// <summary>
        /// Deletes every day file and leftover .tmp file whose date in the name is strictly earlier
        /// than the limit; the cache entry and preparation mark are dropped even when the delete
        /// fails.
        /// </summary>
        private int ApagarArquivos(DateTime limite)
        {
            int feitos = 0;
            foreach (KeyValuePair<string, DateTime> it in ListarArquivos(true))
            {
                if (it.Value < limite)
                {
                    try { File.Delete(it.Key); feitos++; }
                    catch (Exception ex) { Falha("apagar arquivo do histórico falhou", ex); }
                    cache.Remove(Path.GetFileName(it.Key));
                    diasPreparados.Remove(it.Key);
                }
            }
            return feitos;
        }

        /// <summary>
        /// Apaga dias mais antigos que os dias de retenção; o dia de hoje nunca
        /// é tocado.
        /// </summary>
        public int Expurgar(int diasRetencao, DateTime agoraUtc)
        {
            // Zero or a negative retention means nothing is deleted.
            if (diasRetencao <= 0) return 0;
            // The limit is today's local date minus the retention: with 30 days, files dated
            // exactly 30 days before today are kept and older ones deleted.
            lock (trava) return ApagarArquivos(DiaLocal(agoraUtc).AddDays(-diasRetencao));
        }

        /// <summary>
        /// Apaga todos os dias (hoje inclusive); quem chama decide se usa.
        /// </summary>
        public int ApagarTudo()
        {
            lock (trava)
            {
                // DateTime.MaxValue as the limit selects every listed file, today's included.
                int feitos = ApagarArquivos(DateTime.MaxValue);
                // All caches are emptied so no deleted data is served from memory afterwards.
                cache.Clear();
                diasPreparados.Clear();
                internados.Clear();
                enderecosTexto.Clear();
                return feitos;
            }
        }

        /// <summary>
        /// Counts the day files, sums their sizes and reports the oldest and newest dates, taken
        /// from the file names as local midnight and converted to UTC; .tmp files are not counted.
        /// </summary>
        public ResumoHistorico Resumo()
        {
            var r = new ResumoHistorico();
            lock (trava)
            {
                try
                {
                    DateTime menor = DateTime.MaxValue;
                    DateTime maior = DateTime.MinValue;
                    foreach (KeyValuePair<string, DateTime> it in ListarArquivos(false))
                    {
                        r.Dias++;
                        // A file that vanishes between listing and this call throws here, and the
                        // catch records it.
                        r.BytesEmDisco += new FileInfo(it.Key).Length;
                        if (it.Value < menor) menor = it.Value;
                        if (it.Value > maior) maior = it.Value;
                    }
                    if (r.Dias > 0)
                    {
                        r.MaisAntigoUtc = DateTime.SpecifyKind(menor, DateTimeKind.Local).ToUniversalTime();
                        r.MaisRecenteUtc = DateTime.SpecifyKind(maior, DateTimeKind.Local).ToUniversalTime();
                    }
                }
                catch (Exception ex) { Falha("resumo do histórico falhou", ex); }
            }
            return r;
        }
    }
}
