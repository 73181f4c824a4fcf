using System;

namespace SellaTro.Monitor
{
    public sealed class UsoPorta
    {
        public int Porta;
        public bool Entrada;
        public long Bytes60;
        public long BytesSessao;
        public int Conexoes;
        public string Protocolo = "";
    }

    /// <summary>
    /// Quanto um processo usou de UM destino remoto: o par endereço:porta para o qual ele mandou ou de onde recebeu.
    /// É o nível que responde a pergunta que o UsoPorta não pode responder: para onde ele foi.
    /// </summary>
    public sealed class UsoDestino
    {
        public int Porta;
        public string Endereco = "";
        public string Protocolo = "";
        public string Dominio = "";
        public string FonteDominio = "";
        public long Bytes60;
        public long BytesSessao;
        public double RxAgora;
        public double TxAgora;
    }

    public sealed class UsoProcesso
    {
        public int Pid;
        public InfoProcesso Info;
        public long RxSessao;
        public long TxSessao;
        public long Rx60;
        public long Tx60;
        public double RxAgora;
        public double TxAgora;
        public DateTime PrimeiroVisto;
        public DateTime UltimoVisto;
        public int Conexoes;
        public bool Ipv6;
        /// <summary>
        /// Collections start as empty arrays rather than null, so code reading a fresh instance can
        /// loop over them without a null check. Info has no default and stays null until it is
        /// assigned.
        /// </summary>
        public string[] Servicos = new string[0];
        /// <summary>
        /// The series always starts with 60 slots, all zero.
        /// </summary>
        public float[] Serie = new float[60];
        public UsoPorta[] Portas = new UsoPorta[0];
        public UsoDestino[] Destinos = new UsoDestino[0];
    }

    public sealed class Captura
    {
        public DateTime Hora;
        public DateTime Inicio;
        public bool Ativo;
        public int PidProxy;
        public string Erro = "";
        /// <summary>
        /// Each list starts empty, so an instance that carries only Erro can still be enumerated
        /// safely.
        /// </summary>
        public UsoProcesso[] Wifi = new UsoProcesso[0];
        public UsoProcesso[] Ethernet = new UsoProcesso[0];
        public UsoProcesso[] ClientesProxy = new UsoProcesso[0];
    }
}
