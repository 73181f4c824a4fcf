/*
 * Merges process records that share an identity key into one record each, then sorts the results
 * by combined traffic. Each group's accumulator is built from its first record, receives every
 * record of the group, and is closed with the destination and port limits.
 */
using System;
using System.Collections.Generic;

namespace SellaTro.Monitor
{
    internal static class AgregadorHistorico
    {
        public static RegistroProcesso[] Agrupar(IEnumerable<RegistroProcesso> lista, int maxDestinos, int maxPortas, bool conexoesMax)
        {
            Dictionary<string, AcumuladorRegistro> grupos = new Dictionary<string, AcumuladorRegistro>();
            foreach (RegistroProcesso r in lista)
            {
                // Null entries are skipped, so they neither create a group nor reach an
                // accumulator.
                if (r == null) continue;
                string chave = AcumuladorRegistro.Identidade(r);
                AcumuladorRegistro acum;
                if (!grupos.TryGetValue(chave, out acum))
                {
                    acum = new AcumuladorRegistro(r);
                    grupos[chave] = acum;
                }
                acum.Somar(r, conexoesMax);
            }

            List<RegistroProcesso> saida = new List<RegistroProcesso>(grupos.Count);
            foreach (AcumuladorRegistro a in grupos.Values)
                saida.Add(a.Fechar(maxDestinos, maxPortas));
            Ordenar(saida);
            return saida.ToArray();
        }

        public static void Ordenar(List<RegistroProcesso> lista)
        {
            lista.Sort(delegate(RegistroProcesso x, RegistroProcesso y)
            {
                // Comparing y to x sorts in descending order, so a Rx plus Tx total of 500 comes
                // before 120.
                int cmp = (y.Rx + y.Tx).CompareTo(x.Rx + x.Tx);
                // Equal totals fall back to ordinal name, then path, giving an order that does not
                // depend on culture.
                if (cmp == 0) cmp = string.CompareOrdinal(x.Nome, y.Nome);
                if (cmp == 0) cmp = string.CompareOrdinal(x.Caminho, y.Caminho);
                return cmp;
            });
        }
    }
}
