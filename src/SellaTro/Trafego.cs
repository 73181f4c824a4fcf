using System;
using System.Net;
using System.Net.NetworkInformation;

namespace SellaTro
{
    /// <summary>Amostrador de tráfego: bytes recebidos/enviados das duas placas, amostra a amostra.</summary>
    public class Trafego
    {
        public const int Amostras = 60;
        public const float MaxDuracaoAmostraS = 5f;
        private readonly float[] wifiRx = new float[Amostras], wifiTx = new float[Amostras];
        private readonly float[] ethRx = new float[Amostras], ethTx = new float[Amostras];
        private readonly float[] duracoes = new float[Amostras];
        private int preenchidas;
        /// <summary>
        /// -1 means there is no previous reading, so the next rate for that counter is 0.
        /// </summary>
        private long ultWifiRx = -1, ultWifiTx = -1, ultEthRx = -1, ultEthTx = -1;
        private DateTime ultimaHora = DateTime.MinValue;
        private string aliasWifi;
        private string aliasEthernet;

        public Trafego(string aliasWifi, string aliasEthernet)
        {
            this.aliasWifi = aliasWifi;
            this.aliasEthernet = aliasEthernet;
        }

        /// <summary>Alias atuais das duas placas.</summary>
        public string AliasWifi { get { return aliasWifi; } }
        public string AliasEthernet { get { return aliasEthernet; } }

        /// <summary>
        /// Troca os aliases sob os quais se contam os bytes. As leituras anteriores são descartadas para
        /// a primeira amostra de cada placa não registar em falso um enorme salto.
        /// </summary>
        public void DefinirPlacas(string novoAliasWifi, string novoAliasEthernet)
        {
            // When nothing changed, the method returns early and the history and baselines are
            // kept.
            if (novoAliasWifi == aliasWifi && novoAliasEthernet == aliasEthernet) return;
            // A série da placa trocada não mostra o último minuto da anterior.
            if (novoAliasWifi != aliasWifi) { Array.Clear(wifiRx, 0, Amostras); Array.Clear(wifiTx, 0, Amostras); }
            if (novoAliasEthernet != aliasEthernet) { Array.Clear(ethRx, 0, Amostras); Array.Clear(ethTx, 0, Amostras); }
            aliasWifi = novoAliasWifi;
            aliasEthernet = novoAliasEthernet;
            // All four baselines are reset even if only one board changed. Both boards therefore
            // report 0 on the next sample.
            ultWifiRx = ultWifiTx = ultEthRx = ultEthTx = -1;
            ultimaHora = DateTime.MinValue;
        }
        public float TaxaWifi { get; private set; }      // bytes/s totais wifi na última amostra
        public float TaxaEthernet { get; private set; }  // bytes/s totais ethernet na última amostra
        public DateTime HoraUltimaAmostra { get; private set; }
        public int Preenchidas { get { return preenchidas; } }

        /// <summary>Evento disparado a cada amostragem, na thread do chamador.</summary>
        public event EventHandler Amostrado;

        /// <summary>Lê as placas, calcula taxas e empurra para as séries.</summary>
        public void Amostrar()
        {
            long wRx = -1, wTx = -1, eRx = -1, eTx = -1;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Boards are matched by Name. If both aliases are equal, only the Wi-Fi side
                // receives the bytes because of the else-if.
                if (ni.Name == aliasWifi) Bytes(ni, out wRx, out wTx);
                else if (ni.Name == aliasEthernet) Bytes(ni, out eRx, out eTx);
            }

            DateTime agora = DateTime.UtcNow;
            // On the first sample ultimaHora is MinValue and dt is huge. The -1 baselines already
            // force the rates to 0.
            double dt = (agora - ultimaHora).TotalSeconds;
            float tWrx = Taxa(wRx, ultWifiRx, dt), tWtx = Taxa(wTx, ultWifiTx, dt);
            float tErx = Taxa(eRx, ultEthRx, dt), tEtx = Taxa(eTx, ultEthTx, dt);
            // A missing board stores -1 here. The sample after it reappears is therefore 0 rather
            // than a jump.
            ultWifiRx = wRx; ultWifiTx = wTx; ultEthRx = eRx; ultEthTx = eTx;
            // The recorded duration is clamped to 0..5 s, and the first sample records 0. A 12 s
            // gap is recorded as 5.
            Empurrar(duracoes, ultimaHora == DateTime.MinValue ? 0f : (float)Math.Max(0, Math.Min(dt, MaxDuracaoAmostraS)));
            ultimaHora = agora;

