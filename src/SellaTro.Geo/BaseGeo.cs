using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Runtime.InteropServices;

namespace SellaTro.Geo
{
    // Base MMDB de cidade do DB-IP.
    // - Abertura: tamanho, magic dos metadados, node_count, record_size,
    //   ip_version, build_epoch e database_type têm validação explícita antes
    //   de uso; falhas viram InvalidDataException.
    // - Consulta: nó fora de limites, chave de localização ausente e exceções
    //   inesperadas viram null retornado, nunca uma exceção ao chamador.
    // - Dispose() libera tudo; Localizar() depois disso devolve null.
    //
    // O arquivo inteiro é mapeado (MemoryMappedViewAccessor); árvore e seção de
    // dados são lidas pelo ponteiro da view, sem carregar a base em memória gerenciada.

    public sealed class BaseGeo : IDisposable
    {
        public const string NomeArquivo = "dbip-city-lite.mmdb";

        public const int RegistroMinimoBits = 24;
        public const int TamanhoSeparador = 16;
        public const int JanelaMetadadosBytes = 128 * 1024;
        public const int CapacidadeCache = 4096;
        public const int TamanhoMaxTextoIp = 64;
        public const long EpochMaximo = 4102444800L;

        // Marcador exato da seção de metadados do MMDB: \xAB\xCD\xEFMaxMind.com
        // Está a até 128 KB de distância do fim do arquivo, então a busca varre
        // essa janela.
        private static readonly byte[] Marcador =
            { 0xAB, 0xCD, 0xEF, (byte)'M', (byte)'a', (byte)'x', (byte)'M', (byte)'i',
              (byte)'n', (byte)'d', (byte)'.', (byte)'c', (byte)'o', (byte)'m' };

        private static readonly DateTime Epoch1970 =
            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private FileStream _fs;
        private MemoryMappedFile _mmf;
        private MemoryMappedViewAccessor _acc;
        private long _nodeCount;
        private int _recordSize;
        private int _bytesNo;
        private long _tamanhoArvore;
        private long _inicioDados;
        private long _fimDados;
        private int _ipVersion;
        private IntPtr _mem;
        private long _inicioV4;
        private DateTime _dataBase;

        // Dispose() esvazia _mem sob esta trava; as consultas leem sob ela,
        // para não usar a view descartada a meio de uma consulta.
        private volatile bool _descartada;
        private readonly object _travaLeitura = new object();
        private string _tipo = "";
        private string _ultimoErro = "";
        private readonly object _trava = new object();

        // Cache LRU pequeno das últimas consultas.
        private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, LocalIp>>> _cache =
            new Dictionary<string, LinkedListNode<KeyValuePair<string, LocalIp>>>();
        private readonly LinkedList<KeyValuePair<string, LocalIp>> _ordem =
            new LinkedList<KeyValuePair<string, LocalIp>>();

        private BaseGeo()
        {
        }

        public DateTime DataBase
        {
            get { return _dataBase; }
        }

        public string Tipo
        {
            get { return _tipo; }
        }

        /// <summary>
        /// _ultimoErro is written by Localizar on any thread, so it is read under the same lock.
        /// </summary>
        public string UltimoErro
        {
            get
            {
                lock (_trava)
                {
                    return _ultimoErro;
                }
            }
        }

        /// <summary>
        /// On any failure the half-built instance is disposed, so the file handle and mapping are
        /// released before the exception reaches the caller.
        /// </summary>
        public static BaseGeo Abrir(string caminho)
        {
            if (string.IsNullOrEmpty(caminho))
            {
                throw new InvalidDataException("Caminho da base não informado.");
            }

            var b = new BaseGeo();
            try
            {
                b.Carregar(caminho);
                return b;
            }
            catch (InvalidDataException)
            {
                b.Dispose();
                throw;
            }
            catch (FormatoMmdbException ex)
            {
                b.Dispose();
                // FormatoMmdbException is internal. It is wrapped so callers only see
                // InvalidDataException, IOException or UnauthorizedAccessException.
                throw new InvalidDataException("Base de localização inválida: " + ex.Message, ex);
            }
            catch (IOException)
            {
                b.Dispose();
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                b.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                b.Dispose();
                throw new InvalidDataException("Base de localização ilegível: " + ex.GetType().Name, ex);
            }
        }

