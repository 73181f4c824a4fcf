using System;

namespace SellaTro
{
    /// <summary>Série resumida de um período (Hoje, Semana, Mês…), em baldes de duração fixa; os valores
    /// são tratados como bytes/segundo.</summary>
    public class SeriePeriodo
    {
        /// <summary>
        /// The length of Rx alone sets the bucket count. Tx is not consulted.
        /// </summary>
        public float[] Rx = new float[0];
        public float[] Tx = new float[0];
        /// <summary>Início local do primeiro balde, para a divisão de tempo no eixo horizontal.</summary>
        public DateTime InicioLocal;
        public double SegundosPorBalde;
        public bool UltimoParcial;
        public double SegundosUltimoBalde;
        /// <summary>Rótulo de tempo: "Hoje", "Mês passado", "Maio de 2026", "Ano de 2025"…</summary>
        public string Rotulo = "";
        /// <summary>Aviso de dados, para quando o período não pôde ser lido.</summary>
        public string Aviso = "";

        /// <summary>Segundos cobertos pelo balde <paramref name="i"/>; o último pode ter durado menos se o período ainda estiver aberto.</summary>
        public double DuracaoDoBalde(int i)
        {
            int n = Rx == null ? 0 : Rx.Length;
            // Only the last bucket can be shorter, and only when its seconds are positive. It is
            // capped at a full bucket.
            if (UltimoParcial && SegundosUltimoBalde > 0 && i == n - 1) return Math.Min(SegundosUltimoBalde, SegundosPorBalde);
            return SegundosPorBalde;
        }

        /// <summary>Segundos cobertos desde o início.</summary>
        public double SegundosCobertos
        {
            get
            {
                int n = Rx == null ? 0 : Rx.Length;
                // Example: 24 buckets of 3600 s with the last one at 1800 gives 23 × 3600 + 1800 =
                // 84600.
                return n == 0 ? 0 : (n - 1) * SegundosPorBalde + DuracaoDoBalde(n - 1);
            }
        }
    }
}
