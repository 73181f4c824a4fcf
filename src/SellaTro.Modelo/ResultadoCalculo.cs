namespace SellaTro.Modelo
{
    /// <summary>Agrupa Servicos e Globo juntos, na mesma leitura.</summary>
    public sealed class ResultadoCalculo
    {
        public readonly VisaoServicos Servicos;
        public readonly ResultadoGlobo Globo;
        /// <summary>
        /// Both references are stored as given; neither is checked for null here.
        /// </summary>
        public ResultadoCalculo(VisaoServicos servicos, ResultadoGlobo globo)
        { Servicos = servicos; Globo = globo; }
    }
}
