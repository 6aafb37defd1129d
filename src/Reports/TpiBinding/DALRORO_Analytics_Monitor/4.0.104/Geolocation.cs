namespace Telerik.Analytics
{
    /// <summary>
    /// Contains the Latitude and Longitude position of the device
    /// </summary>
    public sealed class Geolocation
    {
        /// <summary>
        /// Initializes a new Geolocation instance
        /// </summary>
        /// <param name="latitude">Latitude is a value between -90 and 90</param>
        /// <param name="longitude">Longitude is a value between -180 and 180</param>
        public Geolocation(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>
        /// Latitude value of device ranging from -90 to 90 
        /// </summary>
        public double Latitude { get; private set;  }

        /// <summary>
        /// Longitude value ranging from -180 to 180 
        /// </summary>
        public double Longitude { get; private set;  }
    }
}
