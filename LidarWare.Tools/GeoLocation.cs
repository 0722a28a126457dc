/*
 * Holds a plain longitude and latitude pair, the map source and style choices used by the tile
 * code, and the shift from GPS coordinates to the offset grid. ToMars sums two trigonometric
 * series in offsets from 105°E and 35°N. It then turns them into degrees with the radii of
 * curvature at the point's latitude.
 */
namespace LidarWare.Tools
{
    public class GeoLocation
    {
        public double Longitude { get; set; }
        public double Latitude { get; set; }
    }

    public enum MapSource { GoogleMars, Tianditu, OpenStreetMap }

    public enum MapStyle { Color, Shaded, Blank }

    // WGS-84 to GCJ-02, the offset grid that Chinese map tiles are drawn on.
    public static class GPSToMars
    {
        private const double A = 6378245.0;
        private const double EE = 0.00669342162296594323;

        public static GeoLocation ToMars(GeoLocation wgs)
        {
            double lon = wgs.Longitude, lat = wgs.Latitude;
            // Outside this rectangle a copy comes back unshifted, so callers always receive a new
            // object.
            if (lon < 72.004 || lon > 137.8347 || lat < 0.8293 || lat > 55.8271)
            {
                return new GeoLocation { Longitude = lon, Latitude = lat };
            }
            double x = lon - 105.0, y = lat - 35.0;
            double dLat = -100.0 + 2.0 * x + 3.0 * y + 0.2 * y * y + 0.1 * x * y + 0.2 * Math.Sqrt(Math.Abs(x))
                          + Wave(x) + (20.0 * Math.Sin(y * Math.PI) + 40.0 * Math.Sin(y / 3.0 * Math.PI)) * 2.0 / 3.0
                          + (160.0 * Math.Sin(y / 12.0 * Math.PI) + 320 * Math.Sin(y * Math.PI / 30.0)) * 2.0 / 3.0;
            double dLon = 300.0 + x + 2.0 * y + 0.1 * x * x + 0.1 * x * y + 0.1 * Math.Sqrt(Math.Abs(x))
                          + Wave(x) + (20.0 * Math.Sin(x * Math.PI) + 40.0 * Math.Sin(x / 3.0 * Math.PI)) * 2.0 / 3.0
                          + (150.0 * Math.Sin(x / 12.0 * Math.PI) + 300.0 * Math.Sin(x / 30.0 * Math.PI)) * 2.0 / 3.0;
            double radLat = lat / 180.0 * Math.PI;
            double magic = 1 - EE * Math.Sin(radLat) * Math.Sin(radLat);
            double sqrtMagic = Math.Sqrt(magic);
            // The latitude shift is divided by the meridian radius A(1 - EE)/magic^1.5 and the
            // longitude shift by the parallel radius A/sqrt(magic)·cos(lat), each scaled by 180/π,
            // giving degrees.
            dLat = (dLat * 180.0) / ((A * (1 - EE)) / (magic * sqrtMagic) * Math.PI);
            dLon = (dLon * 180.0) / (A / sqrtMagic * Math.Cos(radLat) * Math.PI);
            return new GeoLocation { Longitude = lon + dLon, Latitude = lat + dLat };
        }

        private static double Wave(double x)
        {
            // Term shared by both series.
            return (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0;
        }
    }
}
