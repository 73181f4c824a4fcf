/*
 * Talks to a license server through the injected transport to activate a key, revalidate this
 * machine's token or release it, and turns every HTTP answer into a ResultadoLicenca instead of
 * letting exceptions escape, except out-of-memory and stack overflow. Every stored change goes
 * through Atualizar, which reads the store under one static lock, applies a change, stamps the
 * first run and the highest time seen, and writes the data back. ObterSituacao and
 * PrecisaRevalidar read the same store to report state without any network. Tokens are checked
 * against the product, this machine's DEV and the key table, both when loaded from disk and before
 * a received token is stored. On revalidation, a negative server answer takes effect only when a
 * second one arrives at least the minimum interval after the first.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SellaTro.Licenca
{
    /// <summary>Ativa, revalida e libera a licença junto ao servidor, aplica as respostas e informa
    /// o estado.</summary>
    public class ClienteLicenca
    {
        /// <summary>O produto, soletrado como o servidor espera.</summary>
        public const string Produto = "sellatro";

        /// <summary>O intervalo mínimo entre duas tentativas de revalidação.</summary>
        public const int IntervaloMinimoRevalidacaoSegundos = 21600;

        /// <summary>O tamanho que uma mensagem recebida pode ter. Tudo que passar é cortado.</summary>
        public const int MaxCaracteresMensagem = 400;

        /// <summary>
        /// Route names are passed unchanged to ITransporteLicenca.Enviar and also appear in
        /// transport failure logs.
        /// </summary>
        private const string RotaAtivacao = "ativacoes";
        private const string RotaRevalidacao = "ativacoes/revalidacao";
        private const string RotaLiberacao = "ativacoes/liberacao";

        private readonly ITransporteLicenca _transporte;
        private readonly ArmazemLicenca _armazem;
        /// <summary>
        /// Key table handed to VerificadorToken.Verificar on every token check; the constructor
        /// only rejects null, so an empty table is accepted as it is.
        /// </summary>
        private readonly IDictionary<string, byte[]> _chaves;
        private readonly string _versao;
        /// <summary>
        /// Called again on every verification, with no caching; TentarDev turns an exception or a
        /// null or empty result into "PC not identified".
        /// </summary>
        private readonly Func<string> _obterDev;
        /// <summary>
        /// Seconds since the Unix epoch; all comparisons with MaiorDataVista, NegativaEm and
        /// RevalidarApos use this clock.
        /// </summary>
        private readonly Func<long> _relogio;
        private readonly Action<string> _log;

        /// <summary>
        /// Cria o cliente. Todas as dependências entram por aqui; sem relógio, vale o horário do sistema.
        /// </summary>
        public ClienteLicenca(ITransporteLicenca transporte, ArmazemLicenca armazem,
            IDictionary<string, byte[]> chaves, string versao, Func<string> obterDev,
            Func<long> relogio, Action<string> log)
        {
            // Only these four dependencies are required; versao, relogio and log may be null and
            // get a default or are skipped below.
            if (transporte == null)
            {
                throw new ArgumentNullException("transporte");
            }
            if (armazem == null)
            {
                throw new ArgumentNullException("armazem");
            }
            if (chaves == null)
            {
                throw new ArgumentNullException("chaves");
            }
            if (obterDev == null)
            {
                throw new ArgumentNullException("obterDev");
            }
            _transporte = transporte;
            _armazem = armazem;
            _chaves = chaves;
            // A null version is sent as "0" in the activation body.
            _versao = versao ?? "0";
            _obterDev = obterDev;
            // A null clock falls back to AgoraUnix, which is what CriarProducao relies on by
            // passing null.
            _relogio = relogio ?? AgoraUnix;
            _log = log;
        }

        /// <summary>Monta o cliente de produção: rede, arquivo, chaves conhecidas e o DEV desta máquina.</summary>
        public static ClienteLicenca CriarProducao(string versao, string caminhoArquivo,
            Action<string> log)
        {
            // The DEV lambda recomputes the identifier from the product name and the machine GUID
            // each time it is called.
            return new ClienteLicenca(
                new TransporteHttps(versao),
                new ArmazemLicenca(caminhoArquivo),
                ChavesConhecidas.Producao(),
                versao,
                () => IdentificadorPc.CalcularDev(Produto, IdentificadorPc.LerMachineGuid()),
                null,
                log);
        }

        /// <summary>O horário de agora em segundos desde 1970, em UTC.</summary>
        public static long AgoraUnix()
        {
            // The cast truncates fractional seconds, so 1.9 s after the epoch gives 1.
            return (long)(DateTime.UtcNow - EpocaUnix).TotalSeconds;
        }

        /// <summary>
        /// Diz em que estado a app está, a partir do que está guardado (ou da falta dele) e do relógio.
        /// Não fala com o servidor.
        /// </summary>
        public SituacaoLicenca ObterSituacao(DateTime dataCompilacao)
        {
            // The clock is read once, before taking the lock, so the whole evaluation in this call
            // uses the same instant.
            long agora = _relogio();
            // Trava is static, so every ClienteLicenca in the process shares it, even instances
            // with different stores.
            lock (Trava)
            {
                LeituraLicenca leitura = _armazem.Ler();
                // An unreadable or refused store is evaluated as no token and no license, and
                // nothing is written, so the file stays as it is until a new activation replaces
                // it.
                if (leitura.Corrompido)
                {
                    Log(leitura.Motivo == null
                        ? "estado: arquivo de licença ilegível"
                        : "estado: armazenamento de licença recusado (" + leitura.Motivo + ")");
                    // Arguments are: no token, zero highest and first-run times, not revoked, no
                    // license, and the unreadable flag is set on the result.
                    AvaliacaoLicenca caida = AvaliadorLicenca.Avaliar(null, agora, 0, 0,
                        dataCompilacao, false, true);
                    return Montar(caida, null, null,
                        "O arquivo de licença deste computador está ilegível. Ative de novo com a chave.", true);
                }

                DadosLicenca dados = leitura.Dados;
                string aviso = null;
                bool semLicenca = dados.SemLicenca;
                TokenAtivacao token = null;
                if (dados.Token != null)
                {
                    // Verificar re-derives the DEV, so a token for another machine, or one signed
                    // with a key missing from _chaves, fails here.
                    ResultadoToken verificado = Verificar(dados.Token);
                    if (verificado.Valido)
                    {
                        token = verificado.Token;
                    }
                    else
                    {
                        // A rejected token only counts as no license for this evaluation; the
                        // stored token itself is not erased.
                        semLicenca = true;
                        aviso = "A licença guardada neste computador não foi reconhecida. Ative de novo com a chave.";
                        Log("estado: token guardado recusado (" + verificado.Motivo + ")");
                    }
                }

                // On the first run the current time becomes the trial start.
                long primeira = dados.PrimeiraExecucao > 0 ? dados.PrimeiraExecucao : agora;
                AvaliacaoLicenca avaliada = AvaliadorLicenca.Avaliar(
                    token, agora, dados.MaiorDataVista, primeira, dataCompilacao,
                    dados.Revogada, semLicenca);

                // Writes only when the file is new, has no first run, or the effective time
                // differs from the stored one; with stored MaiorDataVista 1000 and AgoraEfetivo
                // 1000 nothing is written.
                if (!leitura.Existe || dados.PrimeiraExecucao <= 0 || avaliada.AgoraEfetivo != dados.MaiorDataVista)
                {
                    dados.PrimeiraExecucao = primeira;
                    dados.MaiorDataVista = avaliada.AgoraEfetivo;
                    try
                    {
                        _armazem.Gravar(dados);
                    }
                    catch (Exception ex)
                    {
                        // A write failure is logged and the computed state is still returned; only
                        // OutOfMemoryException propagates.
                        if (ex is OutOfMemoryException)
                        {
                            throw;
                        }
                        Log("estado: não gravou a licença (" + ex.GetType().Name + ")");
                    }
                }

                return Montar(avaliada, token, dados, aviso, false);
            }
        }

        /// <summary>
        /// Token fields are filled only when a verified token exists; PrecisaRevalidar stays false
        /// when the data is absent or marked revoked.
        /// </summary>
        private static SituacaoLicenca Montar(AvaliacaoLicenca a, TokenAtivacao token,
            DadosLicenca d, string aviso, bool ilegivel)
        {
            SituacaoLicenca s = new SituacaoLicenca
            {
                Estado = a.Estado,
                DiasRestantes = a.DiasRestantes,
                BloqueiaFuncaoPaga = a.BloqueiaFuncaoPaga,
                AgoraEfetivo = a.AgoraEfetivo,
                ArquivoIlegivel = ilegivel,
                Mensagem = aviso ?? MensagemDoEstado(a.Estado)
            };
            if (token != null)
            {
                s.Sufixo = token.Sufixo;
                s.Plano = token.Plano;
                s.ValidadoEm = token.Emitido;
                s.CoberturaAte = token.CoberturaAte.ToString("yyyy-MM-dd");
                // Compares the effective time from the evaluation, not the raw clock, with the
                // token's revalidation time.
                s.PrecisaRevalidar = d != null && !d.Revogada && a.AgoraEfetivo >= token.RevalidarApos;
            }
            return s;
        }

        /// <summary>
        /// The default branch covers SemLicenca and any other value.
        /// </summary>
        private static string MensagemDoEstado(EstadoLicenca e)
        {
            switch (e)
            {
                case EstadoLicenca.Teste:
                    return "Período de teste.";
                case EstadoLicenca.TesteVencido:
                    return "O período de teste terminou. Ative com a chave de licença.";
                case EstadoLicenca.Ativa:
                    return "Licença ativa.";
                case EstadoLicenca.Revalidar:
                    return "A licença precisa ser revalidada pela internet.";
                case EstadoLicenca.RevalidacaoVencida:
                    return "A licença não foi revalidada a tempo. Conecte-se à internet para revalidar.";
                case EstadoLicenca.ForaDaCobertura:
                    return "Esta versão foi publicada depois do fim da cobertura da licença.";
                case EstadoLicenca.Revogada:
                    return MsgRevogada;
                default:
                    return MsgSemToken;
            }
        }

        /// <summary>
        /// Diz se já venceu a hora de falar com o servidor. Confere o token, o DEV e a assinatura,
        /// para que um resíduo de arquivo não peça rede à toa. Não fala com o servidor.
        /// </summary>
        public bool PrecisaRevalidar(long agora)
        {
            lock (Trava)
            {
                LeituraLicenca leitura = _armazem.Ler();
                // A corrupt store, no token or the revoked flag answer false with no verification
                // and no network.
                if (leitura.Corrompido || leitura.Dados.Token == null || leitura.Dados.Revogada)
                {
                    return false;
                }
                ResultadoToken verificado = Verificar(leitura.Dados.Token);
                // Taking the larger time keeps a clock set back from postponing revalidation:
                // agora 500, MaiorDataVista 900, RevalidarApos 800 gives 900 >= 800, so true.
                return verificado.Valido
                    && Math.Max(agora, leitura.Dados.MaiorDataVista) >= verificado.Token.RevalidarApos;
            }
        }

        /// <summary>O que a app chama em segundo plano: só revalida se já venceu a hora.</summary>
        public ResultadoLicenca RevalidarSeNecessario(long agora, long ultimaTentativa)
        {
            // PrecisaRevalidar takes and releases the lock; Revalidar reads the store again, so
            // the data may change between the two reads.
            if (!PrecisaRevalidar(agora))
            {
                return Res(TipoResultadoLicenca.Dispensada, "NAO_NECESSARIA", null, 0);
            }
            // A last attempt of zero or less means none; a clock earlier than the last attempt
            // skips the throttle. With last 10000: now 20000 gives 10000 < 21600, dispensed; now
            // 31600 proceeds.
            if (ultimaTentativa > 0 && agora >= ultimaTentativa
                && agora - ultimaTentativa < IntervaloMinimoRevalidacaoSegundos)
            {
                return Res(TipoResultadoLicenca.Dispensada, "INTERVALO_MINIMO", null, 0);
            }
            return Revalidar();
        }

        /// <summary>Troca uma chave por um token neste computador. Guarda o token só quando ele confere.</summary>
        public ResultadoLicenca Ativar(string chaveDigitada)
        {
            try
            {
                // A key that fails normalization or its check digits is refused locally and no
                // request is sent.
                string chave = ChaveLicenca.Normalizar(chaveDigitada);
                if (chave == null || !ChaveLicenca.VerificadorValido(chave))
                {
                    return Res(TipoResultadoLicenca.ChaveRecusada, "CHAVE_MALFORMADA",
                        MsgChaveMalformada, 0);
                }
                // Only the key's suffix goes to the log.
                Log("ativar: chave final " + ChaveLicenca.Sufixo(chave));

                string dev;
                if (!TentarDev(out dev))
                {
                    return Temporaria("PC_NAO_IDENTIFICADO");
                }

                string corpo = Json(new Dictionary<string, object>
                {
                    { "prod", Produto },
                    { "chave", chave },
                    { "dev", dev },
                    { "versao", _versao }
                });
                RespostaHttp resposta = Enviar(RotaAtivacao, corpo);
                if (resposta == null)
                {
                    return Temporaria("SEM_RESPOSTA");
                }
                Log("ativar: HTTP " + resposta.Status);

                // A 200 is handed to AceitarToken, which verifies the token before anything is
                // stored.
                if (resposta.Status == 200)
                {
                    return AceitarToken(resposta, dev);
                }

                string codigo;
                string mensagem;
                LerErro(resposta, out codigo, out mensagem);
                // On revocation the revoked flag is written only when no valid token is stored; a
                // working token on disk is kept, yet the Revogada result is still returned.
                if (resposta.Status == 403 && codigo == "LICENCA_REVOGADA")
                {
                    LeituraLicenca leitura = _armazem.Ler();
                    bool tokenBom = leitura.Dados.Token != null && !leitura.Corrompido
                        && Verificar(leitura.Dados.Token).Valido;
                    if (!tokenBom)
                    {
                        // Here the effect is applied at once, unlike in Revalidar, where the same
                        // answer goes through ConfirmarNegativa.
                        bool gravou = Atualizar(d =>
                        {
                            d.Token = null;
                            d.Revogada = true;
                            d.SemLicenca = false;
                        });
                        if (!gravou)
                        {
                            return Gravacao();
                        }
                    }
                    return Res(TipoResultadoLicenca.Revogada, codigo,
                        Texto(mensagem, MsgRevogada), 0);
                }
                if (resposta.Status == 403 && codigo == "CHAVE_INVALIDA")
                {
                    return Res(TipoResultadoLicenca.ChaveRecusada, codigo,
                        Texto(mensagem, MsgChaveInvalida), 0);
                }
                if (resposta.Status == 400 && codigo == "CHAVE_MALFORMADA")
                {
                    return Res(TipoResultadoLicenca.ChaveRecusada, codigo,
                        Texto(mensagem, MsgChaveMalformada), 0);
                }
                if (resposta.Status == 409 && codigo == "LIMITE_DE_PCS")
                {
                    return Res(TipoResultadoLicenca.LimiteDePcs, codigo,
                        Texto(mensagem, MsgLimitePcs), 0);
                }
                // For 429 the Retry-After seconds from the response are passed on to the caller.
                if (resposta.Status == 429)
                {
                    return Res(TipoResultadoLicenca.MuitasTentativas, codigo ?? "MUITAS_TENTATIVAS",
                        Texto(mensagem, MsgMuitas), resposta.RetryAfterSegundos);
                }
                // Any other status, or a known status with an unrecognized code, becomes a
                // temporary failure and nothing stored changes.
                return Temporaria(codigo ?? ("HTTP_" + resposta.Status));
            }
            catch (Exception ex)
            {
                // Inesperado rethrows out-of-memory and stack overflow and turns anything else
                // into ERRO_INESPERADO.
                return Inesperado("ativar", ex);
            }
        }

        /// <summary>Pede um token novo deste computador ao servidor.</summary>
        public ResultadoLicenca Revalidar()
        {
            try
            {
                string token;
                string dev;
                // A non-null result means there is no usable stored token or no DEV; null means
                // both outs are set and the request can go ahead.
                ResultadoLicenca preparo = PrepararComToken(out token, out dev);
                if (preparo != null)
                {
                    return preparo;
                }

                // Only the stored token goes in the body, with no key and no DEV.
                string corpo = Json(new Dictionary<string, object> { { "token", token } });
                RespostaHttp resposta = Enviar(RotaRevalidacao, corpo);
                if (resposta == null)
                {
                    return Temporaria("SEM_RESPOSTA");
                }
                Log("revalidar: HTTP " + resposta.Status);

                if (resposta.Status == 200)
                {
                    return AceitarToken(resposta, dev);
                }

                string codigo;
                string mensagem;
                LerErro(resposta, out codigo, out mensagem);
                // Revoked, removed and invalid-token answers all pass through ConfirmarNegativa,
                // so one negative answer alone changes nothing stored.
                if (resposta.Status == 403 && codigo == "LICENCA_REVOGADA")
                {
                    return ConfirmarNegativa(codigo, d =>
                    {
                        d.Token = null;
                        d.Revogada = true;
                        d.SemLicenca = false;
                    }, Res(TipoResultadoLicenca.Revogada, codigo, Texto(mensagem, MsgRevogada), 0));
                }
                if (resposta.Status == 410 && codigo == "ATIVACAO_REMOVIDA")
                {
                    // SemToken sets the no-license flag and clears revoked, while the revoked
                    // effect above does the opposite.
                    return ConfirmarNegativa(codigo, SemToken, Res(TipoResultadoLicenca.Removida, codigo,
                        Texto(mensagem, MsgRemovida), 0));
                }
                if (resposta.Status == 401 && codigo == "TOKEN_INVALIDO")
                {
                    return ConfirmarNegativa(codigo, SemToken, Res(TipoResultadoLicenca.TokenRecusado, codigo,
                        Texto(mensagem, MsgTokenRecusado), 0));
                }
                if (resposta.Status == 429)
                {
                    return Res(TipoResultadoLicenca.MuitasTentativas, codigo ?? "MUITAS_TENTATIVAS",
                        Texto(mensagem, MsgMuitas), resposta.RetryAfterSegundos);
                }
                return Temporaria(codigo ?? ("HTTP_" + resposta.Status));
            }
            catch (Exception ex)
            {
                return Inesperado("revalidar", ex);
            }
        }

        /// <summary>
        /// Uma negativa não vale sozinha: a primeira apenas é anotada, e o efeito só é aplicado quando
        /// outra chega pelo menos seis horas depois, contadas pelo maior horário que esta máquina
        /// conhece. Um token aceito nesse meio tempo limpa a anotação.
        /// </summary>
        private ResultadoLicenca ConfirmarNegativa(string codigo, Action<DadosLicenca> efeito,
            ResultadoLicenca aplicada)
        {
            // The lambda runs synchronously inside Atualizar under the lock, so aplicou is set
            // before it is tested below.
            bool aplicou = false;
            bool gravou = Atualizar(d =>
            {
                // The effective time is the larger of the clock and the stored highest time, so
                // setting the clock back cannot shorten the wait.
                long agoraEfetivo = Math.Max(_relogio(), d.MaiorDataVista);
                // The first negative only records its time and code. The second one's code is not
                // compared with the first: with a first at 1000, another at 10000 keeps waiting
                // (9000 < 21600), and one at 22600 applies its own effect and clears the record.
                if (d.NegativaEm <= 0)
                {
                    d.NegativaEm = agoraEfetivo;
                    d.NegativaCodigo = codigo;
                    return;
                }
                if (agoraEfetivo - d.NegativaEm >= IntervaloMinimoRevalidacaoSegundos)
                {
                    efeito(d);
                    d.NegativaEm = 0;
                    d.NegativaCodigo = null;
                    aplicou = true;
                }
            });
            // Even when the answer is only recorded, Atualizar writes the file, so a write failure
            // is reported as Gravacao.
            if (!gravou)
            {
                return Gravacao();
            }
            if (aplicou)
            {
                return aplicada;
            }
            Log("revalidar: resposta negativa (" + codigo + ") aguardando confirmação");
            // A pending negative is reported as a temporary failure, whose message says nothing
            // was changed.
            return Temporaria("NEGATIVA_A_CONFIRMAR");
        }

        /// <summary>Libera esta máquina na licença. O computador fica livre para outra ativação.</summary>
        public ResultadoLicenca Liberar()
        {
            try
            {
                string token;
                string dev;
                ResultadoLicenca preparo = PrepararComToken(out token, out dev);
                if (preparo != null)
                {
                    return preparo;
                }

                string corpo = Json(new Dictionary<string, object> { { "token", token } });
                RespostaHttp resposta = Enviar(RotaLiberacao, corpo);
                if (resposta == null)
                {
                    return Temporaria("SEM_RESPOSTA");
                }
                Log("liberar: HTTP " + resposta.Status);

                // 204 is success; the local token is dropped only after the server has confirmed
                // the release.
                if (resposta.Status == 204)
                {
                    bool gravou = Atualizar(SemToken);
                    if (!gravou)
                    {
                        return Gravacao();
                    }
                    return Res(TipoResultadoLicenca.Sucesso, "LIBERADA",
                        "Este computador foi liberado. A vaga já pode ser usada em outro.", 0);
                }

                string codigo;
                string mensagem;
                LerErro(resposta, out codigo, out mensagem);
                // During release, removed and invalid-token answers drop the local token at once,
                // with no confirmation step.
                if (resposta.Status == 410 && codigo == "ATIVACAO_REMOVIDA")
                {
                    bool gravou = Atualizar(SemToken);
                    if (!gravou)
                    {
                        return Gravacao();
                    }
                    return Res(TipoResultadoLicenca.Removida, codigo, Texto(mensagem, MsgRemovida), 0);
                }
                if (resposta.Status == 401 && codigo == "TOKEN_INVALIDO")
                {
                    bool gravou = Atualizar(SemToken);
                    if (!gravou)
                    {
                        return Gravacao();
                    }
                    return Res(TipoResultadoLicenca.TokenRecusado, codigo,
                        Texto(mensagem, MsgTokenRecusado), 0);
                }
                if (resposta.Status == 429)
                {
                    // Same 429 handling as the other operations, with a different fallback code.
                    return Res(TipoResultadoLicenca.MuitasTentativas, codigo ?? "LIMITE_DE_LIBERACOES",
                        Texto(mensagem, MsgMuitas), resposta.RetryAfterSegundos);
                }
                return Temporaria(codigo ?? ("HTTP_" + resposta.Status));
            }
            catch (Exception ex)
            {
                return Inesperado("liberar", ex);
            }
        }

        /// <summary>
        /// Clears the token and revoked flag and sets no-license, which leads the evaluation to the
        /// no-license state instead of the revoked one.
        /// </summary>
        private static void SemToken(DadosLicenca d)
        {
            d.Token = null;
            d.Revogada = false;
            d.SemLicenca = true;
        }

        private ResultadoLicenca PrepararComToken(out string token, out string dev)
        {
            token = null;
            dev = null;
            LeituraLicenca leitura;
            // The lock covers only the read; verification and the network call run without it.
            lock (Trava)
            {
                leitura = _armazem.Ler();
            }
            // A corrupt store counts as no token and gives Dispensada, not an error.
            if (leitura.Corrompido || leitura.Dados.Token == null)
            {
                return Res(TipoResultadoLicenca.Dispensada, "SEM_TOKEN", MsgSemToken, 0);
            }
            if (!TentarDev(out dev))
            {
                return Temporaria("PC_NAO_IDENTIFICADO");
            }
            // Verifies with the DEV just obtained, the same one later passed to AceitarToken for
            // the returned token.
            ResultadoToken verificado = Verificar(leitura.Dados.Token, dev);
            if (!verificado.Valido)
            {
                Log("token guardado recusado (" + verificado.Motivo + ")");
                return Res(TipoResultadoLicenca.TokenRecusado, "TOKEN_INVALIDO", MsgTokenRecusado, 0);
            }
            token = leitura.Dados.Token;
            return null;
        }

        /// <summary>
        /// This overload gets the DEV itself; failing to get it yields an invalid result with
        /// reason Pc.
        /// </summary>
        private ResultadoToken Verificar(string token)
        {
            string dev;
            if (!TentarDev(out dev))
            {
                return new ResultadoToken { Valido = false, Motivo = MotivoToken.Pc };
            }
            return Verificar(token, dev);
        }

        private ResultadoToken Verificar(string token, string dev)
        {
            return VerificadorToken.Verificar(token, Produto, dev, _chaves);
        }

        private bool TentarDev(out string dev)
        {
            dev = null;
            try
            {
                dev = _obterDev();
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException)
                {
                    throw;
                }
                Log("não identificou o PC (" + ex.GetType().Name + ")");
                return false;
            }
            // A null or empty DEV counts as failure, as does an exception.
            return !string.IsNullOrEmpty(dev);
        }

        /// <summary>Confere o token que o servidor mandou antes de guardar. Guardar lixo trocaria um token bom.</summary>
        private ResultadoLicenca AceitarToken(RespostaHttp r, string dev)
        {
            string token = null;
            Dictionary<string, object> corpo = Analisar(r.Corpo);
            object valor;
            if (corpo != null && corpo.TryGetValue("token", out valor))
            {
                token = valor as string;
            }
            // Empty tokens and tokens longer than 4096 characters are refused before any
            // verification.
            if (string.IsNullOrEmpty(token) || token.Length > 4096)
            {
                Log("resposta 200 sem token utilizável");
                return Temporaria("RESPOSTA_ILEGIVEL");
            }
            ResultadoToken verificado = Verificar(token, dev);
            if (!verificado.Valido)
            {
                Log("token recebido recusado (" + verificado.Motivo + "): não gravado");
                return Temporaria("TOKEN_NAO_CONFERE");
            }
            // The stored highest time is replaced by the issue time, then Atualizar raises it to
            // the local clock if that is later: issued 5000 with clock 4800 stores 5000; with
            // clock 5200 it stores 5200.
            long emitido = verificado.Token.Emitido;
            bool gravou = Atualizar(d =>
            {
                d.Token = token;
                d.Revogada = false;
                d.SemLicenca = false;
                d.MaiorDataVista = emitido;
                // A received valid token also clears any pending negative.
                d.NegativaEm = 0;
                d.NegativaCodigo = null;
            });
            if (!gravou)
            {
                return Gravacao();
            }
            return Res(TipoResultadoLicenca.Sucesso, "OK", "Licença ativada.", 0);
        }

        /// <summary>Lê, muda e grava. Devolve falso quando não conseguiu gravar.</summary>
        private bool Atualizar(Action<DadosLicenca> mudar)
        {
            // Clock read before the lock; it supplies the first run when none is set and the floor
            // for the highest time.
            long agora = _relogio();
            lock (Trava)
            {
                LeituraLicenca leitura = _armazem.Ler();
                // A corrupt store is replaced by fresh data, so the write overwrites the
                // unreadable file with only this change applied.
                DadosLicenca d = leitura.Corrompido ? new DadosLicenca() : leitura.Dados;
                mudar(d);
                if (d.PrimeiraExecucao <= 0)
                {
                    d.PrimeiraExecucao = agora;
                }
                // After any write the stored highest time is at least the clock at the time of
                // writing.
                d.MaiorDataVista = Math.Max(d.MaiorDataVista, agora);
                try
                {
                    _armazem.Gravar(d);
                    return true;
                }
                catch (Exception ex)
                {
                    if (ex is OutOfMemoryException)
                    {
                        throw;
                    }
                    // For a refused store the reason from ArmazemInseguroException is added to the
                    // log.
                    ArmazemInseguroException inseguro = ex as ArmazemInseguroException;
                    Log("não gravou a licença (" + ex.GetType().Name
                        + (inseguro != null ? "/" + inseguro.Motivo : "") + ")");
                    return false;
                }
            }
        }

        private RespostaHttp Enviar(string rota, string corpo)
        {
            try
            {
                return _transporte.Enviar(rota, corpo);
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException)
                {
                    throw;
                }
                // Network errors add the WebException status to the log; null tells callers to
                // report SEM_RESPOSTA.
                System.Net.WebException web = ex as System.Net.WebException;
                Log("falha de transporte em " + rota + " (" + ex.GetType().Name
                    + (web != null ? "/" + web.Status : "") + ")");
                return null;
            }
        }

        private static string Json(Dictionary<string, object> d)
        {
            return new JavaScriptSerializer().Serialize(d);
        }

        /// <summary>
        /// Returns null for an empty body or any parse failure, including JSON that is not an
        /// object, so callers treat it as no data.
        /// </summary>
        private static Dictionary<string, object> Analisar(string corpo)
        {
            if (string.IsNullOrEmpty(corpo))
            {
                return null;
            }
            try
            {
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(corpo);
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException || ex is StackOverflowException)
                {
                    throw;
                }
                return null;
            }
        }

        private static void LerErro(RespostaHttp r, out string codigo, out string mensagem)
        {
            codigo = null;
            mensagem = null;
            Dictionary<string, object> corpo = Analisar(r.Corpo);
            object valor;
            if (corpo == null || !corpo.TryGetValue("erro", out valor))
            {
                return;
            }
            // JavaScriptSerializer returns nested JSON objects as dictionaries; any other type for
            // "erro" is ignored.
            Dictionary<string, object> erro = valor as Dictionary<string, object>;
            if (erro == null)
            {
                return;
            }
            object c;
            if (erro.TryGetValue("codigo", out c))
            {
                codigo = c as string;
            }
            object msg;
            if (erro.TryGetValue("mensagem", out msg))
            {
                mensagem = LimparMensagem(msg as string);
            }
            // A code is kept only if it has 1 to 64 uppercase letters or underscores:
            // "LIMITE_DE_PCS" passes, "limite" becomes null and callers fall back to generic
            // handling.
            if (codigo != null && !Regex.IsMatch(codigo, "^[A-Z_]{1,64}$"))
            {
                codigo = null;
            }
        }

        private static string LimparMensagem(string m)
        {
            if (string.IsNullOrWhiteSpace(m))
            {
                return null;
            }
            // Each run of control characters becomes one space before trimming, so "a\r\nb" gives
            // "a b"; the result is then cut to 400 characters.
            string limpa = Regex.Replace(m, @"[\x00-\x1f\x7f]+", " ").Trim();
            if (limpa.Length > MaxCaracteresMensagem)
            {
                limpa = limpa.Substring(0, MaxCaracteresMensagem);
            }
            // A message that is empty after cleaning is returned as null, so the default text is
            // used.
            return limpa.Length == 0 ? null : limpa;
        }

        /// <summary>
        /// A cleaned server message wins over the built-in default text.
        /// </summary>
        private static string Texto(string doServidor, string padrao)
        {
            return doServidor ?? padrao;
        }

        private static ResultadoLicenca Res(TipoResultadoLicenca tipo, string codigo,
            string mensagem, int retry)
        {
            return new ResultadoLicenca
            {
                Tipo = tipo,
                Codigo = codigo,
                MensagemParaUsuario = mensagem,
                RetryAfterSegundos = retry
            };
        }

        private static ResultadoLicenca Temporaria(string codigo)
        {
            return Res(TipoResultadoLicenca.FalhaTemporaria, codigo, MsgTemporaria, 0);
        }

        private static ResultadoLicenca Gravacao()
        {
            return Res(TipoResultadoLicenca.FalhaTemporaria, "GRAVACAO_FALHOU", MsgGravacao, 0);
        }

        private ResultadoLicenca Inesperado(string operacao, Exception e)
        {
            if (e is OutOfMemoryException || e is StackOverflowException)
            {
                throw e;
            }
            Log(operacao + ": erro inesperado (" + e.GetType().Name + ")");
            return Temporaria("ERRO_INESPERADO");
        }

        /// <summary>
        /// A missing logger, or an exception thrown by the logger, is ignored, so logging never
        /// changes a result.
        /// </summary>
        private void Log(string texto)
        {
            if (_log == null)
            {
                return;
            }
            try
            {
                _log(texto);
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException)
                {
                    throw;
                }
            }
        }

        private const string MsgChaveMalformada = "A chave digitada não parece correta. Confira os caracteres e tente de novo.";
        private const string MsgChaveInvalida = "Chave não reconhecida. Confira e tente de novo.";
        private const string MsgLimitePcs = "Esta licença já está ativa no número máximo de computadores. Libere um deles no aplicativo ou fale com o suporte.";
        private const string MsgRevogada = "Esta licença foi revogada. Fale com o suporte.";
        private const string MsgRemovida = "Este computador não está mais ativo nesta licença. Ative de novo com a chave.";
        private const string MsgTokenRecusado = "A ativação deste computador não é mais válida. Ative de novo com a chave.";
        private const string MsgMuitas = "Muitas tentativas em pouco tempo. Tente de novo mais tarde.";
        private const string MsgTemporaria = "Não foi possível falar com o servidor de licenças. Nada foi alterado; tente de novo mais tarde.";
        private const string MsgGravacao = "Não foi possível salvar a licença neste computador. Abra o aplicativo como administrador e tente de novo.";
        private const string MsgSemToken = "Este computador não tem licença ativada.";

        private static readonly DateTime EpocaUnix = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Shared by all instances in the process; every store read or write in this class runs
        /// under it.
        /// </summary>
        private static readonly object Trava = new object();
    }
}
