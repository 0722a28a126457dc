/*
 * WPF pieces for the client: a locator showing an arrow and coordinates for the lidar, and two
 * thin wrappers over TextBlock and GroupBox. The locator's three dependency properties share one
 * callback that reruns Update. Changing any of them therefore recomputes the rotation, the
 * projection and the text together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LidarWare.Tools;

namespace LidarWare.LUCDUXClient
{
    // An arrow turned by Heading above the position, shifted to the offset grid while
    // UseMarsProjection is set.
    public class LidarLocatorControl : StackPanel
    {
        public static readonly DependencyProperty LocationProperty =
            DependencyProperty.Register("Location", typeof(GeoLocation), typeof(LidarLocatorControl), new PropertyMetadata(null, Changed));

        public static readonly DependencyProperty HeadingProperty =
            DependencyProperty.Register("Heading", typeof(double), typeof(LidarLocatorControl), new PropertyMetadata(0.0, Changed));

        public static readonly DependencyProperty UseMarsProjectionProperty =
            DependencyProperty.Register("UseMarsProjection", typeof(bool), typeof(LidarLocatorControl), new PropertyMetadata(false, Changed));

        private readonly RotateTransform _rotation = new RotateTransform();
        private readonly TextBlock _position = new TextBlock { Background = Brushes.White };

        public LidarLocatorControl()
        {
            // An arrow pointing up in a 20 × 30 box, turned about its centre by _rotation, so
            // Heading 0 points up and positive angles turn clockwise.
            Children.Add(new Polygon
                {
                    Points = new PointCollection { new Point(10, 0), new Point(20, 30), new Point(10, 22), new Point(0, 30) },
                    Fill = Brushes.Red,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = _rotation
                });
            Children.Add(_position);
            // Location starts null, so the control starts collapsed.
            Update();
        }

        public GeoLocation Location
        {
            get { return (GeoLocation)GetValue(LocationProperty); }
            set { SetValue(LocationProperty, value); }
        }

        public double Heading
        {
            get { return (double)GetValue(HeadingProperty); }
            set { SetValue(HeadingProperty, value); }
        }

        public bool UseMarsProjection
        {
            get { return (bool)GetValue(UseMarsProjectionProperty); }
            set { SetValue(UseMarsProjectionProperty, value); }
        }

        private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((LidarLocatorControl)sender).Update();
        }

        private void Update()
        {
            _rotation.Angle = Heading;
            // Projection runs only for a present location and returns a new object, leaving the
            // bound value untouched.
            var location = Location == null || !UseMarsProjection ? Location : GPSToMars.ToMars(Location);
            Visibility = location == null ? Visibility.Collapsed : Visibility.Visible;
            // Longitude first, five decimals each; empty when there is no location.
            _position.Text = location == null ? "" : $"{location.Longitude:F5}, {location.Latitude:F5}";
        }
    }

    public class MessageHint : TextBlock
    {
        public string Message
        {
            // Message is another name for Text.
            get { return Text; }
            set { Text = value; }
        }
    }

    public class HeaderedToolBarItem : GroupBox
    {
    }
}
