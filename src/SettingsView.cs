/*
 * Code-behind for the settings page. Most button handlers forward to a delegate property on the
 * bound FenviFenSettings object, and the destructive ones first ask for a Yes/No SHMessageBox
 * confirmation. OnLoaded pins the save bar by binding its translate offset to the enclosing
 * ScrollViewer. MultiLinkConnector draws a bracket from a row's inputs box to its active layer
 * item; each canvas gets its own instance when it loads, which redraws on a 60 ms DispatcherTimer
 * until the canvas unloads. Both the connector and its targets are located by string Tag through a
 * depth-first visual-tree search.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SimHub.Plugins.Styles;

namespace FenviFen
{
    public partial class FenviFenControl : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so XAML can bind it. Its default is null, so every
        /// handler below checks it before use.
        /// </summary>
        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register(nameof(Settings), typeof(FenviFenSettings), typeof(FenviFenControl), new PropertyMetadata(null));

        public FenviFenSettings Settings
        {
            get { return (FenviFenSettings)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (Settings == null || Settings.UpdateRequested == null)
                return;

            // Falls back to the generic "the firmware" when LatestVersion is null or empty, so the
            // prompt never shows a blank version.
            string fw = !string.IsNullOrEmpty(Settings.LatestVersion) ? "firmware " + Settings.LatestVersion : "the firmware";
            // UpdateAvailable only changes the wording (install versus re-flash). The same
            // UpdateRequested delegate runs either way.
            string msg = (Settings.UpdateAvailable
                    ? "Download and install " + fw + " for this device now?\n\n"
                    : "Re-flash " + fw + " for this device now?\n\n") +
                "The device will reboot into bootloader mode and be flashed over USB. Do not unplug it until you are told the update is complete.";
            // SHMessageBox takes WPF button and image enums but returns a WinForms DialogResult,
            // so the comparison uses System.Windows.Forms. The delegate runs only on Yes.
            if (await SHMessageBox.Show(msg, "Firmware update", MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                System.Windows.Forms.DialogResult.Yes)
            {
                Settings.UpdateRequested();
            }
        }

        private void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            if (Settings != null && Settings.CheckUpdatesRequested != null)
                Settings.CheckUpdatesRequested();
        }

        private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (Settings != null && Settings.SaveSettingsRequested != null)
                Settings.SaveSettingsRequested();
        }

        /// <summary>
        /// Only sets the flag on Settings; no delegate is invoked here.
        /// </summary>
        private void DismissDashWarning_Click(object sender, RoutedEventArgs e)
        {
            if (Settings != null)
                Settings.DashWarningDismissed = true;
        }

        private async void FactoryResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (Settings == null || Settings.FactoryResetRequested == null)
                return;
            const string msg = "Reset the device to factory defaults?\n\n" +
                               "This erases ALL settings on the device — clutch modes, bite-point presets, " +
                               "launch/brake, advanced buttons, rotary modes, multi-link/layer, mouse, and sensor " +
                               "calibration — then reboots. This cannot be undone.";
            // Factory reset and input reset (below) share the same confirm-then-invoke pattern and
            // differ only in the delegate and prompt text.
            if (await SHMessageBox.Show(msg, "Factory reset", MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                System.Windows.Forms.DialogResult.Yes)
            {
                Settings.FactoryResetRequested();
            }
        }

        private async void ResetInputButton_Click(object sender, RoutedEventArgs e)
        {
            if (Settings == null || Settings.ResetInputRequested == null)
                return;
            const string msg = "Reset all input configuration to defaults?\n\n" +
                               "This restores clutch modes, bite-point presets, launch/brake/hold, advanced buttons, " +
                               "rotary modes, multi-link/layer, mouse and label settings to defaults, then reboots. " +
                               "The clutch paddle CALIBRATION is kept. This cannot be undone.";
            if (await SHMessageBox.Show(msg, "Reset input configuration", MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                System.Windows.Forms.DialogResult.Yes)
            {
                Settings.ResetInputRequested();
            }
        }

        /// <summary>
        /// Opens the feedback page through the shell. An empty constant turns the button into a
        /// no-op.
        /// </summary>
        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(FeedbackUrl))
                return;
            try
            {
                // Any exception from the shell launch is swallowed, so a missing handler never
                // reaches the UI thread.
                Process.Start(FeedbackUrl);
            }
            catch
            {
                // No browser available; ignore.
            }
        }

        private void DashUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (Settings != null && Settings.InstallDashRequested != null)
                Settings.InstallDashRequested();
        }

        private void PluginUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (Settings != null && Settings.InstallPluginRequested != null)
                Settings.InstallPluginRequested();
        }

        private async void ResetCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            const string msg = "Reset the analog calibration?\n\n" +
                               "This clears the measured min/max and the linearization curve back to raw (no correction). " +
                               "You will need to run calibration again.";
            // Unlike the other handlers, this one asks first and checks the chain afterwards. Any
            // null among Settings, AnalogSettings, Linearize or ResetRequested skips the call even
            // after a Yes.
            var result = await SHMessageBox.Show(msg, "Reset calibration", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == System.Windows.Forms.DialogResult.Yes &&
                Settings != null && Settings.AnalogSettings != null &&
                Settings.AnalogSettings.Linearize != null && Settings.AnalogSettings.Linearize.ResetRequested != null)
            {
                Settings.AnalogSettings.Linearize.ResetRequested();
            }
        }

        private void AddMultiLinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (Settings != null && Settings.AddMultiLinkRequested != null)
                Settings.AddMultiLinkRequested();
        }

        private async void RemoveMultiLinkButton_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a multi-link item template, so its DataContext is that row's
            // view model. Any other DataContext makes this a no-op.
            var vm = (sender as FrameworkElement)?.DataContext as MultiLinkViewModel;
            if (vm == null || Settings == null || Settings.RemoveMultiLinkRequested == null)
                return;
            string msg = "Remove " + vm.DisplayName + "?\n\nIts assignments and labels will be cleared.";
            if (await SHMessageBox.Show(msg, "Remove multi-link", MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                System.Windows.Forms.DialogResult.Yes)
            {
                // Passes the row's Index, not the view model, to the removal delegate.
                Settings.RemoveMultiLinkRequested(vm.Index);
            }
        }

        /// <summary>
        /// Raised for every realized multi-link row, so each row's canvas gets its own connector.
        /// </summary>
        private void MultiLinkConnector_Loaded(object sender, RoutedEventArgs e)
        {
            var canvas = sender as Canvas;
            if (canvas != null)
                MultiLinkConnector.Attach(canvas);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // If no ScrollViewer ancestor exists, or the named transform is absent, the footer
            // simply scrolls with the content.
            var scroll = FindAncestorScrollViewer(this);
            if (scroll != null && SaveBarTransform != null)
            {
                // One-way binding: Y equals the current scroll offset, so the bar moves down
                // exactly as far as the content scrolls up and stays visually fixed.
                BindingOperations.SetBinding(SaveBarTransform, TranslateTransform.YProperty, new Binding("VerticalOffset")
                {
                    Source = scroll,
                    Mode = BindingMode.OneWay
                });
            }
        }

        private static ScrollViewer FindAncestorScrollViewer(DependencyObject start)
        {
            // Starts at the parent, so start itself is never returned. The nearest ScrollViewer
            // ancestor wins.
            DependencyObject current = VisualTreeHelper.GetParent(start);
            while (current != null)
            {
                if (current is ScrollViewer sv)
                    return sv;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }

    /// <summary>
    /// Draws a bracket from the source button column to the active layer slot and redraws as the Rows
    /// layout scrolls/relayouts. Matches the design's Connector: vertical line at the right edge of the
    /// source column, horizontal line spanning to just left of the target, and a 9px arrowhead at the
    /// target's vertical centre.
    /// </summary>
    internal sealed class MultiLinkConnector
    {
        private readonly Canvas _canvas;
        private readonly Path _path;
        private readonly Polygon _arrow;
        /// <summary>
        /// Resolved lazily on the first successful Redraw and then cached for the connector's
        /// lifetime.
        /// </summary>
        private FrameworkElement _inputsBox;
        private ItemsControl _layersList;
        /// <summary>
        /// The last drawn endpoints. Together with _hadLine they let Redraw skip rebuilding
        /// geometry when nothing has moved.
        /// </summary>
        private Point _lastP1, _lastP2;
        private bool _hadLine;
        private readonly DispatcherTimer _timer;

        private MultiLinkConnector(Canvas canvas)
        {
            _canvas = canvas;
            // Either element may be missing; Redraw then returns at once on every tick.
            _path = FindByTag(canvas, "connectorPath") as Path;
            _arrow = FindByTag(canvas, "connectorArrow") as Polygon;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _timer.Tick += Redraw;
        }

        public static void Attach(Canvas canvas)
        {
            // No reference is stored anywhere else. The timer's Tick handler and the Unloaded
            // lambda keep the instance alive.
            var c = new MultiLinkConnector(canvas);
            c._timer.Start();
            // Stopping on Unloaded ends the ticks for a removed row, and the handler removes
            // itself; a row loaded again gets a new connector from its Loaded handler.
            RoutedEventHandler onUnloaded = null;
            onUnloaded = (s, e) => { c._timer.Stop(); canvas.Unloaded -= onUnloaded; };
            canvas.Unloaded += onUnloaded;
        }

        private void Redraw(object sender, EventArgs e)
        {
            if (_path == null || _arrow == null)
                return;

            // Searches from the canvas's parent so sibling elements in the same row template are
            // found.
            var root = VisualTreeHelper.GetParent(_canvas);
            if (_inputsBox == null)
                _inputsBox = FindByTag(root, "inputsBox") as FrameworkElement;
            if (_layersList == null)
                _layersList = FindByTag(root, "layersList") as ItemsControl;

            if (_inputsBox == null || _layersList == null)
            {
                Clear();
                return;
            }

            FrameworkElement layer = ActiveLayerContainer();
            // An ActualWidth below 1 means layout has not run yet, so there is nothing valid to
            // connect.
            if (layer == null || _inputsBox.ActualWidth < 1 || layer.ActualWidth < 1)
            {
                Clear();
                return;
            }

            Point p1, p2;
            try
            {
                // p1 is the midpoint of the inputs box's right edge, and p2 is the midpoint of the
                // layer's left edge, both in canvas coordinates.
                p1 = _inputsBox.TransformToVisual(_canvas).Transform(
                    new Point(_inputsBox.ActualWidth, _inputsBox.ActualHeight / 2.0));
                p2 = layer.TransformToVisual(_canvas).Transform(
                    new Point(0, layer.ActualHeight / 2.0));
            }
            catch
            {
                // TransformToVisual throws when the elements share no common ancestor, for example
                // during teardown. The line is cleared instead.
                Clear();
                return;
            }

            // Skips the rebuild when both endpoints moved less than half a pixel since the last
            // draw.
            if (_hadLine && Near(p1, _lastP1) && Near(p2, _lastP2))
                return;
            _lastP1 = p1;
            _lastP2 = p2;
            _hadLine = true;

            // Ticks at bindings-column right edge (p1.X) and just left of the layer (p2.X - 9 + 2).
            double midX = (p1.X + p2.X) / 2.0;
            // Example: p1=(100,40), p2=(200,90) gives midX=150 and tx=193. The path runs
            // (100,40)→(150,40)→(150,90)→(193,90), ending 2 px inside the arrow base at x=191.
            double tx = p2.X - 9 + 2;

            var figure = new PathFigure { StartPoint = p1, IsClosed = false, IsFilled = false };
            figure.Segments.Add(new LineSegment(new Point(midX, p1.Y), true));
            figure.Segments.Add(new LineSegment(new Point(midX, p2.Y), true));
            figure.Segments.Add(new LineSegment(new Point(tx, p2.Y), true));
            var geo = new PathGeometry();
            geo.Figures.Add(figure);
            // Replacing Data with a new geometry on each change is what makes the Path re-render.
            _path.Data = geo;

            // Arrowhead: base 9px left of p2.X, height 10px, centred on p2.Y.
            _arrow.Points = new PointCollection
            {
                new Point(p2.X - 9, p2.Y - 5),
                new Point(p2.X, p2.Y),
                new Point(p2.X - 9, p2.Y + 5)
            };
        }

        /// <summary>
        /// Returns the first realized item container whose PositionNameViewModel has IsActive.
        /// Containers not yet generated (null) are skipped, so an active item that is not realized
        /// yields null.
        /// </summary>
        private FrameworkElement ActiveLayerContainer()
        {
            if (_layersList == null)
                return null;
            int count = _layersList.Items.Count;
            for (int i = 0; i < count; i++)
            {
                var container = _layersList.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (container == null)
                    continue;
                if (container.DataContext is PositionNameViewModel vm && vm.IsActive)
                    return container;
            }
            return null;
        }

        /// <summary>
        /// Resets _hadLine so the next valid position is drawn even if it matches the cached
        /// points.
        /// </summary>
        private void Clear()
        {
            if (!_hadLine)
                return;
            _path.Data = null;
            _arrow.Points = null;
            _hadLine = false;
        }

        private static bool Near(Point a, Point b) =>
            Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5;

        /// <summary>
        /// Depth-first, pre-order search that includes root itself and returns the first element
        /// whose Tag equals tag exactly.
        /// </summary>
        private static DependencyObject FindByTag(DependencyObject root, string tag)
        {
            if (root == null)
                return null;
            if (root is FrameworkElement fe && fe.Tag is string s && s == tag)
                return fe;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var found = FindByTag(VisualTreeHelper.GetChild(root, i), tag);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
