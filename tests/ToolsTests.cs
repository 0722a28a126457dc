/*
 * Checks the map and file helpers. These cover the GPSToMars offset inside and outside China, and
 * the tile addresses and cache paths TileRequest forms for each source and style. They also cover
 * the XML round trip and deep clone of AlgrithmParams, and how DataRange.Parse handles entered
 * times.
 */
using LidarWare.Tools;
using PMTracerRemoter;
using Xunit;

public class ToolsTests
{
    [Fact]
    public void MarsOffsetMovesChinaOnly()
    {
        var beijing = GPSToMars.ToMars(new GeoLocation { Longitude = 116.391, Latitude = 39.907 });
        // The offset is checked to three decimals.
        Assert.Equal(116.391 + 0.0062, beijing.Longitude, 3);
        Assert.Equal(39.907 + 0.0014, beijing.Latitude, 3);
        var london = GPSToMars.ToMars(new GeoLocation { Longitude = -0.1276, Latitude = 51.5072 });
        // London lies outside China, so it must come back unchanged.
        Assert.Equal((-0.1276, 51.5072), (london.Longitude, london.Latitude));
    }

    [Theory]
    [InlineData(MapSource.GoogleMars, "GoogleMap", "google.cn/vt/lyrs=m&hl=zh-CN&gl=cn&x=5&y=3&z=4")]
    [InlineData(MapSource.Tianditu, "Tianditu", "LAYER=vec&STYLE=default&TILEMATRIXSET=w&FORMAT=tiles&TILEMATRIX=4&TILEROW=3&TILECOL=5")]
    [InlineData(MapSource.OpenStreetMap, "OpenStreetMap", "tile.openstreetmap.org/4/5/3.png")]
    public void TileAddressAndCacheFolderFollowSourceAndStyle(MapSource source, string folder, string url)
    {
        // After the style come zoom 4, then 3 and 5; the expected URLs use 3 as the row or y and 5
        // as the column or x.
        Assert.EndsWith(url, TileRequest.GetTileUrl(source, MapStyle.Color, 4, 3, 5));
        Assert.NotEqual(TileRequest.GetTileUrl(source, MapStyle.Color, 4, 3, 5), TileRequest.GetTileUrl(source, MapStyle.Shaded, 4, 3, 5));
        // Blank style has no tile address.
        Assert.Null(TileRequest.GetTileUrl(source, MapStyle.Blank, 4, 3, 5));
        // The cache path is source folder, style, zoom, x, then y: 4/5/3.png.
        Assert.Equal(Path.Combine(TileRequest.LocalMapPath, folder, "Shaded", "4", "5", "3.png"), TileRequest.GetTileLocalPath(source, MapStyle.Shaded, 4, 3, 5));
    }

    [Fact]
    public void ParamsFileReadsBackAndCloneIsIndependent()
    {
        var @params = new AlgrithmParams { LidarRatio = 45, ReferenceRange = 5000, BlindRange = 250, PM25Factor = 1, PM10Factor = 2 };
        string file = Path.GetTempFileName();
        Serializer.ToXMLFile(@params, file);
        // Assert.Equivalent compares member values, so the file must restore every property.
        Assert.Equivalent(@params, Serializer.FromXMLFile<AlgrithmParams>(file));
        var clone = @params.DeepClone();
        clone.LidarRatio = 60;
        // Changing the clone must leave the original at 45.
        Assert.Equal(45, @params.LidarRatio);
    }

    [Theory]
    [InlineData("2026-12-01 10:00", "2026-12-01 11:00", true)]
    [InlineData("2026-12-01 11:00", "2026-12-01 10:00", false)]
    [InlineData("yesterday", "2026-12-01 10:00", false)]
    public void RangeEntryRefusesEndBeforeBeginAndNoTime(string begin, string end, bool valid)
    {
        // Parse returns null for an end before the begin or an unreadable time.
        Assert.Equal(valid, DataRange.Parse(begin, end) != null);
    }
}
