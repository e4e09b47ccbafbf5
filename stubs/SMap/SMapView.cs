// A stand-in for the maker's SMap map control, a renderer that is not to be had here. It draws no
// map: it keeps the lines, centre and regions it is given and shows them as one line of text, so
// that the view and its adapters run.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Dratarel.SMap
{
    /// <summary>The map's options; the stand-in has none.</summary>
    public sealed class SMapOptions;

    /// <summary>The map failed, or is gone.</summary>
    public class SMapException(string message) : Exception(message);
}

namespace Dratarel.SMap.Wpf
{
    /// <summary>The map control's stand-in: it shows what it keeps as text.</summary>
    public sealed class SMapView : Border, IDisposable
    {
        readonly TextBlock text = new() { Margin = new(8) };
        readonly Dictionary<string, IReadOnlyList<(double Lat, double Lon)>> lines = [];
        readonly Dictionary<string, (double South, double West, double North, double East)> regions = [];
        (double Lat, double Lon, double Bearing)? center;
        bool disposed;

        /// <summary>A map with the options.</summary>
        public SMapView(SMapOptions options)
        {
            Child = text;
            Show();
        }

        /// <summary>Completes once the map can be used; throws once it is disposed.</summary>
        public Task ReadyAsync() => disposed ? Task.FromException(new SMapException("The map is disposed.")) : Task.CompletedTask;

        /// <summary>Draws the line under the id, replacing the one before.</summary>
        public Task SetLineAsync(string id, IReadOnlyList<(double Lat, double Lon)> points)
        {
            lines[id] = points;
            Show();
            return Task.CompletedTask;
        }

        /// <summary>Centres the map, turned to the bearing.</summary>
        public Task SetCenterAsync(double lat, double lon, double bearing)
        {
            center = (lat, lon, bearing);
            Show();
            return Task.CompletedTask;
        }

        /// <summary>Keeps the region for use without a connection.</summary>
        public void SaveRegion(string id, double south, double west, double north, double east)
        {
            regions[id] = (south, west, north, east);
            Show();
        }

        /// <summary>Drops the region.</summary>
        public void DeleteRegion(string id)
        {
            regions.Remove(id);
            Show();
        }

        void Show()
        {
            var points = 0;
            foreach (var line in lines.Values) points += line.Count;
            text.Text = $"Map stand-in: {points} line points, {regions.Count} regions kept"
                + (center is { } c ? $", centre {c.Lat:0.00000}, {c.Lon:0.00000} facing {c.Bearing:0}°" : "");
        }

        /// <summary>Ends the map.</summary>
        public void Dispose() => disposed = true;
    }
}
