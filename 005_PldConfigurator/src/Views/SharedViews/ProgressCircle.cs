/*
 * The constructor spins a rotation about the centre, 0 to 360 degrees each second without end, so
 * OnRender draws one still arc.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PldConfigurator.Views.SharedViews
{
    /// <summary>
    /// Busy spinner of the DataUpdating overlay: a three-quarter ring that turns for ever while shown.
    /// </summary>
    public class ProgressCircle : FrameworkElement
    {
        private readonly RotateTransform _rotation = new RotateTransform();

        public ProgressCircle()
        {
            RenderTransform = _rotation;
            RenderTransformOrigin = new Point(0.5, 0.5);
            _rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever });
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Half the shorter side less 3 keeps the 5-wide pen inside the bounds; 40×30 gives r =
            // 12, and a short side of 6 or less draws nothing.
            double r = Math.Min(ActualWidth, ActualHeight) / 2 - 3;
            if (r <= 0) return;
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            var figure = new PathFigure { StartPoint = new Point(c.X + r, c.Y) };
            // Going clockwise from the right point to the top with the large-arc flag set sweeps
            // 270 degrees, which leaves the top-right quarter open.
            figure.Segments.Add(new ArcSegment(new Point(c.X, c.Y - r), new Size(r, r), 0, true, SweepDirection.Clockwise, true));
            dc.DrawGeometry(null, new Pen(Brushes.SteelBlue, 5), new PathGeometry(new[] { figure }));
        }
    }
}
