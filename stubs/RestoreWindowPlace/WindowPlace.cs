// Stand-in for the RestoreWindowPlace package (class WindowPlace), which the registry does not serve.
// Keeps the place of every registered window, by key, in the file given to the constructor.
using System.IO;
using System.Text.Json;
using System.Windows;

namespace RestoreWindowPlace
{
    public class WindowPlace
    {
        private readonly string configFile;
        private readonly Dictionary<string, Place> places;
        private readonly Dictionary<string, Window> openWindows = new();

        public WindowPlace(string configFile)
        {
            this.configFile = configFile;
            try
            {
                places = File.Exists(configFile)
                    ? JsonSerializer.Deserialize<Dictionary<string, Place>>(File.ReadAllText(configFile)) ?? new()
                    : new();
            }
            catch (Exception)
            {
                places = new();
            }
        }

        /// <summary>When set, a window snapped to a screen edge keeps its snapped bounds rather than the bounds before snapping.</summary>
        public bool IsSavingSnappedPositionEnabled { get; set; }

        public void Register(Window window, string key)
        {
            if (places.TryGetValue(key, out var p))
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = p.Left;
                window.Top = p.Top;
                if (window.SizeToContent == SizeToContent.Manual)
                {
                    window.Width = p.Width;
                    window.Height = p.Height;
                }
                // Only a maximized state is restored once the window is shown; a minimized window comes back normal.
                if (p.Maximized)
                    window.SourceInitialized += (_, _) => window.WindowState = WindowState.Maximized;
            }

            openWindows[key] = window;
            window.Closing += (_, _) => Remember(key, window);
            window.Closed += (_, _) => openWindows.Remove(key);
        }

        public void Save()
        {
            foreach (var (key, window) in openWindows)
                Remember(key, window);
            File.WriteAllText(configFile, JsonSerializer.Serialize(places));
        }

        private void Remember(string key, Window window)
        {
            var bounds = IsSavingSnappedPositionEnabled && window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (bounds.IsEmpty) return;
            places[key] = new Place(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                window.WindowState == WindowState.Maximized);
        }

        public record Place(double Left, double Top, double Width, double Height, bool Maximized);
    }
}
