using System;

namespace SellaTro
{
    /// <summary>Síntese de uma série de amostras: a média do fluxo, o pico e onde aconteceu, e o total acumulado.</summary>
    public class ResumoSerie
    {
        /// <summary>Média das amostras consideradas, bytes/s.</summary>
        public float Media { get; private set; }
        /// <summary>Maior valor, bytes/s.</summary>
        public float Pico { get; private set; }
        /// <summary>Posição, na série, da amostra que atingiu o pico; −1 se nenhuma amostra foi considerada.</summary>
        public int IndicePico { get; private set; }
        /// <summary>Acumulado, em bytes — cada amostra ponderada pela sua duração.</summary>
        public double Total { get; private set; }

        public static ResumoSerie De(float[] serie, float[] duracoes, int preenchidas)
        {
            ResumoSerie r = new ResumoSerie();
            r.IndicePico = -1;
            if (serie == null) return r;
            // Only the last n samples count, with n clamped to between 0 and the series length.
            int n = Math.Max(0, Math.Min(preenchidas, serie.Length));
            double soma = 0;
            for (int i = serie.Length - n; i < serie.Length; i++)
            {
                // Negative samples count as zero in the mean, the total and the peak.
                float x = Math.Max(0f, serie[i]);
                soma += x;
                // Without a duration, a sample weighs one second.
                r.Total += x * (duracoes == null || i >= duracoes.Length ? 1f : duracoes[i]);
                // Strict > keeps the earliest index on ties. The first sample sets the peak even
                // when it is zero.
                if (r.IndicePico < 0 || x > r.Pico) { r.Pico = x; r.IndicePico = i; }
            }
            // When n = 0, Media stays 0 and IndicePico stays −1.
            if (n > 0) r.Media = (float)(soma / n);
            return r;
        }
    }
}
