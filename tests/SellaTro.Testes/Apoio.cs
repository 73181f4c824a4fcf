using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SellaTro.Testes
{
    // Apoio dos testes: base MaxMind DB v2 (tipo City) pequena, escrita aqui mesmo,
    // e um servidor HTTP de loopback que responde o que o teste mandar.
    public static class Apoio
    {
        public static string PastaTemporaria()
        {
            string p = Path.Combine(Path.GetTempPath(), "sellatro-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        // Pasta do estado nova e isolada (Comum.PastaDoEstado() segue XDG_DATA_HOME no Mono).
        public static string NovoEstado()
        {
            string raiz = PastaTemporaria();
            // This changes the whole test process's environment, which is why test parallelization
            // is disabled for the assembly.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", raiz);
            return Path.Combine(raiz, "sellatro");
        }

        // Roda o SellaTro.exe da pasta dos testes com o mono, no estado dado.
        public static System.Diagnostics.Process Programa(string pastaExe, string argumentos)
        {
            // The exe path is quoted so folders with spaces still work.
            var info = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(pastaExe, "SellaTro.exe") + "\" " + argumentos)
            {
                UseShellExecute = false
            };
            // The child process gets the test's current state folder explicitly.
            info.EnvironmentVariables["XDG_DATA_HOME"] = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            return System.Diagnostics.Process.Start(info);
        }

        // Feed ETW novo e vazio para o substituto stubs/win32.
        public static string NovoFeed()
        {
            string feed = Path.Combine(PastaTemporaria(), "feed.txt");
            File.WriteAllText(feed, "");
            Environment.SetEnvironmentVariable("SELLATRO_ETW_FEED", feed);
            return feed;
        }

        // Bandeja num estado novo com as placas escolhidas, um feed vazio e, se dada, a base de localização.
        public static SellaTro.Host.BandejaRede BandejaCom(string placaWifi, string placaEthernet, byte[] baseGeo = null)
        {
            string estado = NovoEstado();
            Directory.CreateDirectory(Path.Combine(estado, "geo"));
            File.WriteAllText(Path.Combine(estado, "preferencias.json"),
                "{\"placaWifi\":\"" + placaWifi + "\",\"placaEthernet\":\"" + placaEthernet + "\"}");
            if (baseGeo != null) File.WriteAllBytes(Path.Combine(estado, "geo", SellaTro.Geo.BaseGeo.NomeArquivo), baseGeo);
            // Preferences, geo base and feed are all written before BandejaRede is constructed, so
            // it reads them at startup.
            NovoFeed();
            return new SellaTro.Host.BandejaRede();
        }

        // Um gesto do usuário pelo método On... protegido do controle (OnClick, OnKeyDown, OnMouseWheel...).
        public static void Disparar(System.Windows.Forms.Control c, string metodo, EventArgs e)
        {
            // Looks up a non-public instance method on Control. A wrong name throws
            // NullReferenceException here.
            typeof(System.Windows.Forms.Control).GetMethod(metodo, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(c, new object[] { e });
        }

        public static void Clicar(System.Windows.Forms.Control c)
        {
            Disparar(c, "OnClick", EventArgs.Empty);
        }

        public static T Campo<T>(object o, string nome)
        {
            return (T)o.GetType().GetField(nome, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);
        }

        // Um giro da roda (120 é um clique inteiro; touchpads mandam menos) e o topo da rolagem depois dele.
        public static int Rolar(System.Windows.Forms.Control c, int delta)
        {
            Disparar(c, "OnMouseWheel", new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, 0, 0, delta));
            // Reads the control's private field "topo".
            return Campo<int>(c, "topo");
        }

        public static bool Esperar(Func<bool> condicao, int ms = 20000)
        {
            // Polls every 50 ms and checks once more after the timeout. The default of 20000 ms
            // means 400 polls.
            for (int i = 0; i < ms / 50; i++)
            {
                if (condicao()) return true;
                Thread.Sleep(50);
            }
            return condicao();
        }

        // Redes IPv4: (rede, prefixo, latitude, longitude, país, cidade).
        public static byte[] BaseMmdb(params (string rede, int prefixo, double lat, double lon, string pais, string cidade)[] redes)
        {
            // Node 0 is the root. Each node holds the records for bit 0 and bit 1. -1 marks an
            // empty branch, and -2-i marks the data of network i.
            var nos = new List<long[]> { new long[] { -1, -1 } };
            var dados = new MemoryStream();
            var pontos = new List<long>();
            foreach (var r in redes)
            {
                pontos.Add(dados.Length);
                var mapa = new Dictionary<string, object>
                {
                    ["location"] = new Dictionary<string, object> { ["latitude"] = r.lat, ["longitude"] = r.lon },
                    ["country"] = new Dictionary<string, object> { ["iso_code"] = r.pais, ["names"] = new Dictionary<string, object> { ["en"] = r.pais } },
                    ["city"] = new Dictionary<string, object> { ["names"] = new Dictionary<string, object> { ["en"] = r.cidade } },
                };
                Escrever(dados, mapa);
            }
            for (int i = 0; i < redes.Length; i++)
            {
                byte[] ip = IPAddress.Parse(redes[i].rede).GetAddressBytes();
                int no = 0;
                for (int bit = 0; bit < redes[i].prefixo; bit++)
                {
                    // Walks the address most significant bit first. Bit 10 reads byte 1, shifted
                    // right by 5.
                    int lado = (ip[bit >> 3] >> (7 - (bit & 7))) & 1;
                    if (bit == redes[i].prefixo - 1) { nos[no][lado] = -2 - i; break; }
                    if (nos[no][lado] < 0) { nos.Add(new long[] { -1, -1 }); nos[no][lado] = nos.Count - 1; }
                    no = (int)nos[no][lado];
                }
            }
            long total = nos.Count;
            var saida = new MemoryStream();
            foreach (var n in nos)
            {
                foreach (long v in n)
                {
                    // An empty branch points at the node count, which means "not found". Data
                    // pointers are node count + 16 + offset in the data section. With 30 nodes and
                    // offset 40 that is 86.
                    long reg = v >= 0 ? v : v == -1 ? total : total + 16 + pontos[(int)(-2 - v)];
                    // Records are 24-bit big-endian to match record_size 24, so node counts and
                    // pointers must stay below 2^24.
                    saida.WriteByte((byte)(reg >> 16)); saida.WriteByte((byte)(reg >> 8)); saida.WriteByte((byte)reg);
                }
            }
            // A 16-byte zero separator sits between the tree and the data section.
            saida.Write(new byte[16], 0, 16);
            dados.WriteTo(saida);
            // Readers locate the metadata map by searching for this marker followed by the text.
            saida.Write(new byte[] { 0xAB, 0xCD, 0xEF }, 0, 3);
            byte[] marca = Encoding.ASCII.GetBytes("MaxMind.com");
            saida.Write(marca, 0, marca.Length);
            Escrever(saida, new Dictionary<string, object>
            {
                ["node_count"] = (uint)total,
                ["record_size"] = (uint)24,
                ["ip_version"] = (uint)4,
                ["build_epoch"] = (uint)1764547200,
                ["database_type"] = "DBIP-City-Lite",
            });
            return saida.ToArray();
        }

        private static void Escrever(Stream s, object valor)
        {
            if (valor is string texto)
            {
                byte[] b = Encoding.UTF8.GetBytes(texto);
                // Type 2 (string) goes in the top 3 bits and the UTF-8 length in the low 5. This
                // form only holds strings under 29 bytes; "São Paulo" is 10.
                s.WriteByte((byte)((2 << 5) | b.Length));
                s.Write(b, 0, b.Length);
            }
            else if (valor is double d)
            {
                // Type 3 (double), 8 bytes big-endian. The bytes are reversed on the assumption of
                // a little-endian host.
                s.WriteByte((3 << 5) | 8);
                byte[] b = BitConverter.GetBytes(d);
                Array.Reverse(b);
                s.Write(b, 0, 8);
            }
            else if (valor is uint u)
            {
                // Type 6 (uint32), 4 bytes, big-endian.
                s.WriteByte((6 << 5) | 4);
                s.WriteByte((byte)(u >> 24)); s.WriteByte((byte)(u >> 16)); s.WriteByte((byte)(u >> 8)); s.WriteByte((byte)u);
            }
            else
            {
                // Any other value type fails this cast with InvalidCastException.
                var mapa = (Dictionary<string, object>)valor;
                // Type 7 (map), with the entry count in the low 5 bits, so maps must have fewer
                // than 29 entries.
                s.WriteByte((byte)((7 << 5) | mapa.Count));
                foreach (var par in mapa)
                {
                    Escrever(s, par.Key);
                    Escrever(s, par.Value);
                }
            }
        }

        public static byte[] BaseDeTeste()
        {
            // One /24 network and one /15 network, so lookups hit different tree depths.
            return BaseMmdb(("8.8.8.0", 24, 37.4, -122.1, "US", "Mountain View"),
                ("142.250.0.0", 15, -23.5, -46.6, "BR", "São Paulo"));
        }

        // Servidor HTTP de loopback: responde cada pedido com (status, corpo) escolhido por
        // quem o criou a partir do caminho e do corpo recebido.
        public sealed class ServidorHttp : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS pick a free port, and Base reads it back after Start.
            /// </summary>
            private readonly TcpListener _escuta = new TcpListener(IPAddress.Loopback, 0);
            public readonly List<string> Pedidos = new List<string>();
            public string Base => "http://127.0.0.1:" + ((IPEndPoint)_escuta.LocalEndpoint).Port;

            public ServidorHttp(Func<string, string, (int status, byte[] corpo, string cabecalhos)> responder)
            {
                _escuta.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient c;
                        // Accepting fails once Dispose stops the listener, and that ends the
                        // thread.
                        try { c = _escuta.AcceptTcpClient(); } catch { return; }
                        using (c)
                        using (var fluxo = c.GetStream())
                        {
                            var leitor = new StreamReader(fluxo, Encoding.ASCII);
                            string linha = leitor.ReadLine() ?? "";
                            int tamanho = 0;
                            string cab;
                            while (!string.IsNullOrEmpty(cab = leitor.ReadLine()))
                                if (cab.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) tamanho = int.Parse(cab.Substring(15).Trim());
                            var corpo = new char[tamanho];
                            // Read may return fewer characters than asked, so reading loops until
                            // the body is complete.
                            for (int lido = 0; lido < tamanho;) lido += leitor.Read(corpo, lido, tamanho - lido);
                            string caminho = linha.Split(' ').Length > 1 ? linha.Split(' ')[1] : "";
                            lock (Pedidos) Pedidos.Add(caminho + " " + new string(corpo));
                            var r = responder(caminho, new string(corpo));
                            // Every reply closes the connection, so each connection carries one
                            // request. Extra headers must each end in \r\n.
                            byte[] topo = Encoding.ASCII.GetBytes("HTTP/1.1 " + r.status + " X\r\nContent-Length: " + r.corpo.Length +
                                "\r\nConnection: close\r\n" + (r.cabecalhos ?? "") + "\r\n");
                            fluxo.Write(topo, 0, topo.Length);
                            fluxo.Write(r.corpo, 0, r.corpo.Length);
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { _escuta.Stop(); }
        }
    }
}
