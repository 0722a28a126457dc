// Stand-in for the ESRI ArcGIS WPF map client, which no registry serves: only the members that this
// program calls. The map draws the Web Mercator tiles of its tiled layers for its zoom and centre.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using ESRI.ArcGIS.Client.Geometry;

[assembly: XmlnsDefinition("http://schemas.esri.com/arcgis/client/2009", "ESRI.ArcGIS.Client")]

namespace ESRI.ArcGIS.Client
{
    public class Layer
    {
        internal Map Map;

        public string ID { get; set; }

        public event EventHandler InitializationFailed;

        internal void OnInitializationFailed()
        {
            InitializationFailed?.Invoke(this, EventArgs.Empty);
        }

        protected void Refresh()
        {
            Map?.Refresh();
        }
    }

    public abstract class TiledMapServiceLayer : Layer
    {
        // Called off the UI thread; null leaves the tile empty.
        public abstract string GetTileUrl(int level, int row, int col);
    }

    public class LayerCollection : ObservableCollection<Layer>
    {
        public Layer this[string id] => this.FirstOrDefault(l => l.ID == id);
    }

    [ContentProperty("Layers")]
    public class Map : Canvas
    {
        private const double World = 20037508.342789244;
        private int _level = 1;
        private MapPoint _center = new MapPoint(0, 0);

        public LayerCollection Layers { get; } = new LayerCollection();

        public Map()
        {
            ClipToBounds = true;
            Layers.CollectionChanged += (s, e) =>
                {
                    foreach (Layer layer in Layers)
                    {
                        layer.Map = this;
                    }
                    Refresh();
                };
            SizeChanged += (s, e) => Refresh();
        }

        public void Zoom(double factor)
        {
            _level = Math.Clamp(_level + (int)Math.Round(Math.Log2(factor)), 0, 18);
            Refresh();
        }

        /// <summary>
        /// The cast accepts only a MapPoint, so any other geometry throws here, unlike the ArcGIS
        /// Map, whose PanTo centres on any geometry.
        /// </summary>
        public void PanTo(Geometry.Geometry center)
        {
            _center = (MapPoint)center;
            Refresh();
        }

        internal void Refresh()
        {
            Children.Clear();
            int count = 1 << _level;
            double resolution = 2 * World / 256 / count;
            double left = (_center.X + World) / resolution - ActualWidth / 2;
            double top = (World - _center.Y) / resolution - ActualHeight / 2;
            for (int col = (int)Math.Floor(left / 256); col * 256 < left + ActualWidth; col++)
            {
                for (int row = Math.Max(0, (int)Math.Floor(top / 256)); row * 256 < top + ActualHeight && row < count; row++)
                {
                    foreach (var layer in Layers.OfType<TiledMapServiceLayer>())
                    {
                        ShowTile(layer, _level, row, (col % count + count) % count, col * 256 - left, row * 256 - top);
                    }
                }
            }
        }

        private async void ShowTile(TiledMapServiceLayer layer, int level, int row, int col, double x, double y)
        {
            var image = new Image { Width = 256, Height = 256 };
            SetLeft(image, x);
            SetTop(image, y);
            Children.Add(image);
            try
            {
                string url = await Task.Run(() => layer.GetTileUrl(level, row, col));
                if (url != null)
                {
                    image.Source = new BitmapImage(new Uri(url));
                }
            }
            catch (Exception)
            {
                // Any failure to get or load a tile raises InitializationFailed in this stub. In
                // ArcGIS, that event reports a layer that failed to initialise.
                layer.OnInitializationFailed();
            }
        }
    }
}

namespace ESRI.ArcGIS.Client.Bing
{
    public class TileLayer
    {
        public enum LayerType { Road }
    }
}

namespace ESRI.ArcGIS.Client.Geometry
{
    public class Geometry
    {
    }

    public class MapPoint : Geometry
    {
        public MapPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}

namespace ESRI.ArcGIS.Client.Projection
{
    public class WebMercator
    {
        private const double Radius = 6378137;

        public Geometry.Geometry FromGeographic(Geometry.Geometry geographic)
        {
            var point = (Geometry.MapPoint)geographic;
            return new Geometry.MapPoint(point.X * Math.PI / 180 * Radius,
                                         Radius * Math.Log(Math.Tan(Math.PI / 4 + point.Y * Math.PI / 360)));
        }
    }
}
