// Stand-in for OxyPlot.Wpf's PlotView (OxyPlot.Wpf is not served by NuGet). It attaches itself to
// its PlotModel, so PlotModel.InvalidatePlot updates the axes and series (a model with no view
// does nothing there), and it draws the plot area, the title and every LineSeries as polylines
// scaled to the axes' actual ranges. No tracker, zoom, pan or axis labels.
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using OxyPlot.Series;

namespace OxyPlot.Wpf
{
    public class PlotView : FrameworkElement, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IController ActualController => null;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            // A model serves one view at a time: the old one is released before the new one is taken.
            ((IPlotModel)e.OldValue)?.AttachPlotView(null);
            ((IPlotModel)e.NewValue)?.AttachPlotView(view);
            view.InvalidatePlot(true);
        }

        public void InvalidatePlot(bool updateData = true)
        {
            // Called from any thread (the view models' timers): the update runs under the model's
            // lock, the drawing on the UI thread.
            var model = Model;
            if (model != null)
            {
                lock (model.SyncRoot)
                {
                    ((IPlotModel)model).Update(updateData);
                }
            }
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        protected override void OnRender(DrawingContext dc)
        {
            var model = Model;
            var area = new Rect(40, 24, Math.Max(0, ActualWidth - 50), Math.Max(0, ActualHeight - 34));
            dc.DrawRectangle(Brush(model?.Background ?? OxyColors.Black), null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (model == null || area.Width <= 0 || area.Height <= 0) return;
            lock (model.SyncRoot)
            {
                if (!string.IsNullOrEmpty(model.Title))
                    dc.DrawText(new FormattedText(model.Title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 12, Brush(model.TitleColor), 1.0), new Point(area.Left, 4));
                dc.DrawRectangle(null, new Pen(Brushes.Gray, 1), area);
                foreach (var series in model.Series.OfType<LineSeries>().Where(s => s.XAxis != null && s.YAxis != null && s.Points.Count > 1))
                {
                    double x0 = series.XAxis.ActualMinimum, x1 = series.XAxis.ActualMaximum;
                    double y0 = series.YAxis.ActualMinimum, y1 = series.YAxis.ActualMaximum;
                    if (!(x1 > x0) || !(y1 > y0)) continue;
                    var geometry = new StreamGeometry();
                    using (var ctx = geometry.Open())
                    {
                        var points = series.Points.Select(p => new Point(
                            area.Left + (p.X - x0) / (x1 - x0) * area.Width,
                            area.Bottom - (p.Y - y0) / (y1 - y0) * area.Height)).ToList();
                        ctx.BeginFigure(points[0], false, false);
                        ctx.PolyLineTo(points.Skip(1).ToList(), true, false);
                    }
                    dc.PushClip(new RectangleGeometry(area));
                    dc.DrawGeometry(null, new Pen(Brush(series.ActualColor), series.StrokeThickness), geometry);
                    dc.Pop();
                }
            }
        }

        private static Brush Brush(OxyColor c) => new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));

        public void HideTracker() { }

        public void ShowTracker(TrackerHitResult trackerHitResult) { }

        public void SetClipboardText(string text) => Clipboard.SetText(text);

        public void SetCursorType(CursorType cursorType) { }

        public void HideZoomRectangle() { }

        public void ShowZoomRectangle(OxyRect rectangle) { }
    }
}
