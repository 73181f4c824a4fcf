namespace SellaTro.Licenca
{
    public interface ITransporteLicenca
    {
        /// <summary>Manda o corpo JSON para a rota e devolve a resposta, sem interpretar nada.</summary>
        RespostaHttp Enviar(string rota, string corpoJson);
    }

    /// <summary>O critério em que a verificação de um token falhou.</summary>
    public enum MotivoToken
    {
        /// <summary>
        /// Same order as the checks in Verificar, so the first check that fails is the one
        /// reported.
        /// </summary>
        Nenhum,
        Formato,
        Versao,
        KidDesconhecido,
        Assinatura,
        Produto,
        Pc,
        Payload
    }
}
