using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SellaTro.Licenca
{
    /// <summary>
    /// Confere um token "v1.&lt;kid&gt;.&lt;payload&gt;.&lt;assinatura&gt;" (payload e assinatura em base64url):
    /// RSA PKCS#1 v1.5 com SHA-256 sobre "v1.&lt;kid&gt;.&lt;payload&gt;", com a chave pública do kid.
    /// Nunca lança: toda falha vira Valido = false com o motivo, na ordem de MotivoToken.
    /// </summary>
    public static class VerificadorToken
    {
        public const string Versao = "v1";
        public const int TamanhoMaximo = 4096;

        public static ResultadoToken Verificar(string token, string produto, string dev,
            IDictionary<string, byte[]> chaves)
        {
            try
            {
                // The size cap comes before Split, so a null or oversized token becomes zero parts
                // and fails as Formato.
                string[] partes = token == null || token.Length > TamanhoMaximo ? new string[0] : token.Split('.');
                byte[] payload, assinatura;
                // Empty or undecodable payload and signature parts fail here; the kid is only
                // looked up, never decoded.
                if (partes.Length != 4 || (payload = Base64Url(partes[2])) == null || (assinatura = Base64Url(partes[3])) == null)
                {
                    return Falha(MotivoToken.Formato);
                }
                if (partes[0] != Versao)
                {
                    return Falha(MotivoToken.Versao);
                }
                byte[] chave;
                if (chaves == null || !chaves.TryGetValue(partes[1], out chave) || chave == null)
                {
                    return Falha(MotivoToken.KidDesconhecido);
                }
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // A malformed key blob throws CryptographicException, which the catch reports
                    // as Assinatura.
                    rsa.ImportCspBlob(chave);
                    // The signed bytes are the first three parts exactly as received, dots
                    // included; re-encoding the payload would break the check.
                    byte[] assinado = Encoding.ASCII.GetBytes(partes[0] + "." + partes[1] + "." + partes[2]);
                    if (!rsa.VerifyData(assinado, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return Falha(MotivoToken.Assinatura);
                    }
                }
                // The JSON is parsed only after the signature holds.
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                // Exact ordinal match; a missing or non-string "prod" gives null and fails.
                if (Texto(d, "prod") != produto)
                {
                    return Falha(MotivoToken.Produto);
                }
                if (Texto(d, "dev") != dev)
                {
                    return Falha(MotivoToken.Pc);
                }
                DateTime cobertura;
                TokenAtivacao t = new TokenAtivacao
                {
                    Produto = produto,
                    Dev = dev,
                    Sufixo = Texto(d, "sufixo"),
                    Plano = Texto(d, "plano"),
                    Emitido = Numero(d, "emitido"),
                    RevalidarApos = Numero(d, "revalidar_apos"),
                    Expira = Numero(d, "expira")
                };
                // Plano may be empty but Sufixo may not; zero times also catch missing or
                // non-numeric fields.
                if (string.IsNullOrEmpty(t.Sufixo) || t.Plano == null || t.Emitido <= 0 || t.RevalidarApos <= 0 || t.Expira <= 0
                    || !DateTime.TryParseExact(Texto(d, "cobertura"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out cobertura))
                {
                    return Falha(MotivoToken.Payload);
                }
                t.CoberturaAte = cobertura;
                return new ResultadoToken
                {
                    Valido = true,
                    Motivo = MotivoToken.Nenhum,
                    Token = t
                };
            }
            catch (Exception ex)
            {
                // Only out-of-memory escapes; anything else, such as malformed JSON, becomes a
                // failure result.
                if (ex is OutOfMemoryException)
                {
                    throw;
                }
                return Falha(ex is CryptographicException ? MotivoToken.Assinatura : MotivoToken.Payload);
            }
        }

        private static ResultadoToken Falha(MotivoToken motivo)
        {
            return new ResultadoToken
            {
                Valido = false,
                Motivo = motivo
            };
        }

        private static byte[] Base64Url(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            string b = s.Replace('-', '+').Replace('_', '/');
            // Restores stripped padding: 22 chars get "==", 24 get none; length 4n+1 gets "===",
            // fails to decode and returns null.
            b += new string('=', (4 - b.Length % 4) % 4);
            try
            {
                return Convert.FromBase64String(b);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static string Texto(Dictionary<string, object> d, string chave)
        {
            object v;
            return d != null && d.TryGetValue(chave, out v) ? v as string : null;
        }

        private static long Numero(Dictionary<string, object> d, string chave)
        {
            object v;
            // JavaScriptSerializer gives int, long or decimal for JSON numbers; anything else,
            // even a string of digits, gives 0.
            if (d == null || !d.TryGetValue(chave, out v) || !(v is int || v is long || v is decimal))
            {
                return 0;
            }
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>As chaves públicas de produção, por kid. Nenhuma é conhecida por este código.</summary>
    public static class ChavesConhecidas
    {
        public static IDictionary<string, byte[]> Producao()
        {
            return new Dictionary<string, byte[]>();
        }
    }

    /// <summary>Decide o estado a partir do token e do relógio. Nunca lança.</summary>
    public static class AvaliadorLicenca
    {
        public const int DiasDeTeste = 14;
        private const long SegundosPorDia = 86400;

        public static AvaliacaoLicenca Avaliar(TokenAtivacao token, long agora, long maiorDataVista,
            long primeiraExecucao, DateTime dataCompilacao, bool revogada, bool semLicenca)
        {
            // The later of the clock and the largest time seen, so a clock set back cannot extend
            // the trial or the revalidation window.
            AvaliacaoLicenca a = new AvaliacaoLicenca { AgoraEfetivo = Math.Max(agora, maiorDataVista) };
            // Precedence: revoked, then token, then the no-license flag, then the trial.
            if (revogada)
            {
                a.Estado = EstadoLicenca.Revogada;
            }
            else if (token != null)
            {
                // A build dated after the covered date is out of coverage however recent the
                // token.
                if (dataCompilacao.Date > token.CoberturaAte.Date)
                {
                    a.Estado = EstadoLicenca.ForaDaCobertura;
                }
                else if (a.AgoraEfetivo < token.RevalidarApos)
                {
                    a.Estado = EstadoLicenca.Ativa;
                }
                else if (a.AgoraEfetivo < token.Expira)
                {
                    a.Estado = EstadoLicenca.Revalidar;
                }
                else
                {
                    a.Estado = EstadoLicenca.RevalidacaoVencida;
                }
            }
            else if (semLicenca)
            {
                a.Estado = EstadoLicenca.SemLicenca;
            }
            else
            {
                long fim = primeiraExecucao + DiasDeTeste * SegundosPorDia;
                a.Estado = a.AgoraEfetivo < fim ? EstadoLicenca.Teste : EstadoLicenca.TesteVencido;
                if (a.Estado == EstadoLicenca.Teste)
                {
                    // Rounds up: 90000 s left gives (90000 + 86399) / 86400 = 2 days; one second
                    // left still shows 1.
                    a.DiasRestantes = (int)((fim - a.AgoraEfetivo + SegundosPorDia - 1) / SegundosPorDia);
                }
            }
            // Only trial, active and revalidate allow paid functions.
            a.BloqueiaFuncaoPaga = a.Estado != EstadoLicenca.Teste && a.Estado != EstadoLicenca.Ativa && a.Estado != EstadoLicenca.Revalidar;
            return a;
        }
    }

    /// <summary>Chave "RP" + 20 letras e dígitos, mostrada como RP-XXXXX-XXXXX-XXXXX-XXXXX; o último
    /// caractere confere os outros 19 (módulo 36).</summary>
    public static class ChaveLicenca
    {
        private const string Prefixo = "RP";
        private const string Alfabeto = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const int TamanhoCorpo = 20;
        private const int TamanhoGrupo = 5;

        public static string Normalizar(string digitada)
        {
            if (digitada == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            // Dashes and whitespace are dropped anywhere; any other character outside the alphabet
            // rejects the key.
            foreach (char c in digitada.ToUpperInvariant())
            {
                if (c == '-' || char.IsWhiteSpace(c))
                {
                    continue;
                }
                if (Alfabeto.IndexOf(c) < 0)
                {
                    return null;
                }
                sb.Append(c);
            }
            string s = sb.ToString();
            if (s.Length != Prefixo.Length + TamanhoCorpo || !s.StartsWith(Prefixo, StringComparison.Ordinal))
            {
                return null;
            }
            StringBuilder forma = new StringBuilder(Prefixo);
            for (int i = 0; i < TamanhoCorpo; i += TamanhoGrupo)
            {
                forma.Append('-').Append(s, Prefixo.Length + i, TamanhoGrupo);
            }
            return forma.ToString();
        }

        public static bool VerificadorValido(string chave)
        {
            string n = Normalizar(chave);
            if (n == null)
            {
                return false;
            }
            string corpo = n.Substring(Prefixo.Length).Replace("-", "");
            int soma = 0;
            for (int i = 0; i < TamanhoCorpo - 1; i++)
            {
                // Weights 1 to 19 on alphabet positions: with 19 body characters all '1', the sum
                // is 190 and 190 % 36 = 10, so the check character is 'A'.
                soma += (i + 1) * Alfabeto.IndexOf(corpo[i]);
            }
            return corpo[TamanhoCorpo - 1] == Alfabeto[soma % Alfabeto.Length];
        }

        public static string Sufixo(string chave)
        {
            string n = Normalizar(chave);
            // The last group, check character included; empty string, not null, when the key does
            // not normalise.
            return n == null ? "" : n.Substring(n.Length - TamanhoGrupo);
        }
    }

    /// <summary>A identidade deste PC para o servidor: um hash do MachineGuid do Windows.</summary>
    public static class IdentificadorPc
    {
        private const string Sal = "SellaTro.Dev.v1|";

        public static string LerMachineGuid()
        {
            // Registry64 makes a 32-bit process read the same value as a 64-bit one, not the
            // redirected view.
            using (RegistryKey raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey chave = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                return chave == null ? null : chave.GetValue("MachineGuid") as string;
            }
        }

        public static string CalcularDev(string produto, string machineGuid)
        {
            if (string.IsNullOrEmpty(machineGuid))
            {
                return null;
            }
            using (SHA256 sha = SHA256.Create())
            {
                // Trimming and lowercasing make case and surrounding spaces of the GUID
                // irrelevant; the product is hashed in too, so each product gets its own id.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Sal + produto + "|" + machineGuid.Trim().ToLowerInvariant()));
                StringBuilder sb = new StringBuilder(32);
                for (int i = 0; i < 16; i++)
                {
                    sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }
    }

    /// <summary>O arquivo de licença: JSON protegido pela DPAPI do usuário, gravado de uma vez.</summary>
    public class ArmazemLicenca
    {
        /// <summary>
        /// Must match between Protect and Unprotect; changing it makes existing files read as
        /// corrupted.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("SellaTro.Licenca.v1");
        private readonly string _caminho;

        public ArmazemLicenca(string caminhoArquivo)
        {
            _caminho = caminhoArquivo;
        }

        public LeituraLicenca Ler()
        {
            try
            {
                ConferirPasta();
                if (!File.Exists(_caminho))
                {
                    return new LeituraLicenca();
                }
                // CurrentUser scope: a file from another user or PC fails here and is reported as
                // existing but corrupted.
                byte[] claro = ProtectedData.Unprotect(File.ReadAllBytes(_caminho), Entropia, DataProtectionScope.CurrentUser);
                DadosLicenca d = new JavaScriptSerializer().Deserialize<DadosLicenca>(Encoding.UTF8.GetString(claro));
                return new LeituraLicenca
                {
                    Existe = true,
                    Dados = d ?? new DadosLicenca(),
                    Corrompido = d == null
                };
            }
            catch (ArmazemInseguroException ex)
            {
                return new LeituraLicenca
                {
                    Existe = File.Exists(_caminho),
                    Corrompido = true,
                    Motivo = ex.Motivo
                };
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException)
                {
                    throw;
                }
                return new LeituraLicenca
                {
                    Existe = true,
                    Corrompido = true
                };
            }
        }

        public void Gravar(DadosLicenca dados)
        {
            ConferirPasta();
            string pasta = Path.GetDirectoryName(Path.GetFullPath(_caminho));
            Directory.CreateDirectory(pasta);
            byte[] protegido = ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(dados)),
                Entropia, DataProtectionScope.CurrentUser);
            // Writing a side file and swapping it in means an interrupted write leaves the
            // previous file intact.
            string tmp = _caminho + ".tmp";
            File.WriteAllBytes(tmp, protegido);
            if (File.Exists(_caminho))
            {
                // File.Replace needs an existing target, hence Move on the first write; no backup
                // is kept.
                File.Replace(tmp, _caminho, null);
            }
            else
            {
                File.Move(tmp, _caminho);
            }
        }

        // Uma pasta que é link poderia levar o arquivo para onde outro usuário escreve.
        private void ConferirPasta()
        {
            DirectoryInfo pasta = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(_caminho)));
            if (pasta.Exists && (pasta.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new ArmazemInseguroException("a pasta da licença é um link");
            }
        }
    }

    /// <summary>POST do JSON para &lt;base&gt;/&lt;rota&gt;, TLS 1.2. SELLATRO_LICENCA_URL troca a base.</summary>
    public class TransporteHttps : ITransporteLicenca
    {
        public const string UrlProducao = "https://licenca.sellatro.com.br/v1";
        public const string PaginaCompra = "https://sellatro.com.br/comprar";
        public const string VariavelUrl = "SELLATRO_LICENCA_URL";
        private const int TimeoutMs = 20000;
        private const int MaxBytesResposta = 64 * 1024;
        private readonly string _versao;

        public TransporteHttps(string versao)
        {
            _versao = versao ?? "0";
        }

        public static string Base()
        {
            string v = Environment.GetEnvironmentVariable(VariavelUrl);
            // Trailing slashes are trimmed so Base() + "/" + rota has a single slash.
            return (string.IsNullOrEmpty(v) ? UrlProducao : v).TrimEnd('/');
        }

        public RespostaHttp Enviar(string rota, string corpoJson)
        {
            // OR keeps protocols already enabled in the process and only adds TLS 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest pedido = (HttpWebRequest)WebRequest.Create(Base() + "/" + rota);
            pedido.Method = "POST";
            pedido.ContentType = "application/json; charset=utf-8";
            pedido.UserAgent = "SellaTro/" + _versao;
            pedido.Timeout = TimeoutMs;
            pedido.ReadWriteTimeout = TimeoutMs;
            byte[] corpo = Encoding.UTF8.GetBytes(corpoJson ?? "");
            pedido.ContentLength = corpo.Length;
            using (Stream s = pedido.GetRequestStream())
            {
                s.Write(corpo, 0, corpo.Length);
            }
            try
            {
                using (HttpWebResponse r = (HttpWebResponse)pedido.GetResponse())
                {
                    return Ler(r);
                }
            }
            catch (WebException ex)
            {
                // Non-2xx statuses arrive as WebException with a response, read like a success so
                // the caller sees status and body; with no response (timeout, DNS) it is rethrown.
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r == null)
                {
                    throw;
                }
                using (r)
                {
                    return Ler(r);
                }
            }
        }

        private static RespostaHttp Ler(HttpWebResponse r)
        {
            int retry;
            // Only delta-seconds is parsed; a missing header or an HTTP date leaves 0.
            int.TryParse(r.Headers["Retry-After"], NumberStyles.Integer, CultureInfo.InvariantCulture, out retry);
            MemoryStream m = new MemoryStream();
            using (Stream s = r.GetResponseStream())
            {
                byte[] buf = new byte[8192];
                int n;
                // The size is checked before each write, so the body stops below 72 KiB, possibly
                // mid-character.
                while (s != null && (n = s.Read(buf, 0, buf.Length)) > 0 && m.Length < MaxBytesResposta)
                {
                    m.Write(buf, 0, n);
                }
            }
            return new RespostaHttp
            {
                Status = (int)r.StatusCode,
                Corpo = Encoding.UTF8.GetString(m.ToArray()),
                RetryAfterSegundos = Math.Max(0, retry)
            };
        }
    }
}
