// SUBSTITUTO (stub): a localizacao do Windows (System.Device.Location, do .NET Framework) nao existe
// no Mono. Este assembly de mesmo nome e versao, copiado ao lado do exe, traz so os membros que
// SellaTro.Host.BandejaRede chama. O observador informa a posicao escrita em SELLATRO_LOCALIZACAO
// ("latitude,longitude", cultura invariante); sem a variavel, ou com ela malformada, informa a
// localizacao desligada (Disabled). No Windows vale a copia do proprio framework.
using System;
using System.Globalization;
using System.Threading;

namespace System.Device.Location
{
    public enum GeoPositionStatus
    {
        Ready = 0,
        Initializing = 1,
        NoData = 2,
        Disabled = 3,
    }

    public class GeoCoordinate
    {
        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(T location)
        {
            Location = location;
        }

        public T Location { get; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            Position = position;
        }

        public GeoPosition<T> Position { get; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status)
        {
            Status = status;
        }

        public GeoPositionStatus Status { get; }
    }

    public class GeoCoordinateWatcher : IDisposable
    {
        public const string Variavel = "SELLATRO_LOCALIZACAO";
        private volatile bool ligado;

        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;
        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        // Como no Windows, Start volta logo; a posicao (ou o estado) chega depois, noutra thread.
        public void Start()
        {
            ligado = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string[] partes = (Environment.GetEnvironmentVariable(Variavel) ?? "").Split(',');
                double latitude = 0, longitude = 0;
                bool valida = partes.Length == 2
                    && double.TryParse(partes[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
                    && double.TryParse(partes[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out longitude)
                    && Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180;
                if (!ligado)
                {
                    return;
                }
                if (!valida)
                {
                    StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs(GeoPositionStatus.Disabled));
                    return;
                }
                var posicao = new GeoPosition<GeoCoordinate>(new GeoCoordinate(latitude, longitude));
                PositionChanged?.Invoke(this, new GeoPositionChangedEventArgs<GeoCoordinate>(posicao));
            });
        }

        public void Stop()
        {
            ligado = false;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
