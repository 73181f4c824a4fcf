using System.Collections.Generic;

namespace SellaTro
{
    // ===================== Modelo da visão -- globo =====================

    /// <summary>A parte de um processo num ponto do globo.</summary>
    public sealed class ParteGlobo
    {
        public readonly string ChaveProcesso;
        public readonly string NomeProcesso;
        public readonly int Slot;
        public readonly double Bytes;
        public readonly string Enderecos;
        public readonly string Mascarados;
        public readonly double RxAgora;
        public readonly double TxAgora;
        public readonly string Dominios;

        public ParteGlobo(string chaveProcesso, string nomeProcesso, int slot, double bytes, string enderecos, string mascarados,
            double rxAgora, double txAgora, string dominios)
        {
            // Null strings become empty, so painters never need null checks on these fields.
            ChaveProcesso = chaveProcesso ?? "";
            NomeProcesso = nomeProcesso ?? "";
            Slot = slot;
            Bytes = bytes;
            Enderecos = enderecos ?? "";
            Mascarados = mascarados ?? "";
            RxAgora = rxAgora;
            TxAgora = txAgora;
            Dominios = dominios ?? "";
        }
    }

    /// <summary>Um lugar localizado; os totais somam as partes.</summary>
    public sealed class PontoGlobo
    {
        public readonly double Latitude;
        public readonly double Longitude;
        public readonly string Local;
        public readonly string Pais;
        /// <summary>
        /// City and country name are not set by the constructor. They start empty and are filled in
        /// later.
        /// </summary>
        public string Cidade = "";
        public string NomePais = "";
        public double Bytes;
        public double RxAgora;
        public double TxAgora;
        public readonly List<ParteGlobo> Partes = new List<ParteGlobo>();

        public PontoGlobo(double latitude, double longitude, string local, string pais)
        {
            Latitude = latitude;
            Longitude = longitude;
            // Null place and country codes become empty.
            Local = local ?? "";
            Pais = pais ?? "";
        }

        /// <summary>
        /// The point's totals grow only here. Adding straight to Partes would leave Bytes, RxAgora
        /// and TxAgora out of step.
        /// </summary>
        public void Adicionar(string chaveProcesso, string nomeProcesso, int slot, double bytes, string enderecos, string mascarados,
            double rxAgora, double txAgora, string dominios)
        {
            Partes.Add(new ParteGlobo(chaveProcesso, nomeProcesso, slot, bytes, enderecos, mascarados, rxAgora, txAgora, dominios));
            Bytes += bytes;
            RxAgora += rxAgora;
            TxAgora += txAgora;
        }
    }

    /// <summary>Uma linha de "POR PROGRAMA".</summary>
    public sealed class ProcessoGlobo
    {
        public readonly string Chave;
        public readonly string Nome;
        public readonly int Slot;
        public readonly double Bytes;
        public readonly string Texto;
        public readonly int Destinos;
        public readonly int Paises;

        public ProcessoGlobo(string chave, string nome, int slot, double bytes, string texto, int destinos, int paises)
        {
            // Null key, name and text become empty.
            Chave = chave ?? "";
            Nome = nome ?? "";
            Slot = slot;
            Bytes = bytes;
            Texto = texto ?? "";
            Destinos = destinos;
            Paises = paises;
        }
    }

    /// <summary>Qual cartão de origem o globo mostra.</summary>
    public static class OrigemEnderecoGlobo
    {
        /// <summary>
        /// An empty string means no origin card is shown.
        /// </summary>
        public const string CartaoNenhum = "";
        public const string CartaoProposto = "proposto";
        public const string CartaoEscolher = "escolher";
        public const string CartaoWindows = "windows";
    }

    /// <summary>O que o globo pinta: o resultado do modelo, a origem e os textos da interface.</summary>
    public class VisaoGlobo
    {
        public bool Disponivel;
        public string Estado = "";
        public int NaoLocalizados;
        public List<PontoGlobo> Pontos = new List<PontoGlobo>();
        public List<ProcessoGlobo> Processos = new List<ProcessoGlobo>();
        public string Rodape = "";
        public string TextoAcao = "";
        public bool TemOrigem;
        public double OrigemLatitude;
        public double OrigemLongitude;
        public string OrigemLocal = "";
        public string OrigemFonte = "";
        /// <summary>
        /// Starts with no origin card.
        /// </summary>
        public string CartaoOrigem = OrigemEnderecoGlobo.CartaoNenhum;
        public bool OfereceWindows;
        public string CartaoTitulo = "";
        public string CartaoDetalhe = "";
    }

    /// <summary>Polígonos do mapa plano: nomes, início e quantidade de pontos de cada um.</summary>
    public class MapaVetorial
    {
        /// <summary>
        /// Polygon i uses Longitudes and Latitudes from Inicio[i] for Quantidade[i] points. The
        /// arrays are kept as given, without copying or a length check.
        /// </summary>
        public readonly string[] Nomes;
        public readonly int[] Inicio;
        public readonly int[] Quantidade;
        public readonly double[] Longitudes;
        public readonly double[] Latitudes;

        public MapaVetorial(string[] nomes, int[] inicio, int[] quantidade, double[] longitudes, double[] latitudes)
        {
            Nomes = nomes;
            Inicio = inicio;
            Quantidade = quantidade;
            Longitudes = longitudes;
            Latitudes = latitudes;
        }
    }
}