        private void Carregar(string caminho)
        {
            // 1) Abre a base, mapeia o arquivo inteiro só para leitura e escaneia
            //    a cauda pelo magic \xAB\xCD\xEFMaxMind.com.

            _fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            long tamanho = _fs.Length;
            // The minimum is marker (14) + separator (16) + 8 bytes, which is 38 bytes.
            if (tamanho < Marcador.Length + TamanhoSeparador + 8)
            {
                throw new InvalidDataException("Arquivo pequeno demais para ser uma base MMDB.");
            }

            // leaveOpen is true, so the mapping does not close _fs. Dispose() closes the stream
            // itself, after the mapping.
            _mmf = MemoryMappedFile.CreateFromFile(_fs, null, 0, MemoryMappedFileAccess.Read, null,
                HandleInheritability.None, true);
            _acc = _mmf.CreateViewAccessor(0, tamanho, MemoryMappedFileAccess.Read);
            // The view handle points at the start of the mapped region, which the OS may align
            // below the requested offset. Adding PointerOffset gives the address of file byte 0,
            // and every later pointer read assumes that base.
            _mem = new IntPtr(_acc.SafeMemoryMappedViewHandle.DangerousGetHandle().ToInt64() + _acc.PointerOffset);

            // For files under 128 KB the window is the whole file, and inicioJanela is 0.
            int janela = (int)Math.Min(JanelaMetadadosBytes, tamanho);
            long inicioJanela = tamanho - janela;

            var buf = new byte[janela];
            _acc.ReadArray(inicioJanela, buf, 0, janela);

            int posMagic = -1;
            // The scan runs backwards so that the last marker in the window wins. A copy of the
            // same bytes earlier in the file, such as inside the data section, is never taken as
            // the metadata start.
            for (int i = janela - Marcador.Length; i >= 0; i--)
            {
                if (buf[i] != Marcador[0])
                {
                    continue;
                }

                bool iguais = true;
                for (int j = 1; j < Marcador.Length; j++)
                {
                    if (buf[i + j] != Marcador[j])
                    {
                        iguais = false;
                        break;
                    }
                }

                if (iguais)
                {
                    posMagic = i;
                    break;
                }
            }

            if (posMagic < 0)
            {
                throw new InvalidDataException("Marcador de metadados MMDB não encontrado.");
            }

            long metadadosInicio = inicioJanela + posMagic;
            int metaPos = posMagic + Marcador.Length;
            // Bounds are metaPos..buf.Length, so any metadata pointer resolves relative to the
            // first byte after the marker and can never reach back into the tree or data section.
            var metaDec = new DecodificadorMmdb(buf, metaPos, buf.Length);
            long metaCursor = metaPos;
            object meta = metaDec.Decodificar(ref metaCursor);
            if (!(meta is Dictionary<string, object> m))
            {
                throw new InvalidDataException("Metadados MMDB inválidos.");
            }

            // A default of -1 fails the range checks below, so a missing key is rejected like a
            // bad value.
            long nodeCount = InteiroOu(m, "node_count", -1);
            long recordSize = InteiroOu(m, "record_size", -1);
            long ipVersion = InteiroOu(m, "ip_version", -1);
            // A missing build_epoch gives 0, so DataBase becomes 1970-01-01 UTC.
            long buildEpoch = InteiroOu(m, "build_epoch", 0);
            var tipo = m.ContainsKey("database_type") ? m["database_type"] as string : null;

            if (nodeCount <= 0 || nodeCount > uint.MaxValue)
            {
                throw new InvalidDataException("node_count inválido.");
            }

            if (recordSize != 24 && recordSize != 28 && recordSize != 32)
            {
                throw new InvalidDataException("record_size inválido.");
            }

            if (ipVersion != 4 && ipVersion != 6)
            {
                throw new InvalidDataException("ip_version inválido.");
            }

            if (buildEpoch < 0 || buildEpoch > EpochMaximo)
            {
                throw new InvalidDataException("build_epoch inválido.");
            }

            // The match is any substring "City" in any case, not one exact type name.
            if (tipo == null || tipo.IndexOf("City", StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new InvalidDataException("A base não é do tipo cidade.");
            }

            _nodeCount = nodeCount;
            _recordSize = (int)recordSize;
            // Two records share one node, so the node size is 2 × recordSize / 8 bytes: 24 → 6, 28
            // → 7, 32 → 8.
            _bytesNo = _recordSize / 4;
            _ipVersion = (int)ipVersion;
            _tipo = tipo;
            _dataBase = Epoch1970.AddSeconds(buildEpoch);
            // Tree size example: 1000 nodes with record_size 28 take 7000 bytes, the separator
            // occupies 7000..7015, and data starts at 7016.
            _tamanhoArvore = nodeCount * _bytesNo;
            _inicioDados = _tamanhoArvore + TamanhoSeparador;
            _fimDados = metadadosInicio;
            // This also rejects a node_count large enough to push the data start past the metadata
            // marker, before any node is read.
            if (_inicioDados >= _fimDados)
            {
                throw new InvalidDataException("Árvore maior que o arquivo.");
            }

            var sep = new byte[TamanhoSeparador];
            // Separador da seção de dados: 16 zeros logo após a árvore.
            _acc.ReadArray(_tamanhoArvore, sep, 0, TamanhoSeparador);

            for (int i = 0; i < TamanhoSeparador; i++)
            {
                if (sep[i] != 0)
                {
                    throw new InvalidDataException("Separador da seção de dados inválido.");
                }
            }

            // In an IPv6 tree, IPv4 addresses live under ::/96. Following the left record 96 times
            // from node 0 finds that subtree once, so each IPv4 query skips those 96 steps. If a
            // record ≥ node_count shows up earlier, the loop stops and that value is kept as is.
            long no0 = 0;
            if (_ipVersion == 6)
            {
                for (int bit = 0; bit < 96 && no0 < _nodeCount; bit++)
                {
                    no0 = LerRegistro(no0, 0);
                }
            }

            _inicioV4 = no0;
        }

        // Extrai o inteiro de um metadado (var_uint64) como long. Valores acima
        // de long.MaxValue são reportados como long.MaxValue, então o chamador
        // sempre vê valor fora do intervalo válido e rejeita via as validações de range.
        private static long InteiroOu(Dictionary<string, object> m, string chave, long padrao)
        {
            if (!m.TryGetValue(chave, out object v) || v == null)
            {
                return padrao;
            }

            if (v is ulong u)
            {
                return u <= long.MaxValue ? (long)u : long.MaxValue;
            }

            if (v is long l)
            {
                return l;
            }

            return padrao;
        }

        // Lê um registro (0 = esquerda, 1 = direita) de um nó da árvore.
        // Copia os _bytesNo do nó para o buffer e extrai o inteiro conforme
        // o record_size.
        private long LerRegistro(long no, int lado)
        {
            return LerRegistro(no, lado, new byte[8]);
        }

        /// <summary>
        /// The caller passes the buffer so a 32- or 128-step descent allocates once. The node check
        /// keeps Marshal.Copy inside the tree and out of the separator or data bytes.
        /// </summary>
        private long LerRegistro(long no, int lado, byte[] b)
        {
            if (no < 0 || no >= _nodeCount)
            {
                throw new FormatoMmdbException("nó fora da árvore");
            }

            Marshal.Copy(new IntPtr(_mem.ToInt64() + (no * _bytesNo)),
                b, 0, _bytesNo);
            // Every record size copies at least 6 bytes. b[6] and b[7] are read only in the cases
            // that copy them, because a reused buffer still holds stale bytes there.
            long b0 = b[0], b1 = b[1], b2 = b[2], b3 = b[3], b4 = b[4], b5 = b[5];
            switch (_recordSize)
            {
                case 24:
                    // 3 bytes por lado: esq = b0b1b2, dir = b3b4b5.
                    return lado == 0
                        ? (b0 << 16) + (b1 << 8) + b2
                        : (b3 << 16) + (b4 << 8) + b5;
                case 28:
                    // 7 bytes por nó. Esquerda usa o nibble alto (b3 & 0xF0) como
                    // bits 27..24; direita usa o nibble baixo (b3 & 0x0F) como bits
                    // 27..24 e b4b5b6 no resto.
                    return lado == 0
                        ? ((b3 & 0xF0) << 20) + (b0 << 16) + (b1 << 8) + b2
                        : ((b3 & 0x0F) << 24) + (b4 << 16) + (b5 << 8) + b[6];
                default:
                    // 32: 4 bytes por lado (record_size 32).
                    return lado == 0
                        ? (b0 << 24) + (b1 << 16) + (b2 << 8) + b3
                        : (b4 << 24) + (b5 << 16) + ((long)b[6] << 8) + b[7];
            }
        }

        // Localiza um IP. Retorna null se inválido, sem acerto, sem dados de
        // localização, ou a base já foi descartada.
        public LocalIp Localizar(string ip)
        {
            // Reading the volatile flag lets calls after Dispose() return without taking the read
            // lock.
            if (ip == null || _descartada)
            {
                return null;
            }

            ip = ip.Trim();
            if (ip.Length == 0 || ip.Length > TamanhoMaxTextoIp)
            {
                return null;
            }

            if (TentarCache(ip, out LocalIp cacheado))
            {
                // Callers get a new instance each time, so changing a result never alters the
                // cached entry.
                return Copiar(cacheado);
            }

            LocalIp r = null;
            try
            {
                byte[] bytes = NormalizarIp(ip);
                // Invalid or non-public addresses skip the tree, leave r null, and that null is
                // cached below.
                if (bytes != null && EnderecoPublico(bytes))
                {
                    // Consulta sob a trava de leitura: Dispose() concorre com esta
                    // leitura e a consulta não pode ler memória liberada.
                    lock (_travaLeitura)
                    {
                        // This is checked again under the lock because Dispose() may have run
                        // between the first check and taking the lock.
                        if (_descartada)
                        {
                            return null;
                        }

                        r = Consultar(bytes);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed query returns here before GuardarCache, so failures are never cached
                // and the next call tries again.
                lock (_trava)
                {
                    _ultimoErro = "Consulta falhou: " + ex.GetType().Name;
                }

                return null;
            }

            // A null result is cached as well, so repeated misses and private addresses do not
            // descend the tree again.
            GuardarCache(ip, r);
            return Copiar(r);
        }

        private bool TentarCache(string ip, out LocalIp r)
        {
            lock (_trava)
            {
                if (_cache.TryGetValue(ip, out var no))
                {
                    // A hit moves the node to the front, which keeps the tail as the eviction
                    // candidate.
                    if (!ReferenceEquals(no, _ordem.First))
                    {
                        _ordem.Remove(no);
                        _ordem.AddFirst(no);
                    }

                    r = no.Value.Value;
                    return true;
                }
            }

            r = null;
            return false;
        }

        private void GuardarCache(string ip, LocalIp r)
        {
            lock (_trava)
            {
                // Two threads can both miss in TentarCache and arrive here with the same IP. This
                // check keeps a second list node from being added for one key.
                if (_cache.ContainsKey(ip))
                {
                    return;
                }

                // At capacity, the tail of _ordem is the least recently used entry. Dictionary and
                // list lose it together so their counts stay equal.
                if (_cache.Count >= CapacidadeCache)
                {
                    LinkedListNode<KeyValuePair<string, LocalIp>> ultimo = _ordem.Last;
                    if (ultimo != null)
                    {
                        _cache.Remove(ultimo.Value.Key);
                        _ordem.RemoveLast();
                    }
                }

                var nova = new LinkedListNode<KeyValuePair<string, LocalIp>>(
                    new KeyValuePair<string, LocalIp>(ip, r));
                _ordem.AddFirst(nova);
                _cache[ip] = nova;
            }
        }

        private static LocalIp Copiar(LocalIp o)
        {
            if (o == null)
            {
                return null;
            }

            return new LocalIp
            {
                Latitude = o.Latitude,
                Longitude = o.Longitude,
                Pais = o.Pais,
                NomePais = o.NomePais,
                Cidade = o.Cidade
            };
        }

        // Desce a árvore pelos bits do IP e extrai o registro de localização.
        // Devolve null se a rede não existe, o endereço == nodeCount (não
        // achou) ou os campos de localização estão ausentes (registro parcial).
        private LocalIp Consultar(byte[] bytes)
        {
            long no;
            if (bytes.Length == 4)
            {
                // An IPv4 address in an IPv6 base starts at the ::/96 node found at load time. In
                // an IPv4 base it starts at the root.
                no = _ipVersion == 6 ? _inicioV4 : 0;
            }
            else if (_ipVersion == 6)
            {
                no = 0;
            }
            else
            {
                return null;  // IPv6 em base só IPv4
            }

            int totalBits = bytes.Length * 8;
            byte[] b = new byte[8];
            // The descent stops as soon as a record is ≥ node_count, so it takes at most 32 or 128
            // steps.
            for (int bit = 0; bit < totalBits && no < _nodeCount; bit++)
            {
                // Bits are taken most significant first. For a first byte of 0xC0, bits 0 and 1 go
                // right (1) and bit 2 goes left (0).
                int lado = (bytes[bit >> 3] >> (7 - (bit & 7))) & 1;
                no = LerRegistro(no, lado, b);
            }

            if (no == _nodeCount)
            {
                return null;  // nenhuma rede cobre
            }

            // Every bit was consumed and the value is still a node, so there is no leaf to decode.
            if (no < _nodeCount)
            {
                return null;
            }

            // Data pointer example: with node_count 1000, a record of 1100 gives ptr 100, which is
            // 84 bytes past _inicioDados once the 16-byte separator is taken off.
            long ptr = no - _nodeCount;
            if (ptr < TamanhoSeparador)
            {
                throw new FormatoMmdbException("ponteiro de dados inválido");
            }

            long dataPtr = _inicioDados + (ptr - TamanhoSeparador);
            if (dataPtr >= _fimDados)
            {
                throw new FormatoMmdbException("registro fora da seção de dados");
            }

            // A new decoder per query gives each record its own value budget and window.
            var dec = new DecodificadorMmdb(_mem, _inicioDados, _fimDados);
            long cursor = dataPtr;
            object registro = dec.Decodificar(ref cursor);
            var r = registro as Dictionary<string, object>;

            return Extrair(r);
        }

        // Extrai lat/long/ISO/nome do registro
        // (country.iso_code, country.names, city.names, location). Chave ausente
        // retorna null silenciosamente: registro parcial nunca lança.
        private static LocalIp Extrair(Dictionary<string, object> reg)
        {
            if (reg == null)
            {
                return null;
            }

            if (!(Mapa(reg, "location") is Dictionary<string, object> loc))
            {
                return null;
            }

            if (!Numero(loc, "latitude", out double lat) || !Numero(loc, "longitude", out double lon))
            {
                return null;
            }

            // The NaN and range checks turn coordinates outside ±90/±180 into a null result
            // instead of a LocalIp with unusable values.
            if (double.IsNaN(lat) || double.IsNaN(lon)
                || lat < -90 || lat > 90 || lon < -180 || lon > 180)
            {
                return null;
            }

            var r = new LocalIp
            {
                Latitude = lat,
                Longitude = lon
            };

            var country = Mapa(reg, "country");
            string nomeIngles = "";
            if (country != null)
            {
                if (country.TryGetValue("iso_code", out object iso) && iso is string isoS)
                {
                    // The code is upper-cased before it goes to RegionInfo, which is looked up by
                    // this code below.
                    r.Pais = isoS.ToUpperInvariant();
                }

                nomeIngles = Nome(Mapa(country, "names"), false);
                var nomePortugues = Nome(Mapa(country, "names"), true);
                // Country name order: pt-BR from the base, then the RegionInfo name, then the
                // English name, then the ISO code itself.
                r.NomePais = nomePortugues.Length > 0 ? nomePortugues : NomeDoPais(r.Pais, nomeIngles);
            }

            var city = Mapa(reg, "city");
            if (city != null)
            {
                r.Cidade = Nome(Mapa(city, "names"), true);
            }

            // A city without a pt-BR name falls back to the English name.
            if (r.Cidade.Length == 0 && city != null)
            {
                r.Cidade = Nome(Mapa(city, "names"), false);
            }

            return r;
        }

        // Nome do país por ISO via RegionInfo; sem ISO válido, cai no nome
        // inglês da base e, por fim, na própria sigla.
        private static string NomeDoPais(string iso, string nomeEmIngles)
        {
            if (iso.Length == 2)
            {
                try
                {
                    return new RegionInfo(iso).DisplayName;
                }
                catch (ArgumentException)
                {
                    // Código de país inválido: devolve o inglês da base abaixo.
                }
            }

            if (nomeEmIngles.Length > 0)
            {
                return nomeEmIngles;
            }

            return iso;
        }

        // Nome por idioma: somentePt lê só o português, senão só o inglês.
        private static string Nome(Dictionary<string, object> nomes, bool somentePt)
        {
            if (nomes == null)
            {
                return "";
            }

            // DB-IP: a chave de português é "pt-BR" (não "pt"); "en" é o fallback.
            if (somentePt)
            {
                return nomes.TryGetValue("pt-BR", out var v) && v is string s ? s : "";
            }

            return nomes.TryGetValue("en", out var w) && w is string t ? t : "";
        }

        private static Dictionary<string, object> Mapa(Dictionary<string, object> m, string chave)
        {
            return m != null && m.TryGetValue(chave, out var v) ? v as Dictionary<string, object> : null;
        }

        // O valor numérico pode vir do decodificador como double, long ou ulong;
        // converte os três.
        private static bool Numero(Dictionary<string, object> m, string chave, out double valor)
        {
            valor = 0;
            if (!m.TryGetValue(chave, out object v) || v == null)
            {
                return false;
            }

            if (v is double d)
            {
                valor = d;
                return true;
            }

            if (v is long l)
            {
                valor = l;
                return true;
            }

            if (v is ulong ul)
            {
                valor = ul;
                return true;
            }

            return false;
        }

        // Normaliza texto (IPv4 puro, com mapeamento ::ffff:, ou IPv6) em bytes;
        // null se inválido. IPv4-mapped IPv6 vira os 4 bytes IPv4. Texto malformado nunca lança.
        // IPv4 aceita somente forma canônica de quatro octetos decimais, 0..255,
        // sem zeros à esquerda, validada antes do IPAddress.TryParse, que aceita
        // abreviações antigas como 10.1.
        // IPv6 requer dois-pontos.
        private static byte[] NormalizarIp(string ip)
        {
            if (string.IsNullOrEmpty(ip) || ip.Length > TamanhoMaxTextoIp)
            {
                return null;
            }

            // Hex letters and ':' are allowed only when the text has a colon. A colon-free string
            // with letters is rejected before IPAddress.TryParse can read it another way.
            bool temDoisPontos = ip.IndexOf(':') >= 0;

            // Letras são válidas somente em IPv6; host, nome ou rede nunca chegam ao MMDB.
            for (int i = 0; i < ip.Length; i++)
            {
                char c = ip[i];
                bool valido = (c >= '0' && c <= '9') || c == '.' ||
                    (temDoisPontos && (c == ':' || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')));
                if (!valido)
                {
                    return null;
                }
            }

            if (!temDoisPontos)
            {
                string[] octetos = ip.Split('.');
                if (octetos.Length != 4)
                {
                    return null;
                }

                for (int i = 0; i < 4; i++)
                {
                    string o = octetos[i];
                    if (o.Length == 0 || o.Length > 3 || (o.Length > 1 && o[0] == '0'))
                    {
                        return null;
                    }
                }
            }

            if (!IPAddress.TryParse(ip, out IPAddress addr))
            {
                return null;
            }

            byte[] bytes = addr.GetAddressBytes();
            // ::ffff:a.b.c.d is reduced to 4 bytes, so it follows the IPv4 path in both the public
            // check and the tree lookup.
            if (bytes.Length == 16)
            {
                bool prefixo10 = true;
                for (int i = 0; i < 10; i++)
                {
                    if (bytes[i] != 0)
                    {
                        prefixo10 = false;
                        break;
                    }
                }

                if (prefixo10 && bytes[10] == 0xFF && bytes[11] == 0xFF)
                {
                    return new[] { bytes[12], bytes[13], bytes[14], bytes[15] };
                }
            }

            return bytes;
        }

        // Endereço roteável de internet (ignora 127/10/172.16/etc).
        // Texto inválido devolve false.
        public static bool EnderecoPublico(string ip)
        {
            byte[] b;
            try
            {
                // Any parse exception counts as a non-public address, so this overload never
                // throws.
                b = NormalizarIp(ip == null ? null : ip.Trim());
            }
            catch (Exception)
            {
                return false;
            }

            return b != null && EnderecoPublico(b);
        }

        // Classifica bytes já normalizados.
        private static bool EnderecoPublico(byte[] b)
        {
            if (b.Length == 4)
            {
                int a = b[0], c = b[1], d = b[2];
                if (a == 0) return false;                                  // "deste" 0.0.0.0/8
                if (a == 10) return false;                                 // privado
                if (a == 100 && (c & 0xC0) == 0x40) return false;          // CGNAT 100.64/10
                if (a == 127) return false;                                // loopback
                if (a == 169 && c == 254) return false;                    // link-local
                if (a == 172 && (c & 0xF0) == 0x10) return false;          // privado 172.16/12
                if (a == 192 && c == 168) return false;                    // privado 192.168/16
                if (a == 192 && c == 0 && d == 0) return false;            // IETF 192.0.0/24
                if (a == 192 && c == 0 && d == 2) return false;            // TEST-NET-1
                if ((a == 198 && (c & 0xFE) == 18)) return false;          // benchmark 198.18/15
                if (a == 198 && c == 51 && d == 100) return false;         // TEST-NET-2
                if (a == 203 && c == 0 && d == 113) return false;          // TEST-NET-3
                if (a >= 224) return false;                                // multicast/reservado
                return true;                                               // público ok
            }

            // IPv6: 16 bytes.
            if (b.Length == 16)
            {
                bool tudoZero = true;
                // Only the first 15 bytes are checked here, so the last byte can tell :: (0) from
                // ::1 (1).
                for (int i = 0; i < 15; i++)
                {
                    if (b[i] != 0)
                    {
                        tudoZero = false;
                        break;
                    }
                }

                if (tudoZero && (b[15] == 0 || b[15] == 1)) return false;  // :: e ::1
                if ((b[0] & 0xFE) == 0xFC) return false;                   // ULA fc00::/7
                if (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) return false;   // link-local fe80
                if (b[0] == 0xFF) return false;                            // multicast ff
                if (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0D && b[3] == 0xB8) return false; // documentação 2001:db8::/32
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            // The flag is set before the lock, so new calls stop at the early check instead of
            // queuing behind a query in progress.
            _descartada = true;
            // Limpa o ponteiro ANTES de descartar o acesso, sob a mesma trava
            // das consultas: uma consulta em andamento termina antes, e nenhuma
            // nova lê a view descartada.
            lock (_travaLeitura)
            {
                _mem = IntPtr.Zero;
            }

            // Each resource is released in its own try, so an exception from one still lets the
            // rest be released. Nulling the fields makes a second Dispose(), or one on a
            // half-loaded instance, do nothing.
            if (_acc != null)
            {
                try
                {
                    _acc.Dispose();
                }
                catch (Exception)
                {
                }

                _acc = null;
            }

            if (_mmf != null)
            {
                try
                {
                    _mmf.Dispose();
                }
                catch (Exception)
                {
                }

                _mmf = null;
            }

            if (_fs != null)
            {
                try
                {
                    _fs.Dispose();
                }
                catch (Exception)
                {
                }

                _fs = null;
            }

            // Cached results are dropped so no entry outlives the base. Localizar returns null
            // before it reaches the cache anyway.
            lock (_trava)
            {
                _cache.Clear();
                _ordem.Clear();
            }
        }
    }
}
