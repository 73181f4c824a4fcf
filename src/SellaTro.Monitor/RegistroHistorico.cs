using System;
using System.Collections.Generic;

namespace SellaTro.Monitor
{
    // O tráfego de um programa num intervalo, num grupo (Wi-Fi, Ethernet ou clientes do proxy).
    public sealed class RegistroProcesso
    {
        public string Nome = "";
        public string Caminho = "";
        public string Descricao = "";
        public string Empresa = "";
        public string[] Servicos = new string[0];
        public bool EhProxy;
        public bool Ipv6;
        public long Rx;
        public long Tx;
        public int Conexoes;
        public RegistroPorta[] Portas = new RegistroPorta[0];
        public RegistroDestino[] Destinos = new RegistroDestino[0];
    }

    public sealed class RegistroPorta
    {
        public bool Tcp;
        public bool Entrada;
        public int Porta;
        public long Bytes;
        public int Conexoes;
    }

    // Endereco vazio marca o excedente: só bytes, dos destinos que passaram do limite.
    public sealed class RegistroDestino
    {
        public string Endereco = "";
        public int Porta;
        public bool Tcp;
        public long Bytes;
        public string Dominio = "";
    }

    public sealed class IntervaloHistorico
    {
        public DateTime InicioUtc;
        public int Segundos;
        public RegistroProcesso[] Wifi = new RegistroProcesso[0];
        public RegistroProcesso[] Ethernet = new RegistroProcesso[0];
        public RegistroProcesso[] ClientesProxy = new RegistroProcesso[0];
    }

    public sealed class ResumoHistorico
    {
        public int Dias;
        public long BytesEmDisco;
        public DateTime MaisAntigoUtc;
        public DateTime MaisRecenteUtc;
    }

    public sealed class SerieHistorico
    {
        public DateTime InicioUtc;
        public double SegundosPorBalde;
        public double[] WifiRx = new double[0];
        public double[] WifiTx = new double[0];
        public double[] EthernetRx = new double[0];
        public double[] EthernetTx = new double[0];
    }

    public sealed class SeriesProcessoHistorico
    {
        public DateTime InicioUtc;
        public double SegundosPorBalde;
        public int Baldes;
        public SerieProcessoHistorico[] Processos = new SerieProcessoHistorico[0];
    }

    public sealed class SerieProcessoHistorico
    {
        public string Identidade = "";
        public string Nome = "";
        public string Caminho = "";
        public string[] Servicos = new string[0];
        public int Grupo;
        public double[] Rx = new double[0];
        public double[] Tx = new double[0];
    }

    // Soma os registros de um mesmo programa. Nome, caminho e serviços vêm do primeiro registro.
    public sealed class AcumuladorRegistro
    {
        private readonly RegistroProcesso soma = new RegistroProcesso();
        private readonly Dictionary<string, RegistroPorta> portas = new Dictionary<string, RegistroPorta>();
        private readonly Dictionary<string, RegistroDestino> destinos = new Dictionary<string, RegistroDestino>();
        private long bytesExcedente;

        // Chave do programa: o caminho (ou o nome, sem caminho), os serviços e a marca de proxy.
        public static string Identidade(RegistroProcesso r)
        {
            // The path is lowercased, so two spellings of one path in different case merge, but
            // the name is kept as given. Services are joined in the order given, so the same
            // services in another order give a different key.
            string baseNome = string.IsNullOrEmpty(r.Caminho) ? "n:" + (r.Nome ?? "") : "c:" + r.Caminho.ToLowerInvariant();
            return baseNome + "|" + string.Join(",", r.Servicos ?? new string[0]) + (r.EhProxy ? "|proxy" : "");
        }

        /// <summary>
        /// Copies only the descriptive fields. The first record's bytes, connections, ports and
        /// destinations count only when it is also passed to Somar.
        /// </summary>
        public AcumuladorRegistro(RegistroProcesso primeiro)
        {
            soma.Nome = primeiro.Nome ?? "";
            soma.Caminho = primeiro.Caminho ?? "";
            soma.Descricao = primeiro.Descricao ?? "";
            soma.Empresa = primeiro.Empresa ?? "";
            soma.Servicos = primeiro.Servicos ?? new string[0];
        }

