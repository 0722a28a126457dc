using System.IO;
using System.Net.Http;

namespace LidarWare.Tools
{
    // Map tiles by source and style, kept in a local cache so that a tile is downloaded once.
    public static class TileRequest
    {
        private static readonly HttpClient Http = new HttpClient();

        static TileRequest()
        {
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("PMTracer.TemporalAnalyst/1.0");
        }

        // The registry value that the window's clear button also reads; a per-user folder where it
        // is missing.
        public static string LocalMapPath
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\AVORS");
                    if (key?.GetValue("LocalMapPath") is string path)
                    {
                        return path;
                    }
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LocalMap");
            }
        }

        public static void CheckTileLocalPath()
        {
            Directory.CreateDirectory(LocalMapPath);
        }

        // Blank is a map without tiles, so it has no address.
        public static string GetTileUrl(MapSource source, MapStyle style, int level, int row, int col)
        {
            if (style == MapStyle.Blank)
            {
                return null;
            }
            bool color = style == MapStyle.Color;
            switch (source)
            {
                case MapSource.GoogleMars:
                    return $"http://mt{col % 4}.google.cn/vt/lyrs={(color ? "m" : "p")}&hl=zh-CN&gl=cn&x={col}&y={row}&z={level}";
                case MapSource.Tianditu:
                    string layer = color ? "vec" : "ter";
                    return $"http://t{col % 8}.tianditu.gov.cn/{layer}_w/wmts?SERVICE=WMTS&REQUEST=GetTile&VERSION=1.0.0&LAYER={layer}&STYLE=default&TILEMATRIXSET=w&FORMAT=tiles&TILEMATRIX={level}&TILEROW={row}&TILECOL={col}";
                default:
                    return color
                               ? $"https://tile.openstreetmap.org/{level}/{col}/{row}.png"
                               : $"https://tile.opentopomap.org/{level}/{col}/{row}.png";
            }
        }

        public static string GetTileLocalPath(MapSource source, MapStyle style, int level, int row, int col)
        {
            string folder = source == MapSource.GoogleMars ? "GoogleMap" : source.ToString();
            return Path.Combine(LocalMapPath, folder, style.ToString(), level.ToString(), col.ToString(), row + ".png");
        }

        // The local file of a tile, downloaded first when it is not cached; null for a blank map.
        public static string GetTile(MapSource source, MapStyle style, int level, int row, int col)
        {
            string url = GetTileUrl(source, style, level, row, col);
            string path = GetTileLocalPath(source, style, level, row, col);
            if (url != null && !File.Exists(path))
            {
                byte[] bytes = Http.GetByteArrayAsync(url).Result;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, bytes);
            }
            return url == null ? null : path;
        }
    }
}
