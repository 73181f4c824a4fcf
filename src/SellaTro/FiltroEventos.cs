using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SellaTro
{
    // Uma linha do log de eventos (eventos.jsonl), como a lista a mostra.
    public class LinhaEvento
    {
        public DateTime Hora;
        public string Nivel = "";
        public string Origem = "";
        public string Texto = "";
        public string Detalhe = "";
    }

    // Repetições seguidas da mesma linha: a primeira é a identidade da seleção, a última a que se desenha.
    public class GrupoEvento
    {
        public LinhaEvento Primeira;
        public LinhaEvento Ultima;
        public int Contagem = 1;
    }

    public class GrupoEventArgs : EventArgs
    {
        public readonly GrupoEvento Grupo;

        public GrupoEventArgs(GrupoEvento g)
        {
            Grupo = g;
        }
    }

    // Filtro das abas (0 = todos, 1 = só falhas) e agrupamento de repetidos.
    public static class FiltroEventos
    {
        public const int Todos = 0;
        public const int Falhas = 1;

        /// <summary>
        /// The filter runs before grouping. Under Falhas, FALHA lines separated only by other
        /// levels become neighbours and can merge. Any filter value other than 1 keeps all lines.
        /// </summary>
        public static List<GrupoEvento> Aplicar(List<LinhaEvento> todas, int filtro, bool agrupar)
        {
            var grupos = new List<GrupoEvento>();
            foreach (var l in todas)
            {
                if (filtro == Falhas && l.Nivel != "FALHA")
                {
                    continue;
                }
                GrupoEvento ultimo = grupos.Count > 0 ? grupos[grupos.Count - 1] : null;
                // Repeats match on Nivel, Origem and Texto, case-sensitively. Hora and Detalhe may
                // differ. Only adjacent lines merge.
                if (agrupar && ultimo != null && ultimo.Ultima.Nivel == l.Nivel && ultimo.Ultima.Origem == l.Origem &&
                    ultimo.Ultima.Texto == l.Texto)
                {
                    ultimo.Ultima = l;
                    ultimo.Contagem++;
                    continue;
                }
                grupos.Add(new GrupoEvento { Primeira = l, Ultima = l });
            }
            return grupos;
        }

        public static int ContarFalhas(List<LinhaEvento> todas)
        {
            int n = 0;
            foreach (var l in todas)
            {
                if (l.Nivel == "FALHA") n++;
            }
            return n;
        }

        /// <summary>
        /// One tab-separated line per group. It uses the last repeat's time and adds " (×n)" when n
        /// &gt; 1.
        /// </summary>
        public static string TextoParaCopiar(List<GrupoEvento> grupos)
        {
            var sb = new StringBuilder();
            foreach (var g in grupos)
            {
                var l = g.Ultima;
                sb.Append(l.Hora.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\t')
                    .Append(l.Nivel).Append('\t').Append(l.Origem).Append('\t').Append(l.Texto);
                if (g.Contagem > 1) sb.Append(" (×").Append(g.Contagem.ToString(CultureInfo.InvariantCulture)).Append(')');
                sb.Append(Environment.NewLine);
            }
            return sb.ToString();
        }
    }
}
