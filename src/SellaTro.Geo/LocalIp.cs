namespace SellaTro.Geo
{
    // Resultado comum de localização por IP.
    public sealed class LocalIp
    {
        public double Latitude;
        public double Longitude;
        /// <summary>
        /// Text fields start empty rather than null until assigned.
        /// </summary>
        public string Pais = "";
        public string NomePais = "";
        public string Cidade = "";
    }
}
