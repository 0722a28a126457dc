/*
 * An ArcGIS tiled layer whose tiles are local files from TileRequest.GetTile, downloaded on first
 * use; setting MapSource or MapStyle calls Refresh so the map reloads its tiles.
 */
using ESRI.ArcGIS.Client;

namespace LidarWare.Tools
{
    public class MapTileLayer : TiledMapServiceLayer
    {
        private MapSource _mapSource;
        private MapStyle _mapStyle;

        public MapSource MapSource
        {
            get { return _mapSource; }
            set { _mapSource = value; Refresh(); }
        }

        public MapStyle MapStyle
        {
            get { return _mapStyle; }
            set { _mapStyle = value; Refresh(); }
        }

        public override string GetTileUrl(int level, int row, int col)
        {
            // Returns a local path rather than a web address, null for Blank; a missing tile is
            // downloaded synchronously here.
            return TileRequest.GetTile(MapSource, MapStyle, level, row, col);
        }
    }
}