            TaxaWifi = tWrx + tWtx;
            TaxaEthernet = tErx + tEtx;
            Empurrar(wifiRx, tWrx); Empurrar(wifiTx, tWtx);
            Empurrar(ethRx, tErx); Empurrar(ethTx, tEtx);
            // The count climbs to 60 and then stays there.
            if (preenchidas < Amostras) preenchidas++;
            // Intervals use UTC, so local clock shifts don't distort dt. Only this displayed time
            // is local.
            HoraUltimaAmostra = DateTime.Now;

            // Handlers run synchronously before Amostrar returns.
            if (Amostrado != null) Amostrado(this, EventArgs.Empty);
        }

        private static void Bytes(NetworkInterface ni, out long recebidos, out long enviados)
        {
            // Dispositivos de túnel/IPsec podem rejeitar a leitura de estatísticas IP com
            // NetworkInformationException; isso é tratado como amostra perdida.
            try
            {
                IPInterfaceStatistics s = ni.GetIPStatistics();
                recebidos = s.BytesReceived;
                enviados = s.BytesSent;
            }
            catch (NetworkInformationException)
            {
                recebidos = -1; enviados = -1;
            }
            catch (NotImplementedException)
            {
                // Mono no Linux só guarda os contadores IPv4.
                IPv4InterfaceStatistics s4 = ni.GetIPv4Statistics();
                recebidos = s4.BytesReceived; enviados = s4.BytesSent;
            }
        }

        /// <summary>Taxa em bytes/s entre duas leituras acumuladas; nunca negativa (reset de contador).</summary>
        public static float Taxa(long atual, long anterior, double segundos)
        {
            // Returns 0 when either reading is missing (-1), when the interval is under 0.2 s, or
            // when the counter went backwards. Example: 3,000,000 minus 1,000,000 over 2 s gives
            // 1,000,000 B/s.
            if (atual < 0 || anterior < 0 || segundos < 0.2 || atual < anterior) return 0;
            return (float)((atual - anterior) / segundos);
        }

        private static void Empurrar(float[] serie, float valor)
        {
            // Shifts left by one, dropping the oldest value at index 0.
            Array.Copy(serie, 1, serie, 0, serie.Length - 1);
            serie[serie.Length - 1] = valor;
        }

        /// <summary>Soma de duas séries (fluxo total de uma placa = recebidos + enviados).</summary>
        public static float[] Somar(float[] a, float[] b)
        {
            // The result is as long as the shorter series.
            float[] r = new float[Math.Min(a.Length, b.Length)];
            for (int i = 0; i < r.Length; i++) r[i] = a[i] + b[i];
            return r;
        }

        public float[] SerieWifi() { return Somar(wifiRx, wifiTx); }
        public float[] SerieEthernet() { return Somar(ethRx, ethTx); }
        /// <summary>
        /// Callers receive copies and cannot alter the internal series.
        /// </summary>
        public float[] Recebidos(bool wifi) { return (float[])(wifi ? wifiRx : ethRx).Clone(); }
        public float[] Enviados(bool wifi) { return (float[])(wifi ? wifiTx : ethTx).Clone(); }
        public float[] Duracoes() { return (float[])duracoes.Clone(); }

        /// <summary>Ligações TCP estabelecidas a partir do IP dado.</summary>
        public static int ContarConexoes(string ipLocal)
        {
            IPAddress ip;
            // Null, empty or unparseable input gives 0. This is distinct from -1, which means the
            // connection table could not be read.
            if (string.IsNullOrEmpty(ipLocal) || !IPAddress.TryParse(ipLocal, out ip)) return 0;
            try
            {
                int n = 0;
                foreach (TcpConnectionInformation c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
                    if (c.State == TcpState.Established && c.LocalEndPoint.Address.Equals(ip)) n++;
                return n;
            }
            catch (NetworkInformationException) { return -1; }
        }
    }
}
