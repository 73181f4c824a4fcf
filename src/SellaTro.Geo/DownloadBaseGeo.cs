using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace SellaTro.Geo
{
    // Baixa a base DB-IP City Lite (formato MMDB) num processo em segundo plano e a deixa
    // pronta pro BaseGeo.
    //
    // Pontos de segurança:
    //   - URL montada do mês com formatação invariante; só aceita HTTPS em download.db-ip.com.
    //     Os testes locais injetam outra URL por DefinirOrigemParaTeste.
    //   - Sem redirecionamento, tamanho limitado na leitura (teto comprimido e
    //     teto descomprimido — proteção contra gzip bomb), grava num arquivo temporário e só
    //     substitui o definitivo depois de descomprimir + validar com o próprio leitor MMDB.
    //   - Nunca estoura no app principal: a thread devolve um estado (concluido/falhou) e o
    //     chamador lê.
    public sealed class DownloadBaseGeo : IDisposable
    {
        public const string EstadoParado = "parado";
        public const string EstadoBaixando = "baixando";
        public const string EstadoValidando = "validando";
        public const string EstadoConcluido = "concluido";
        public const string EstadoFalhou = "falhou";

        public const string HostDownload = "download.db-ip.com";
        public const string ModeloUrl = "https://download.db-ip.com/free/dbip-city-lite-{0}.mmdb.gz";
        public const string UserAgent = "SellaTro";
        // Teto bem folgado pra variações de tamanho da base sem confundir resposta anormal
        // (gzip bomb, página de erro) com arquivo real.
        public const long TetoComprimidoPadrao = 200L * 1024 * 1024;
        /// <summary>
        /// 600 MiB is 629,145,600 bytes, three times the compressed ceiling of 209,715,200.
        /// </summary>
        public const long TetoDescomprimidoPadrao = 600L * 1024 * 1024;
        /// <summary>
        /// Timeout covers GetResponse, and ReadWriteTimeout covers each single read of the body.
        /// </summary>
        public const int TimeoutRequisicaoMs = 30000;
        public const int EsperaEncerramentoMs = 5000;
        /// <summary>
        /// 81,920 bytes stays below the 85,000-byte large object heap threshold.
        /// </summary>
        public const int TamanhoBuffer = 81920;
        // IP consultado na base recém-baixada pra conferir que ela responde.
        public const string SondaIp = "8.8.8.8";

        private const string ArquivoGzTmp = "dbip-city-lite.mmdb.gz.tmp";
        private const string ArquivoMmdbTmp = "dbip-city-lite.mmdb.tmp";

        private readonly string _pasta;
        private readonly object _trava = new object();
        private string _estado = EstadoParado;
        private int _percentual;
        private string _erro = "";
        private Thread _thread;
        private volatile bool _cancelar;
        private string _modeloUrl = ModeloUrl;
        private bool _origemDeTeste;
        private long _tetoGz = TetoComprimidoPadrao;
        private long _tetoMmdb = TetoDescomprimidoPadrao;

        public DownloadBaseGeo(string pastaDestino)
        {
            if (string.IsNullOrEmpty(pastaDestino))
            {
                throw new ArgumentException("Pasta de destino não informada.");
            }
            _pasta = pastaDestino;
        }

        public string Estado { get { lock (_trava) { return _estado; } } }
        public int Percentual { get { lock (_trava) { return _percentual; } } }
        public string Erro { get { lock (_trava) { return _erro; } } }

        // Só pros testes locais: URL de modelo e tetos menores apontando pra cá. Com origem de
        // teste definida, o filtro de HTTPS e host deixa de ser aplicado.
        public void DefinirOrigemParaTeste(string modeloUrl, long tetoComprimido, long tetoDescomprimido)
        {
            lock (_trava)
            {
                _modeloUrl = modeloUrl;
                _origemDeTeste = true;
                // A zero or negative ceiling keeps the previous value.
                if (tetoComprimido > 0)
                {
                    _tetoGz = tetoComprimido;
                }
                if (tetoDescomprimido > 0)
                {
                    _tetoMmdb = tetoDescomprimido;
                }
            }
        }

        private void Definir(string estado, int percentual, string erro)
        {
            lock (_trava)
            {
                _estado = estado;
                _percentual = percentual;
                // A null error is stored as "", so Erro never returns null.
                _erro = erro ?? "";
            }
        }

        // Inicia o download numa thread de fundo. Se já estiver rodando, não faz nada.
        public void Iniciar(DateTime agoraUtc)
        {
            lock (_trava)
            {
                // A call while the thread is alive is ignored, even if it was cancelled and has
                // not yet stopped.
                if (_thread != null && _thread.IsAlive)
                {
                    return;
                }
                _cancelar = false;
                _estado = EstadoBaixando;
                _percentual = 0;
                _erro = "";
                _thread = new Thread(() => Executar(agoraUtc));
                _thread.IsBackground = true;
                _thread.Name = "SellaTro.DownloadBaseGeo";
                _thread.Start();
            }
        }

        public void Cancelar()
        {
            // Cancellation is cooperative. It is seen only between reads, so a blocked read can
            // last up to ReadWriteTimeout.
            _cancelar = true;
        }

        // Só pra não deixar a thread de fundo órfã quando o app fecha no meio do download.
        public void Dispose()
        {
            _cancelar = true;
            Thread t;
            lock (_trava)
            {
                t = _thread;
            }
            // Joining its own thread would only wait out the timeout. After EsperaEncerramentoMs
            // this returns even if the thread still runs, and as a background thread it does not
            // keep the process alive.
            if (t != null && t.IsAlive && !ReferenceEquals(t, Thread.CurrentThread))
            {
                t.Join(EsperaEncerramentoMs);
            }
        }

        private void Executar(DateTime agoraUtc)
        {
            string gzTmp = Path.Combine(_pasta, ArquivoGzTmp);
            string mmdbTmp = Path.Combine(_pasta, ArquivoMmdbTmp);
            string mmdbFinal = Path.Combine(_pasta, "dbip-city-lite.mmdb");
            try
            {
                Directory.CreateDirectory(_pasta);
                // Fixed temp names let each run clear files left by an interrupted earlier run.
                ApagarSilencioso(gzTmp);
                ApagarSilencioso(mmdbTmp);
                try
                {
                    // The |= adds TLS 1.2 to the process-wide setting without removing protocols
                    // already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                catch (NotSupportedException)
                {
                    // Ambiente sem suporte a TLS 1.2: segue com o que o sistema oferecer.
                }

                // Only the year and month reach the URL, so the day is dropped and the previous
                // month is computed from the first of the month.
                DateTime mes = new DateTime(agoraUtc.Year, agoraUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                bool baixou = BaixarMes(mes, gzTmp);
                if (!baixou)
                {
                    // Base do mês ainda não publicada: tenta a do mês anterior.
                    baixou = BaixarMes(mes.AddMonths(-1), gzTmp);
                }
                if (!baixou)
                {
                    throw new FalhaDownload("Base do mês não encontrada no servidor.");
                }
                Definir(EstadoValidando, 100, "");

                Descomprimir(gzTmp, mmdbTmp);
                // The .gz is removed before validation to free disk space. The finally block
                // repeats this in case of failure.
                ApagarSilencioso(gzTmp);

                Validar(mmdbTmp);
                // This is reached only after Validar returned. Any earlier exception leaves the
                // installed base untouched.
                Instalar(mmdbTmp, mmdbFinal);
                Definir(EstadoConcluido, 100, "");
            }
            catch (CanceladoException)
            {
                // Cancellation ends in "parado", not "falhou", and shows no error text.
                Definir(EstadoParado, 0, "");
            }
            catch (FalhaDownload f)
            {
                Definir(EstadoFalhou, 0, f.Message);
            }
            catch (WebException)
            {
                Definir(EstadoFalhou, 0, "Falha de rede ao baixar a base.");
            }
            catch (InvalidDataException)
            {
                Definir(EstadoFalhou, 0, "Arquivo baixado inválido.");
            }
            catch (IOException)
            {
                Definir(EstadoFalhou, 0, "Falha ao gravar a base no disco.");
            }
            catch (UnauthorizedAccessException)
            {
                Definir(EstadoFalhou, 0, "Sem permissão para gravar a base.");
            }
            catch (Exception x)
            {
                // Only the type name is shown, so no exception message, which for IO errors can
                // hold full paths, reaches the screen.
                Definir(EstadoFalhou, 0, "Erro inesperado: " + x.GetType().Name);
            }
            finally
            {
                // This runs on every outcome. After Instalar, mmdbTmp has already been moved, so
                // only leftovers are removed.
                ApagarSilencioso(gzTmp);
                ApagarSilencioso(mmdbTmp);
            }
        }

        private static void ApagarSilencioso(string caminho)
        {
            try
            {
                if (File.Exists(caminho))
                {
                    File.Delete(caminho);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // URL de um mês (formatação invariante). Em produção, exige HTTPS + download.db-ip.com
        // — nada do que vier de fora constrói a URL sem passar por aqui.
        private string MontarUrl(DateTime mes)
        {
            string modelo;
            bool origemDeTeste;
            lock (_trava)
            {
                modelo = _modeloUrl;
                origemDeTeste = _origemDeTeste;
            }
            // With invariant culture, {0} always becomes a four-digit year, a hyphen and a
            // two-digit month, whatever the thread's culture or calendar.
            string url = string.Format(CultureInfo.InvariantCulture, modelo, mes.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                throw new FalhaDownload("Endereço de download inválido.");
            }
            if (!origemDeTeste)
            {
                if (uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, HostDownload, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FalhaDownload("Origem de download não permitida.");
                }
            }
            return url;
        }

        // Pede a base de um mês. false = não publicado ainda (404 no servidor); true = gravou em gzTmp.
        private bool BaixarMes(DateTime mes, string gzTmp)
        {
            // O teto vale tanto pro Content-Length anunciado quanto pros bytes realmente lidos.
            long tetoGz;
            lock (_trava)
            {
                tetoGz = _tetoGz;
            }
            string url = MontarUrl(mes);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = UserAgent;
            // A redirect could lead to a host that MontarUrl never checked. With this off, a 3xx
            // comes back as a normal response and is refused below.
            req.AllowAutoRedirect = false;
            req.Timeout = TimeoutRequisicaoMs;
            req.ReadWriteTimeout = TimeoutRequisicaoMs;
            req.Proxy = WebRequest.DefaultWebProxy;

            HttpWebResponse resp = null;
            try
            {
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException e)
                {
                    HttpWebResponse r = e.Response as HttpWebResponse;
                    if (r != null)
                    {
                        HttpStatusCode code = r.StatusCode;
                        // The error response is closed here so its connection is released before
                        // returning or throwing.
                        r.Close();
                        // A 404 means the month is not published yet. Returning false lets
                        // Executar fall back to the previous month instead of failing.
                        if (code == HttpStatusCode.NotFound)
                        {
                            return false;
                        }
                        throw new FalhaDownload("O servidor recusou o download (HTTP " + (int)code + ").");
                    }
                    // A failure with no HTTP response, such as DNS or a timeout, keeps its
                    // WebException and shows as a network failure.
                    throw;
                }

                // This also turns away other 2xx codes, whose body is not known to be the base.
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    int codigo = (int)resp.StatusCode;
                    if (codigo >= 300 && codigo < 400)
                    {
                        throw new FalhaDownload("Redirecionamento recusado.");
                    }
                    throw new FalhaDownload("Resposta inesperada do servidor (HTTP " + codigo + ").");
                }

                long tamanho = resp.ContentLength; // -1 se desconhecido (chunked)

                // An unknown length (-1) never trips this, so the per-read check below is the only
                // limit for chunked replies.
                if (tamanho > tetoGz)
                {
                    throw new FalhaDownload("Arquivo maior que o limite permitido.");
                }

                using (Stream entrada = resp.GetResponseStream())
                using (FileStream saida = new FileStream(gzTmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[TamanhoBuffer];
                    long lido = 0;
                    int n;
                    while ((n = entrada.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checking before the write means a buffer read after cancellation never
                        // reaches disk.
                        if (_cancelar)
                        {
                            throw new CanceladoException();
                        }
                        lido += n;
                        if (lido > tetoGz)
                        {
                            throw new FalhaDownload("Arquivo maior que o limite permitido.");
                        }
                        saida.Write(buffer, 0, n);
                        if (tamanho > 0)
                        {
                            // For example, 41,943,040 of 83,886,080 bytes gives 50. This is
                            // skipped for length -1 or 0, which also avoids dividing by zero.
                            Definir(EstadoBaixando, (int)Math.Min(100, lido * 100 / tamanho), "");
                        }
                    }
                    if (_cancelar)
                    {
                        throw new CanceladoException();
                    }
                    // Completeness can only be checked when the server announced a length.
                    if (tamanho > 0 && lido != tamanho)
                    {
                        throw new FalhaDownload("Download incompleto.");
                    }
                }
                return true;
            }
            finally
            {
                if (resp != null)
                {
                    resp.Close();
                }
            }
        }

        private void Descomprimir(string gzTmp, string mmdbTmp)
        {
            long tetoMmdb;
            lock (_trava)
            {
                tetoMmdb = _tetoMmdb;
            }
            using (FileStream entrada = new FileStream(gzTmp, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (GZipStream gz = new GZipStream(entrada, CompressionMode.Decompress))
            using (FileStream saida = new FileStream(mmdbTmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[TamanhoBuffer];
                long total = 0;
                int n;
                while ((n = gz.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (_cancelar)
                    {
                        throw new CanceladoException();
                    }
                    total += n;
                    // Decompressed bytes are counted as they arrive, so a gzip bomb stops at
                    // tetoMmdb instead of filling the disk.
                    if (total > tetoMmdb)
                    {
                        throw new FalhaDownload("Arquivo descomprimido maior que o limite permitido.");
                    }
                    saida.Write(buffer, 0, n);
                }
            }
            if (_cancelar)
            {
                throw new CanceladoException();
            }
        }

        private void Validar(string mmdbTmp)
        {
            // O próprio leitor critica o arquivo; uma consulta de teste sem erro é o sinal
            // de "parece MMDB válido".
            using (BaseGeo b = BaseGeo.Abrir(mmdbTmp))
            {
                b.Localizar(SondaIp);
                // A non-empty UltimoErro after the probe counts as an invalid file.
                if (b.UltimoErro.Length > 0)
                {
                    throw new InvalidDataException("Consulta de sanidade falhou.");
                }
            }
            if (_cancelar)
            {
                throw new CanceladoException();
            }
        }

        private static void Instalar(string mmdbTmp, string destino)
        {
            // Nunca deixa janela onde o arquivo definitivo some sem outro pra ocupar o lugar.
            if (File.Exists(destino))
            {
                // Both paths are in _pasta, so File.Replace can swap them on the same volume.
                File.Replace(mmdbTmp, destino, null);
            }
            else
            {
                File.Move(mmdbTmp, destino);
            }
        }

        // Falha esperada e segura de mostrar: mensagem só com texto nosso, nada de caminho
        // completo do disco na tela.
        private sealed class FalhaDownload : Exception
        {
            public FalhaDownload(string mensagem) : base(mensagem)
            {
            }
        }

        private sealed class CanceladoException : Exception
        {
        }
    }
}
