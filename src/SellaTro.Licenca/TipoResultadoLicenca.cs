namespace SellaTro.Licenca
{
    /// <summary>O resultado de uma chamada ao servidor de licenças.</summary>
    public enum TipoResultadoLicenca
    {
        /// <summary>
        /// Sucesso is 0, so an unset TipoResultadoLicenca reads as Sucesso.
        /// </summary>
        Sucesso,
        ChaveRecusada,
        LimiteDePcs,
        Revogada,
        Removida,
        TokenRecusado,
        MuitasTentativas,
        FalhaTemporaria,
        Dispensada
    }
}
