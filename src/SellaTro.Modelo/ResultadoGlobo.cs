/*
 * Holds one measurement's globe-layer result as public mutable fields: an availability flag, three
 * counts, a state text and two lists.
 */
using System.Collections.Generic;

namespace SellaTro.Modelo
{
    /// <summary>Resultado da camada do globo desta medicao.</summary>
    public sealed class ResultadoGlobo
    {
        public bool Disponivel;
        public int NaoLocalizados;
        public int Destinos;
        public int Paises;
        public string Estado = "";
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public List<PontoGlobo> Pontos = new List<PontoGlobo>();
        public List<ProcessoGlobo> Processos = new List<ProcessoGlobo>();
    }
}