        private static int Juntar(int a, int b, bool maximo)
        {
            return maximo ? Math.Max(a, b) : a + b;
        }

        /// <summary>
        /// With conexoesMax, connection counts for the program and for each port keep the largest
        /// value instead of adding up. Bytes always add. Ipv6 and EhProxy stay set once any record
        /// has them.
        /// </summary>
        public void Somar(RegistroProcesso r, bool conexoesMax)
        {
            soma.Rx += r.Rx;
            soma.Tx += r.Tx;
            soma.Ipv6 |= r.Ipv6;
            soma.EhProxy |= r.EhProxy;
            soma.Conexoes = Juntar(soma.Conexoes, r.Conexoes, conexoesMax);
            foreach (RegistroPorta p in r.Portas ?? new RegistroPorta[0])
            {
                if (p == null) continue;
                // The key joins protocol, direction and port, so inbound TCP on port 443 gives
                // "te443".
                string chave = (p.Tcp ? "t" : "u") + (p.Entrada ? "e" : "s") + p.Porta;
                RegistroPorta atual;
                if (!portas.TryGetValue(chave, out atual))
                {
                    atual = new RegistroPorta { Tcp = p.Tcp, Entrada = p.Entrada, Porta = p.Porta };
                    portas[chave] = atual;
                }
                atual.Bytes += p.Bytes;
                atual.Conexoes = Juntar(atual.Conexoes, p.Conexoes, conexoesMax);
            }
            foreach (RegistroDestino d in r.Destinos ?? new RegistroDestino[0])
            {
                if (d == null) continue;
                // A destination without an address is already overflow, so only its bytes carry
                // over.
                if (string.IsNullOrEmpty(d.Endereco))
                {
                    bytesExcedente += d.Bytes;
                    continue;
                }
                string chave = (d.Tcp ? "t|" : "u|") + d.Endereco + "|" + d.Porta;
                RegistroDestino atual;
                if (!destinos.TryGetValue(chave, out atual))
                {
                    atual = new RegistroDestino { Endereco = d.Endereco, Porta = d.Porta, Tcp = d.Tcp };
                    destinos[chave] = atual;
                }
                atual.Bytes += d.Bytes;
                // The first non-empty domain seen for a destination is kept.
                if (atual.Dominio.Length == 0) atual.Dominio = d.Dominio ?? "";
            }
        }

        // Portas e destinos por bytes; os destinos além de maxDestinos viram uma entrada final sem endereço.
        public RegistroProcesso Fechar(int maxDestinos, int maxPortas)
        {
            var saida = new RegistroProcesso
            {
                Nome = soma.Nome, Caminho = soma.Caminho, Descricao = soma.Descricao, Empresa = soma.Empresa,
                Servicos = soma.Servicos, EhProxy = soma.EhProxy, Ipv6 = soma.Ipv6, Rx = soma.Rx, Tx = soma.Tx,
                Conexoes = soma.Conexoes
            };
            var listaPortas = new List<RegistroPorta>(portas.Values);
            // Sorted by bytes, largest first. List.Sort is not stable, so ties may come out in any
            // order. Ports past maxPortas are dropped together with their bytes.
            listaPortas.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            if (listaPortas.Count > maxPortas) listaPortas.RemoveRange(maxPortas, listaPortas.Count - maxPortas);
            saida.Portas = listaPortas.ToArray();

            var listaDestinos = new List<RegistroDestino>(destinos.Values);
            listaDestinos.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            long excedente = bytesExcedente;
            // A negative maxDestinos counts as zero. Example: with maxDestinos 2, destinations of
            // 500, 300 and 100 bytes, and 50 bytes of earlier overflow, 500 and 300 are kept and a
            // final entry of 150 is added.
            for (int i = Math.Max(0, maxDestinos); i < listaDestinos.Count; i++) excedente += listaDestinos[i].Bytes;
            if (listaDestinos.Count > maxDestinos) listaDestinos.RemoveRange(Math.Max(0, maxDestinos), listaDestinos.Count - Math.Max(0, maxDestinos));
            // The overflow entry is added only when it holds bytes, and it is always last.
            if (excedente > 0) listaDestinos.Add(new RegistroDestino { Bytes = excedente });
            saida.Destinos = listaDestinos.ToArray();
            return saida;
        }
    }
}
