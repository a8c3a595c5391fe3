using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ObriZa
{
    /// <summary>
    /// Attached flag marks windows that were already fitted, so the class-wide SizeChanged handler
    /// fits each window only once, not on every resize.
    /// </summary>
    public static class WindowFit
    {
        // Attached property so we only do this once per window.
        private static readonly DependencyProperty FittedProperty =
            DependencyProperty.RegisterAttached("Fitted", typeof(bool), typeof(WindowFit));

        /// <summary>Call once at app startup to fit every window before it's shown.</summary>
        public static void RegisterForAllWindows()
        {
            // Class handler runs for every Window type in the app, including windows created after
            // registration, without subscribing per instance.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.SizeChangedEvent,
                new SizeChangedEventHandler((s, _) =>
                {
                    if (s is Window w && !(bool)w.GetValue(FittedProperty))
                    {
                        // Set the flag before fitting, because Fit changes Width/Height, which
                        // raises SizeChanged again and would queue another pass.
                        w.SetValue(FittedProperty, true);
                        // True content size only exists after layout — defer one pass.
                        w.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => Fit(w)));
                    }
                }));
        }

        /// <summary>Working area of the screen the window currently sits on (device px).</summary>
        public static Rect? WorkAreaOf(Window w)
        {
            // Handle is zero until the window has a native window; callers then get null and Fit
            // does nothing.
            var handle = new WindowInteropHelper(w).Handle;
            var src = PresentationSource.FromVisual(w);
            if (handle == IntPtr.Zero || src?.CompositionTarget == null)
                return null;

            var wa = Screen.FromHandle(handle).WorkingArea;           // device px
            // Screen reports device pixels while WPF sizes are DIPs; e.g. at 150% scaling a 1920
            // px wide area becomes 1280 DIPs.
            var m = src.CompositionTarget.TransformFromDevice;        // device px -> DIPs
            return new Rect(m.Transform(new System.Windows.Point(wa.Left, wa.Top)),
                            m.Transform(new System.Windows.Point(wa.Right, wa.Bottom)));
        }

        /// <summary>Shrink size to fit the monitor, then clamp position inside it.</summary>
        public static void Fit(Window w)
        {
            // Maximized or minimized windows are sized by the system, so only Normal state is
            // adjusted.
            if (w.WindowState != WindowState.Normal) return; // never touch max/min
            var wa = WorkAreaOf(w);
            if (wa is not { } work) return;

            double width = w.ActualWidth, height = w.ActualHeight;

            if (width > work.Width)
            {
                // Lower MinWidth first, otherwise setting Width below MinWidth would be coerced
                // back up and the window would still overflow.
                w.MinWidth = System.Math.Min(w.MinWidth, work.Width); // don't over-constrain later
                width = w.Width = work.Width;
            }
            if (height > work.Height)
            {
                w.MinHeight = System.Math.Min(w.MinHeight, work.Height);
                height = w.Height = work.Height;
            }

            // Clamp position inside the working area of the monitor.
            if (!double.IsNaN(w.Left) && !double.IsNaN(w.Top))
            {
                // Min first keeps the right edge on screen, then Max keeps the left edge; if the
                // window is as wide as the area, Left ends up at work.Left.
                w.Left = System.Math.Max(work.Left, System.Math.Min(w.Left, work.Right - width));
                w.Top = System.Math.Max(work.Top, System.Math.Min(w.Top, work.Bottom - height));
            }
        }
    }
}
