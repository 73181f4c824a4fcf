using System;

namespace SellaTro.Licenca
{
    /// <summary>O que fica guardado no arquivo de licença.</summary>
    public class DadosLicenca
    {
        public string Token { get; set; }
        /// <summary>
        /// Avaliar checks this before the token, so a revoked file stays blocked even with a valid
        /// token.
        /// </summary>
        public bool Revogada { get; set; }
        public bool SemLicenca { get; set; }
        /// <summary>
        /// Seconds, on the clock scale given to AvaliadorLicenca.Avaliar; the trial ends 14 days
        /// after it.
        /// </summary>
        public long PrimeiraExecucao { get; set; }
        /// <summary>
        /// A floor for the clock, so Avaliar never uses an earlier time and setting the system
        /// clock back gains nothing.
        /// </summary>
        public long MaiorDataVista { get; set; }
        public long NegativaEm { get; set; }
        public string NegativaCodigo { get; set; }
    }

    /// <summary>A leitura do arquivo: nunca nula, e Dados nunca nulo, mesmo corrompido.</summary>
    public class LeituraLicenca
    {
        public bool Existe { get; set; }
        public bool Corrompido { get; set; }
        public string Motivo { get; set; }
        public DadosLicenca Dados { get; set; } = new DadosLicenca();
    }

    /// <summary>O armazenamento recusou o lugar do arquivo.</summary>
    public class ArmazemInseguroException : Exception
    {
        public ArmazemInseguroException(string motivo) : base("Armazenamento de licença recusado: " + motivo)
        {
            Motivo = motivo;
        }

        public string Motivo { get; private set; }
    }

    /// <summary>A resposta do servidor, sem interpretação.</summary>
    public class RespostaHttp
    {
        public int Status { get; set; }
        public string Corpo { get; set; }
        /// <summary>
        /// Zero when the header is missing or is not a whole number of seconds.
        /// </summary>
        public int RetryAfterSegundos { get; set; }
    }

    public class ResultadoLicenca
    {
        public TipoResultadoLicenca Tipo { get; set; }
        public string Codigo { get; set; }
        public string MensagemParaUsuario { get; set; }
        public int RetryAfterSegundos { get; set; }
    }

    /// <summary>O estado que a aplicação mostra; os campos do token só com um token válido.</summary>
    public class SituacaoLicenca
    {
        public EstadoLicenca Estado { get; set; }
        public int DiasRestantes { get; set; }
        public bool BloqueiaFuncaoPaga { get; set; }
        public long AgoraEfetivo { get; set; }
        public bool ArquivoIlegivel { get; set; }
        public string Mensagem { get; set; }
        public string Sufixo { get; set; }
        public string Plano { get; set; }
        public long ValidadoEm { get; set; }
        public string CoberturaAte { get; set; }
        public bool PrecisaRevalidar { get; set; }
    }

    public class AvaliacaoLicenca
    {
        public EstadoLicenca Estado { get; set; }
        /// <summary>
        /// Set only in the trial state and zero in every other state.
        /// </summary>
        public int DiasRestantes { get; set; }
        public bool BloqueiaFuncaoPaga { get; set; }
        public long AgoraEfetivo { get; set; }
    }

    /// <summary>O conteúdo de um token verificado.</summary>
    public class TokenAtivacao
    {
        public string Produto { get; set; }
        public string Dev { get; set; }
        public string Sufixo { get; set; }
        public string Plano { get; set; }
        public long Emitido { get; set; }
        /// <summary>
        /// Date only; Avaliar compares it to the build date, not to the clock.
        /// </summary>
        public DateTime CoberturaAte { get; set; }
        public long RevalidarApos { get; set; }
        public long Expira { get; set; }
    }

    public class ResultadoToken
    {
        public bool Valido { get; set; }
        public MotivoToken Motivo { get; set; }
        public TokenAtivacao Token { get; set; }
    }
}
