using System;
using System.Globalization;

namespace SellaTro
{
    // Textos de hora, taxa e volume, em pt-BR.
    public static class Formato
    {
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        public static string Hora(DateTime t, DateTime agora)
        {
            // The dates are compared as given, with no time-zone conversion. InvariantCulture is
            // enough because the formats are digits only.
            return t.ToString(t.Date == agora.Date ? "HH:mm:ss" : "dd/MM HH:mm", CultureInfo.InvariantCulture);
        }

        public static string Bytes(double bytes)
        {
            return Modelo.ModeloServicos.FormatarBytes(bytes);
        }

        public static string Taxa(double bytesPorSegundo)
        {
            double n = Math.Max(0d, bytesPorSegundo);
            if (n < 1024d) return n.ToString("0", PtBr) + " B/s";
            // One decimal below 100 KB/s. 51200 gives "50,0 KB/s" and 204800 gives "200 KB/s",
            // with a pt-BR comma.
            if (n < 1024d * 1024d) return (n / 1024d).ToString(n < 100d * 1024d ? "0.0" : "0", PtBr) + " KB/s";
            return (n / (1024d * 1024d)).ToString("0.0", PtBr) + " MB/s";
        }

        public static string TaxaEixo(float valor, float unidade)
        {
            string sufixo = unidade >= 1048576f ? "MB/s" : unidade >= 1024f ? "KB/s" : "B/s";
            // unidade is floored at 1 to avoid dividing by zero. Decimals appear only below 10
            // with a fraction: 2.5 gives "2,5".
            double n = valor / Math.Max(1f, unidade);
            return n.ToString(n < 10d && n != Math.Floor(n) ? "0.#" : "0", PtBr) + " " + sufixo;
        }

        // Início de um processo: hora quando hoje, data e hora antes disso; "" quando desconhecido.
        public static string Inicio(DateTime inicioUtc, DateTime agoraUtc)
        {
            // default(DateTime) stands for an unknown start.
            if (inicioUtc == default(DateTime)) return "";
            DateTime local = inicioUtc.ToLocalTime();
            return local.ToString(local.Date == agoraUtc.ToLocalTime().Date ? "HH:mm:ss" : "dd/MM/yyyy HH:mm", PtBr);
        }
    }
}
