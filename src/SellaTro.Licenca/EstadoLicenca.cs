namespace SellaTro.Licenca
{
    /// <summary>O estado da licença que a aplicação pode mostrar.</summary>
    public enum EstadoLicenca
    {
        /// <summary>
        /// Members take values from their order; Teste is 0, so an unset EstadoLicenca reads as
        /// Teste.
        /// </summary>
        Teste,
        TesteVencido,
        Ativa,
        Revalidar,
        RevalidacaoVencida,
        ForaDaCobertura,
        Revogada,
        SemLicenca
    }
}
