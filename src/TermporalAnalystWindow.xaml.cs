/*
 * Shows lidar records fetched by a shared DataLoader in one of seven swappable data views, next to
 * a tiled map and a location marker. The loading control raises RawDataLoaded once per record, and
 * each record is appended to RawDatas on the UI thread. The loader's DownloadingDataBegin and
 * DownloadingDataEnd bracket a download: the first clears the collection and the second
 * recalculates. Changing the algorithm selection, the view, the resolution, the compute parameters
 * or turning compression off all end in the same LoadCaculatedDataAsync call, using the current
 * view's SelectedAlgrithms and the loading control's DataRange. Events that may arrive off the UI
 * thread reach dependency properties and collections through Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Bing;
using ESRI.ArcGIS.Client.Geometry;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using LidarWare.LUCDUXClient;
using LidarWare.Tools;
using PMTracerRemoter;
using MultiWaveLengthExtDataLoader;
using MultiWaveLengthExtUIElement;

namespace PMTracer.TemporalAnalyst
{
    public partial class TermporalAnalystWindow : Window
    {
        /// <summary>
        /// Set on the first Loaded event so the marker bindings and the initial zoom run only once,
        /// even if Loaded is raised again.
        /// </summary>
        private bool _contendLoaded = false;
        #region properties definitions

        /// <summary>
        /// Holds every record of the current download; each data view's RawDatasProperty is bound
        /// to it in ViewSelector_SelectionChanged, and the constructor replaces the null default
        /// before any view exists.
        /// </summary>
        public static readonly DependencyProperty RawDatasProperty =
            DependencyProperty.Register("RawDatas", typeof (ObservableDataSource<LidarRawData>),
                                        typeof (TermporalAnalystWindow), new FrameworkPropertyMetadata(null));

        public ObservableDataSource<LidarRawData> RawDatas
        {
            get { return (ObservableDataSource<LidarRawData>) GetValue(RawDatasProperty); }
            set { SetValue(RawDatasProperty, value); }
        }

        /// <summary>
        /// Filled through the binding set in ViewSelector_SelectionChanged from the current view's
        /// SelectedData; the marker's Location and Heading bindings read it, and the overlap dialog
        /// gets its value.
        /// </summary>
        public static readonly DependencyProperty SelectedDataProperty =
            DependencyProperty.Register("SelectedData", typeof (LidarRawData), typeof (TermporalAnalystWindow),
                                        new FrameworkPropertyMetadata(null));

        public LidarRawData SelectedData
        {
            get { return (LidarRawData) GetValue(SelectedDataProperty); }
            set { SetValue(SelectedDataProperty, value); }
        }

        /// <summary>
        /// Defaults to false and uses a change callback; only a change to false has an effect here.
        /// </summary>
        public static readonly DependencyProperty EnableDataCompressionProperty =
            DependencyProperty.Register("EnableDataCompression", typeof (bool), typeof (TermporalAnalystWindow),
                                        new FrameworkPropertyMetadata(false, OnEnableDataCompressionPropertyChanged));

        public bool EnableDataCompression
        {
            get { return (bool) GetValue(EnableDataCompressionProperty); }
            set { SetValue(EnableDataCompressionProperty, value); }
        }

        /// <summary>
        /// A dependency-property callback must be static, so it casts the sender back to the window
        /// and passes on the new value.
        /// </summary>
        private static void OnEnableDataCompressionPropertyChanged(DependencyObject sender,
                                                                   DependencyPropertyChangedEventArgs args)
        {
            ((TermporalAnalystWindow) sender).OnEnableDataCompressionChanged((bool) args.NewValue);
        }

        /// <summary>
        /// Turning compression off removes the loader's configuration and recalculates at full
        /// resolution. Turning it on does nothing here: a configuration is only set when
        /// BtnApplyResolution_Click runs.
        /// </summary>
        private void OnEnableDataCompressionChanged(bool isEnabled)
        {
            if (!isEnabled)
            {
                _dataLoader.DataCompressionConfiguration = null;
                _dataLoader.LoadCaculatedDataAsync(_dataView.SelectedAlgrithms, _dataLoadingControl.DataRange);
            }
        }

        /// <summary>
        /// When true, the device's parameters from the proxy replace the loader's on each Located
        /// state, and BtnChange_Click loads the loading control's defaults. When false, a custom
        /// parameter file is in use.
        /// </summary>
        public static readonly DependencyProperty UseDefaultAlgorithmParamProperty =
            DependencyProperty.Register("UseDefaultAlgorithmParam", typeof (bool), typeof (TermporalAnalystWindow),
                                        new UIPropertyMetadata(true));

        public bool UseDefaultAlgorithmParam
        {
            get { return (bool) GetValue(UseDefaultAlgorithmParamProperty); }
            set { SetValue(UseDefaultAlgorithmParamProperty, value); }
        }

        /// <summary>
        /// Only the Located state does anything. For a new unit ID the loader takes the proxy's ID
        /// and parameters unconditionally, and the flag is reset to true, so a custom file chosen
        /// for the previous unit is dropped. For the same unit the parameters are refreshed only
        /// while defaults are in use. The flag is read inside the dispatcher call because a
        /// dependency property must be accessed on the UI thread.
        /// </summary>
        private void Instance_ActiveStatuChanged(object sender, ActiveStateChangedEventArgs e)
        {
            switch (e.State)
            {
                case RemoterState.Idle:
                    break;
                case RemoterState.Located:
                    if (_dataLoader.UnitID != Proxy.Instance.ID)
                    {
                        _dataLoader.UnitID = Proxy.Instance.ID;
                        _dataLoader.AlgrithmParams = Proxy.Instance.AlgrithmParams;
                        Dispatcher.BeginInvoke(new Action(() =>
                            {
                                UseDefaultAlgorithmParam = true;
                            }));
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(
                                                   () =>
                                                       {
                                                           if(UseDefaultAlgorithmParam)
                                                            _dataLoader.AlgrithmParams = Proxy.Instance.AlgrithmParams;
                                                       }));
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Recalculates with the view's new algorithm set. This is skipped while DataRange is null,
        /// which is before any range has been chosen to load.
        /// </summary>
        private void DataView_SelectedAlgrithmsChanged(object sender, SelectedAlgrithmsChangedEventArgs e)
        {
            if (_dataLoadingControl.DataRange != null)
            {
                _dataLoader.LoadCaculatedDataAsync(e.SelectedValue, _dataLoadingControl.DataRange);
            }
        }

        /// <summary>
        /// The array in the metadata is a single default instance, shared by every window that does
        /// not set its own value.
        /// </summary>
        public static readonly DependencyProperty AvaliableGraphProjectionsProperty =
            DependencyProperty.Register("AvaliableGraphProjections", typeof (GraphProjection[]),
                                        typeof (TermporalAnalystWindow),
                                        new FrameworkPropertyMetadata(new[]
                                                                          {
                                                                              GraphProjection.XLine,
                                                                              GraphProjection.XTime,
                                                                              GraphProjection.XY
                                                                          }));


        public GraphProjection[] AvaliableGraphProjections
        {
            get { return (GraphProjection[]) GetValue(AvaliableGraphProjectionsProperty); }
            set { SetValue(AvaliableGraphProjectionsProperty, value); }
        }

        /// <summary>
        /// The map style combo lists these values through MapStyles; the constructor selects the
        /// first one.
        /// </summary>
        private MapStyle[] _avaliableMapStyles = new[]
                                                            {
                                                                MapStyle.Color,
                                                                MapStyle.Shaded,
                                                                MapStyle.Blank
                                                            };

        /// <summary>
        /// Three sources for the map source combo; MapSource_SelectionChanged derives
        /// UseMarsProjection from the chosen one.
        /// </summary>
        private MapSource[] _avaliableMapSources = new[]
                                                       {
                                                           MapSource.GoogleMars,
                                                           MapSource.Tianditu,
                                                           MapSource.OpenStreetMap
                                                       };

        /// <summary>
        /// The Category attribute from System.ComponentModel groups these two properties under
        /// "Map" in property grids.
        /// </summary>
        [Category("Map")]
        public MapStyle[] MapStyles
        {
            get { return _avaliableMapStyles; }
        }

        [Category("Map")]
        public MapSource[] MapSources
        {
            get { return _avaliableMapSources; }
        }

        /// <summary>
        /// Both arrays are filled in the constructor from comma-separated settings and exposed
        /// through plain getters, without change notification.
        /// </summary>
        private int[] _avaliableTimeResolutions = null;

        private int[] _avaliableSpaceResolutions = null;

        /// <summary>
        /// Default 0; BtnApplyResolution_Click copies it into
        /// DataCompressionConfiguration.TimeResolution.
        /// </summary>
        public static readonly DependencyProperty SelectedTimeResolutionProperty =
            DependencyProperty.Register("SelectedTimeResolution", typeof (int), typeof (TermporalAnalystWindow),
                                        new PropertyMetadata(0));

        /// <summary>
        /// Default 15; BtnApplyResolution_Click copies it into
        /// DataCompressionConfiguration.RangeResolution.
        /// </summary>
        public static readonly DependencyProperty SelectedSpaceResolutionProperty =
            DependencyProperty.Register("SelectedSpaceResolution", typeof (int), typeof (TermporalAnalystWindow),
                                        new PropertyMetadata(15));

        /// <summary>
        /// Defaults to true. MapSource_SelectionChanged sets it, GPSLocateButton_Click reads it,
        /// and the marker control is bound to it.
        /// </summary>
        public static readonly DependencyProperty UseMarsProjectionProperty =
            DependencyProperty.Register("UseMarsProjection", typeof (bool), typeof (TermporalAnalystWindow),
                                        new PropertyMetadata(true));

        public int SelectedTimeResolution
        {
            get { return (int) GetValue(SelectedTimeResolutionProperty); }
            set { SetValue(SelectedTimeResolutionProperty, value); }
        }

        public int SelectedSpaceResolution
        {
            get { return (int) GetValue(SelectedSpaceResolutionProperty); }
            set { SetValue(SelectedSpaceResolutionProperty, value); }
        }

        public int[] AvaliableTimeResolutions
        {
            get { return _avaliableTimeResolutions; }
        }

        public int[] AvaliableSpaceResolutions
        {
            get { return _avaliableSpaceResolutions; }
        }

        public bool UseMarsProjection
        {
            get { return (bool) GetValue(UseMarsProjectionProperty); }
            set { SetValue(UseMarsProjectionProperty, value); }
        }

        #endregion
    }

    public partial class TermporalAnalystWindow : Window
    {
        /// <summary>
        /// The window creates one loader and shares it with the loading control, every data view,
        /// and the export, overlap and multi-wavelength dialogs.
        /// </summary>
        private DataLoader _dataLoader;
        /// <summary>
        /// The view currently shown; ViewSelector_SelectionChanged detaches it and replaces it.
        /// </summary>
        private DataView _dataView;
        /// <summary>
        /// The last custom parameter file path accepted in BtnChange_Click; the dialog receives it
        /// again the next time it opens.
        /// </summary>
        private string _customParamFile;

        public TermporalAnalystWindow()
        {
            TileRequest.CheckTileLocalPath();
            // For example, a setting of "1,5,10" gives {1, 5, 10}. int.Parse accepts surrounding
            // spaces, but an empty entry such as one left by a trailing comma throws, and the
            // window is then not constructed.
            string[] timeRes = Properties.Settings.Default.TimeResolutions.Split(',');
            List<int> listTimeRes = new List<int>();
            foreach (var value in timeRes)
            {
                listTimeRes.Add(int.Parse(value));
            }
            _avaliableTimeResolutions = listTimeRes.ToArray();

            string[] spaceRes = Properties.Settings.Default.SpaceResolutions.Split(',');
            List<int> listSpaceRes = new List<int>();
            foreach (var value in spaceRes)
            {
                listSpaceRes.Add(int.Parse(value));
            }
            _avaliableSpaceResolutions = listSpaceRes.ToArray();
            // This creates the named controls used below (_dataLoadingControl, _mapStyle, map,
            // viewSelector), so the lines after it must stay after it.
            InitializeComponent();
            Title = Properties.Settings.Default.WindowTitle;
            #region data bindings definitions

            // The collection and loader exist before SelectedIndex is set below, because building
            // the first view binds to RawDatas and hands it _dataLoader.
            RawDatas = new ObservableDataSource<LidarRawData>();
            _dataLoader = DataLoaderBuilder.Build();
            _dataLoader.Dignostic = Properties.Settings.Default.Dignostic;
            // The setting holds the method as an int; BtnChange_Click writes it back the same way
            // when the user asks for a new default.
            _dataLoader.ExtinctionCoefficientMethod = (ExtinctionCoefficientMethod) Properties.Settings.Default.DefaultExtMethod;
            if (_dataLoader == null)
            {
                MessageBox.Show("Invalid data loader.");
                Application.Current.Shutdown();
            }
            // The loading control now drives downloads on this loader; its RawDataLoaded and the
            // loader's begin/end events feed RawDatas.
            _dataLoadingControl.DataLoader = _dataLoader;

            _dataLoadingControl.RawDataLoaded += DataLoadingControl_RawDataLoaded;
            _dataLoader.DownloadingDataBegin += DataLoader_DownloadingDataBegin;
            _dataLoader.DownloadingDataEnd += DataLoader_DownloadingDataEnd;
            _mapStyle.SelectionChanged += MapStyle_SelectionChanged;
            _mapSource.SelectionChanged += MapSource_SelectionChanged;
            // Index 0 selects the first view, the one with raw data and extinction coefficient.
            viewSelector.SelectedIndex = 0;
            
            Proxy.Instance.ActiveStatuChanged += Instance_ActiveStatuChanged;
            // The address comes from settings; Located states from the proxy later set the
            // loader's unit ID and parameters.
            Proxy.Instance.URLString = Properties.Settings.Default.TerminalAddress;
            Loaded += TermporalAnalystWindow_Loaded;
            _mapStyle.SelectedItem = MapStyle.Color;
            // Called directly to apply the combo's current source to the map layer and set
            // UseMarsProjection at startup. The handler ignores its arguments, so passing nulls is
            // enough.
            MapSource_SelectionChanged(null, null);
            multiWaveLengthContainner.Visibility = Properties.Settings.Default.EnableMultiWaveLength
                                                       ? Visibility.Visible
                                                       : Visibility.Collapsed;
            // The button that clears local map folders appears only in diagnostic mode.
            btnClearLocalMapData.Visibility = Properties.Settings.Default.Dignostic ? Visibility.Visible : Visibility.Collapsed;
        }

        void TermporalAnalystWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_contendLoaded)
            {
                return;
            }
            _contendLoaded = true;
            
            // The binding paths run through this window's SelectedData, so the marker follows
            // whichever record the current view selects, even after the view is swapped.
            _gps.SetBinding(LidarLocatorControl.LocationProperty, new Binding("SelectedData.Location") { Source = this });
            _gps.SetBinding(LidarLocatorControl.UseMarsProjectionProperty, new Binding("UseMarsProjection") { Source = this });
            _gps.SetBinding(LidarLocatorControl.HeadingProperty, new Binding("SelectedData.Heading") { Source = this });

            map.Zoom(3);

        }

        #endregion

        private void DataLoadingControl_RawDataLoaded(object sender, DataQueryRespondEventArgs e)
        {
            // Records are queued to the UI thread in arrival order, and dispatcher operations of
            // equal priority run in order, so the collection keeps the download order.
            Dispatcher.BeginInvoke(new Action(() => { RawDatas.Collection.Add(e.Data); }));
        }

        private void DataLoader_DownloadingDataBegin(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Updates are suspended before the clear, so records added during the download
                    // do not redraw the plots one by one. Because this runs through the
                    // dispatcher, it is queued ahead of the RawDataLoaded appends of the same
                    // download.
                    RawDatas.SuspendUpdate();
                    RawDatas.Collection.Clear();
                }));
        }

        private void DataLoader_DownloadingDataEnd(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Resumes the updates suspended at the start of the download, then computes
                    // the selected algorithms over the newly loaded records.
                    RawDatas.ResumeUpdate();
                    _dataLoader.LoadCaculatedDataAsync(_dataView.SelectedAlgrithms, _dataLoadingControl.DataRange);
                }));
        }

        #region event handlers

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // With no records there is nothing to export, so no dialog opens.
            if (RawDatas == null || RawDatas.Collection.Count == 0)
            {
                return;
            }
            // The dialog gets the live collection and the loader, and uses the current view's
            // algorithm set as its initial selection.
            ExportDialog dlg = new ExportDialog
                                   {
                                       SelectedAlgorithms = _dataView.SelectedAlgrithms,
                                       Datas = RawDatas.Collection,
                                       DataLoader = _dataLoader,
                                       Owner = this,
                                       WindowStartupLocation = WindowStartupLocation.CenterOwner
                                   };
            dlg.ShowDialog();
        }

        #endregion

        private void GPSLocateButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the current view's selected record, not the window's SelectedData property,
            // although that property is bound to it.
            if (_dataView == null || _dataView.SelectedData == null)
            {
                return;
            }
            var coordinateConverter = new ESRI.ArcGIS.Client.Projection.WebMercator();
            MapPoint xyLocation = null;
            // The point is first converted with GPSToMars.ToMars when the chosen map source sets
            // UseMarsProjection, so the pan target matches the tiles.
            if (UseMarsProjection)
            {
                GeoLocation geoLocation = GPSToMars.ToMars(_dataView.SelectedData.Location);
                xyLocation = new MapPoint(geoLocation.Longitude, geoLocation.Latitude);
            }
            else
            {
                // MapPoint takes X as longitude and Y as latitude.
                xyLocation = new MapPoint(_dataView.SelectedData.Location.Longitude, _dataView.SelectedData.Location.Latitude);
            }
            // The map is panned in projected coordinates, so the geographic point goes through
            // WebMercator.FromGeographic first.
            Geometry xyCenter = coordinateConverter.FromGeographic(xyLocation);
            map.PanTo(xyCenter);
        }


        private void ViewSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Detaches the old view completely: it is removed from the container, unsubscribed,
            // cleared of bindings and unlinked from the loader, so it no longer reacts to window
            // or loader changes.
            if (_dataView != null)
            {
                dataViewContainner.Content = null;
                _dataView.SelectedAlgrithmsChanged -= DataView_SelectedAlgrithmsChanged;
                BindingOperations.ClearAllBindings(_dataView);
                _dataView.DataLoader = null;
                _dataView = null;
            }

            // Indices 0 to 6 map to the seven views. Each starts with its own combination of
            // Algrithm flags, joined with |.
            switch (viewSelector.SelectedIndex)
            {
                case 0:
                    _dataView = new DoublePlotterDataView {SelectedAlgrithms = Algrithm.RawData | Algrithm.ExtCoeff};
                    break;
                case 1:
                    _dataView = new AODDataView {SelectedAlgrithms = Algrithm.RawData | Algrithm.AODProfile};
                    break;
                case 2:
                    _dataView = new AtmoTransDataView {SelectedAlgrithms = Algrithm.RawData | Algrithm.AtmoTrans};
                    break;
                case 3:
                    _dataView = new HorExtCoeffDataView
            {
                SelectedAlgrithms = Algrithm.MieScattering | Algrithm.EAOD | Algrithm.HorExtCoeff
            };
                    break;
                case 4:
                    _dataView = new SpaceLayersDataView { SelectedAlgrithms = Algrithm.RawData };
                    break;
                case 5:
                    _dataView = new WeatherView { SelectedAlgrithms = Algrithm.RawData };
                    break;
                case 6:
                    _dataView = new RunningParamsDataView { SelectedAlgrithms = Algrithm.RawData };
                    break;
                default:
                    break;
            }
            // Diagnostic mode takes precedence and offers 20 algorithms. Otherwise a
            // single-channel device gets 9 and any other device gets 13.
            if (Properties.Settings.Default.Dignostic)
            {
                _dataView.AvaliableAlgrithms = new[]
                                                   {
                                                       Algrithm.ExtCoeff_Alpha355, Algrithm.ExtCoeff_Alpha532, Algrithm.RawData, Algrithm.ExtCoeff,
                                                       Algrithm.Visibility, Algrithm.AtmoTrans_OneWay, Algrithm.AtmoTrans_TwoWay, Algrithm.AODSmooth, Algrithm.AOD, Algrithm.Visibility_Smooth,
                                                       Algrithm.AtmoTrans_OneWaySmooth, Algrithm.AtmoTrans_TwoWaySmooth, Algrithm.AtmoTrans532_OneWay, Algrithm.AtmoTrans355_OneWay, Algrithm.Temperature,
                                                       Algrithm.Pressure, Algrithm.Humidity, Algrithm.PM2P5, Algrithm.PM10, Algrithm.VisibilityScattering
                                                   };
            }
            else
            {
                if (Properties.Settings.Default.IsSingleChannel)
                {
                    _dataView.AvaliableAlgrithms = new[]
                                                   {
                                                       Algrithm.RawData, Algrithm.Visibility, Algrithm.AtmoTrans_OneWaySmooth, Algrithm.AtmoTrans_OneWay, Algrithm.AtmoTrans_TwoWaySmooth,
                                                       Algrithm.AtmoTrans532_OneWay, Algrithm.AtmoTrans355_OneWay, Algrithm.PM2P5, Algrithm.PM10
                                                   };
                }
                else
                {
                    _dataView.AvaliableAlgrithms = new[]
                                                   {
                                                       Algrithm.RawData, Algrithm.ExtCoeff, Algrithm.Visibility, Algrithm.AtmoTrans_TwoWay, Algrithm.AtmoTrans_OneWaySmooth, Algrithm.AtmoTrans_OneWay, Algrithm.AODSmooth, Algrithm.AOD,
                                                       Algrithm.AtmoTrans_TwoWaySmooth, Algrithm.AtmoTrans532_OneWay, Algrithm.AtmoTrans355_OneWay, Algrithm.PM2P5, Algrithm.PM10
                                                   };
                }
            }
            // The range limit checkbox, the range text box and the projection selector drive the
            // new view through bindings. These are the bindings that ClearAllBindings removes
            // again on the next switch.
            _dataView.SetBinding(DataView.EnableRangeLimitProperty,
                                new Binding {Path = new PropertyPath("IsChecked"), Source = enalbeRangeLimitation});
            _dataView.SetBinding(DataView.RangeLimitationProperty,
                                new Binding {Path = new PropertyPath("Text"), Source = txtRangeLimitation});
            _dataView.SetBinding(DataView.GraphProjectionProperty,
                                new Binding {Path = new PropertyPath("SelectedItem"), Source = projectionSelector});
            _dataView.SetBinding(DataView.RawDatasProperty, new Binding { Path = new PropertyPath("RawDatas"), Source = this });
            // This binding replaces the window's previous SelectedData binding, so the marker now
            // follows the new view.
            SetBinding(SelectedDataProperty, new Binding { Path = new PropertyPath("SelectedData"), Source = _dataView });
            // The loader and the event are attached only after the view is configured. The initial
            // load below runs only if a range has already been chosen.
            _dataView.DataLoader = _dataLoader;
            _dataView.SelectedAlgrithmsChanged += DataView_SelectedAlgrithmsChanged;

            dataViewContainner.Content = _dataView;
            if (_dataLoadingControl.DataRange != null)
            {
                _dataLoader.LoadCaculatedDataAsync(_dataView.SelectedAlgrithms, _dataLoadingControl.DataRange);
            }
        }

        private void BtnApplyResolution_Click(object sender, RoutedEventArgs e)
        {
            // Builds the compression settings from the two selected resolutions. This leaves
            // EnableDataCompression unchanged; that property only matters when it is turned off.
            DataCompressionConfiguration config = new DataCompressionConfiguration()
            {
                TimeResolution = SelectedTimeResolution,
                RangeResolution = SelectedSpaceResolution
            };
            _dataLoader.DataCompressionConfiguration = config;
            _dataLoader.LoadCaculatedDataAsync(_dataView.SelectedAlgrithms, _dataLoadingControl.DataRange);
        }

        private void TileLayer_InitializationFailed(object sender, EventArgs e)
        {
            // Either map layer failing to initialize shows the same failure text, and nothing in
            // this window hides it again.
            txtLoadMapFailed.Visibility = Visibility.Visible;
        }

        private void ArcGISTiledMapServiceLayer_InitializationFailed(object sender, EventArgs e)
        {
            txtLoadMapFailed.Visibility = Visibility.Visible;
        }

        private void MapStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The style is applied only when the layer named "mapLayer" is a MapTileLayer; any
            // other layer type is left unchanged.
            if (map.Layers["mapLayer"] is MapTileLayer)
            {
                (map.Layers["mapLayer"] as MapTileLayer).MapStyle = (MapStyle)_mapStyle.SelectedItem;
            }
        }

        private void MapSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (map.Layers["mapLayer"] as MapTileLayer).MapSource = (MapSource) _mapSource.SelectedItem;
            // Only one of the three sources sets UseMarsProjection to true; the other two set it
            // to false, and any other value leaves it unchanged.
            switch ((MapSource)_mapSource.SelectedValue)
            {
                case MapSource.Tianditu:
                    UseMarsProjection = false;
                    break;
                case MapSource.GoogleMars:
                    UseMarsProjection = true;
                    break;
                case MapSource.OpenStreetMap:
                    UseMarsProjection = false;
                    break;
                default:
                    break;
            }
        }
        private void BtnChange_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens with the window's current flag and the loader's current methods and
            // range, so cancelling leaves everything as it was.
            SetComputeParamDlg dlg = new SetComputeParamDlg
                                         {
                                             Dignostic = Properties.Settings.Default.Dignostic,
                                             UseDefaultParam = UseDefaultAlgorithmParam,
                                             Owner = this,
                                             WindowStartupLocation = WindowStartupLocation.CenterOwner
                                         };
            if (_dataLoadingControl.DefaultAlgrithmParams != null)
            {
                // A deep copy is passed, so edits made in the dialog cannot change the loading
                // control's default parameters.
                dlg.DefaultParams = _dataLoadingControl.DefaultAlgrithmParams.DeepClone();
            }
            dlg.CPFFileName = _customParamFile;
            dlg.ParticulateMatterMethod = _dataLoader.ParticulateMatterMethod;
            dlg.ExtinctionCoefficientMethod = _dataLoader.ExtinctionCoefficientMethod;
            dlg.AtmoTransmittanceMode = _dataLoader.AtmoTransmittanceMode;
            dlg.AtmoTransmittanceRange = _dataLoader.AtmoTransmittanceRange;
            dlg.Owner = this;
            // Only an accepted dialog copies its values back and triggers a recalculation.
            if ((bool)dlg.ShowDialog())
            {
                UseDefaultAlgorithmParam = dlg.UseDefaultParam;
                _dataLoader.ParticulateMatterMethod = dlg.ParticulateMatterMethod;
                _dataLoader.ExtinctionCoefficientMethod = dlg.ExtinctionCoefficientMethod;
                _dataLoader.AtmoTransmittanceMode = dlg.AtmoTransmittanceMode;
                _dataLoader.AtmoTransmittanceRange = dlg.AtmoTransmittanceRange;
                // The extinction method is saved as an int to user settings, where the constructor
                // reads it on the next start.
                if (dlg.SetDefaultExtMethod)
                {
                    Properties.Settings.Default.DefaultExtMethod = (int) dlg.ExtinctionCoefficientMethod;
                    Properties.Settings.Default.Save();
                }
                if (UseDefaultAlgorithmParam)
                {
                    _dataLoader.AlgrithmParams = _dataLoadingControl.DefaultAlgrithmParams;
                }
                else
                {
                    // The path is kept even if loading fails, so the dialog shows the same file
                    // again next time.
                    _customParamFile = dlg.CPFFileName;
                    try
                    {
                        // Any exception while reading the XML file, or while uploading the
                        // parameters when SyncParams is set, is handled below. The handler shows a
                        // message with the file path and falls back to the device defaults with
                        // the flag set to true.
                        AlgrithmParams @params = Serializer.FromXMLFile<AlgrithmParams>(_customParamFile);
                        _dataLoader.AlgrithmParams = @params;
                        if (dlg.SyncParams)
                        {
                            _dataLoadingControl.UploadAlgrithmParams(@params);
                        }
                    }
                    catch
                    {
                        MessageBox.Show(string.Format("加载反演参数文件失败，使用设备默认的反演参数，请检查文件\n{0}", _customParamFile));
                        UseDefaultAlgorithmParam = true;
                        _dataLoader.AlgrithmParams = _dataLoadingControl.DefaultAlgrithmParams;
                    }
                }
                // Recalculates in every accepted case, whether defaults, a custom file or the
                // fallback is used.
                _dataLoader.LoadCaculatedDataAsync(_dataView.SelectedAlgrithms, _dataLoadingControl.DataRange);
            }
            dlg = null;
        }

        private void BtnMultiWaveLengthCompute_Click(object sender, RoutedEventArgs e)
        {
            
            // The records are copied into a new list, so a download that starts while the dialog
            // is open does not change its input. The loader's unit, parameters and methods are
            // copied as they are now, and Dignostic is always true for this dialog.
            MultiExtWindow dlg = new MultiExtWindow
                                     {
                                         MultiExtDataLoader =
                                             new MultiExtDataLoader
                                                 {
                                                     RawDatas = new List<LidarRawData>(RawDatas.Collection),
                                                     UnitID = _dataLoader.UnitID,
                                                     AlgrithmParams = _dataLoader.AlgrithmParams,
                                                     ParticulateMatterMethod=
                                         _dataLoader.ParticulateMatterMethod,
                                         ExtinctionCoefficientMethod=
                                             _dataLoader.ExtinctionCoefficientMethod,
                                         AtmoTransmittanceMode=
                                             _dataLoader.AtmoTransmittanceMode,
                                         AtmoTransmittanceRange=
                                             _dataLoader.AtmoTransmittanceRange,
                                                    UseDefaultMultiExtComputeParam = true,
                                                    Dignostic=true
                                             },
                                         Owner = this,
                                         WindowStartupLocation = WindowStartupLocation.CenterOwner
                                     };
            dlg.ShowDialog();
           
        }

        private void BtnClearLocalMapData_Click(object sender, RoutedEventArgs e)
        {
            // Deleting folders can take long, so it runs on a worker thread, and messages reach
            // the panel through the dispatcher. Nothing happens when the registry key is missing; a
            // failure (a missing path value, a locked folder) is shown in the panel.
            new System.Threading.Thread(new System.Threading.ParameterizedThreadStart((param) =>
                {
                    try
                    {
                        // The path is read from a LocalMachine registry value. If it is missing,
                        // GetDirectories receives null, and the exception it throws reaches the
                        // catch below.
                        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\AVORS");
                        if (key != null)
                        {
                            string localMapPath = (string) key.GetValue("LocalMapPath");
                            key.Close();
                            var directories = Directory.GetDirectories(localMapPath);
                            // Only the immediate subfolders are considered; each deleted folder is
                            // removed with its contents.
                            for (int i = 0; i < directories.Length; i++)
                            {
                                // Each lambda gets its own copy of the 1-based counter, because a
                                // for loop variable is shared across iterations and could change
                                // before the queued message runs. With three folders the panel
                                // shows 1, 2, 3.
                                int count = i + 1;
                                Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        _messagePanel.Message = string.Format("清理旧版地图文件夹 ... {0}",
                                                                              count);
                                    }));
                                // Contains checks the whole path returned by GetDirectories, not
                                // only the folder name. Folders whose path contains any of the
                                // four listed names are kept.
                                if (directories[i].Contains("GoogleMap") || directories[i].Contains("AMap") || directories[i].Contains("BaiduMap")||directories[i].Contains("Tianditu"))
                                {
                                    continue;
                                }
                                Directory.Delete(directories[i], true);
                            }
                            Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    _messagePanel.Message = "清理旧版地图完成 ... ";
                                }));
                            // Leaves the completion message visible for a second before clearing
                            // it. The sleep runs on the worker thread, so the UI does not block.
                            System.Threading.Thread.Sleep(1000);
                            Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    _messagePanel.Message = string.Empty;
                                }));
                        }
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                            {
                                _messagePanel.Message = string.Format("清理旧版地图失败 ... {0}", ex.Message);
                            }));
                    }
                })).Start();
        }

        private void BtnCalculateOverlap_Click(object sender, RoutedEventArgs e)
        {
            // The window's current SelectedData is passed as is, including null when no record is
            // selected, together with the shared loader; the dialog is modal.
            var dlg = new LidarOverlapTools.UIElement.OverlapControl
                      {
                          SelectedData = SelectedData,
                          DataLoader = _dataLoader,
                          Owner = this,
                          WindowStartupLocation = WindowStartupLocation.CenterOwner
                      };
            dlg.ShowDialog();
        }
    }
}
