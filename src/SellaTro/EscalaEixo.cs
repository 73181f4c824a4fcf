using System;

namespace SellaTro
{
    /// <summary>
    /// Escala do eixo vertical dos gráficos de fluxo (bytes/segundo), em kilobytes ou megabytes, com
    /// fundo de 1 KB/s e divisões de igual tamanho. O passo segue a progressão 1, 2, 2.5, 5 ou 10 vezes
    /// a potência de dez conveniente.
    /// </summary>
    public static class EscalaEixo
    {
        /// <summary>Piso de todos os gráficos.</summary>
        public const float PisoBytes = 1024f;
        public const int Divisoes = 4;
        /// <summary>Folga numérica do cálculo do passo e do teto.</summary>
        private const double Tolerancia = 1e-09;
        private static readonly double[] Fatores = { 1, 2, 2.5, 5, 10 };

        /// <summary>Divisor de escala: abaixo do piso usa bytes; abaixo de 1 MiB usa KiB; igual ou acima usa MiB.</summary>
        public static float Unidade(float bytes)
        {
            if (bytes < PisoBytes) return 1f;
            if (bytes < 1024f * 1024f) return PisoBytes;
            return 1024f * 1024f;
        }

        /// <summary>Passo da grelha que cabe no máximo dado, em <c>divisoes</c> divisões.</summary>
        public static float Passo(float maximo, int divisoes)
        {
            // Clamping to the 1 KB/s floor means a zero or negative maximum still gives a positive
            // step, and Log10 never sees zero.
            float m = Math.Max(maximo, PisoBytes);
            float unidade = Unidade(m);
            double bruto = (m / unidade) / Math.Max(1, divisoes);
            // Example: maximo 3,000,000 gives MiB units, 2.86 / 4 = 0.715, and ordem 0.1. The
            // first factor to reach 0.715 is 10, so the step is 1 MiB.
            double ordem = Math.Pow(10, Math.Floor(Math.Log10(bruto)));
            foreach (double f in Fatores)
                if (f * ordem >= bruto * (1 - Tolerancia)) return (float)(f * ordem * unidade);
            return (float)(10 * ordem * unidade);
        }

        /// <summary>Teto da escala: múltiplo do passo que cabe o máximo do gráfico.</summary>
        public static float Teto(float maximo, int divisoes)
        {
            float passo = Passo(maximo, divisoes);
            // The tolerance stops an exact multiple from rounding up to an extra step. In the
            // example, ceil(2.86) = 3, so the top is 3 MiB.
            return (float)(Math.Ceiling(Math.Max(maximo, PisoBytes) / passo * (1 - Tolerancia)) * passo);
        }
    }
}
