/*
 * Builds the OxyPlot models for two PI controller graphs, one model per method. Each model has a
 * time axis along the bottom, a percentage axis on the left and three empty line series whose
 * points are not set here. Colours come from application resources looked up by key, with fixed
 * defaults when a lookup fails. The resolved series colours are also copied into WPF Color fields
 * of the class. The two builders differ only in translation keys, axis keys and which three colour
 * fields they write, so a change to one usually needs the same change in the other.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using GalaSoft.MvvmLight;

using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;

using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared;
using PldConfigurator.Core.Abstract;
using PldConfigurator.ViewModels;



using OxyPlot.Axes;

namespace PldConfigurator.ViewModels
{
    public partial class PiGraphDataViewModel : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        /// <summary>
        /// Returns a new model for the first graph, titled from "PiGraphDataTitle". Every call
        /// creates new axes and series and overwrites the three _pi_I_ colour fields, so those
        /// fields always match the model built last.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlotModel OxyPlotPIController_I_GetModel()
        {
            // Defaults used for any colour whose resource is not found, or whose cast is never
            // reached because an earlier cast threw.
            OxyColor backgroundColor = OxyColors.Black;
            OxyColor lineColour = OxyColors.Gray;
            OxyColor foregroundColor = OxyColors.White;
            OxyColor pointsColour = OxyColors.Blue;
            OxyColor sensitivityColour = OxyColors.Yellow;

            // TryFindResource returns null instead of throwing when a key is not found, so a
            // missing theme entry only leaves the default in place.
            object backgroundResource = Application.Current.TryFindResource("LowBackgroundBrush");
            object lineResource = Application.Current.TryFindResource("FrameWorkSelectedMilestoneEllipse");
            object foregroundResource = Application.Current.TryFindResource("DarkForegroundBrush");
            object pointsResource = Application.Current.TryFindResource("FrameWorkMilestoneEllipse");
            object sensitivityResource = Application.Current.TryFindResource("SWDevelopMilestoneEllipse");

            // The casts run in a fixed order inside one try block. If, say, the third cast throws
            // because its resource is not a Color, background and line keep their themed values
            // while foreground, points and sensitivity keep their defaults.
            try
            {
                if (backgroundResource != null)
                {
                    // This unboxing cast succeeds only when the resource is a
                    // System.Windows.Media.Color. Each channel, alpha included, is copied into the
                    // OxyColor unchanged.
                    Color c = (Color)backgroundResource;
                    backgroundColor = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }

                if (lineResource != null)
                {
                    Color c = (Color)lineResource;
                    lineColour = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }

                if (foregroundResource != null)
                {
                    Color c = (Color)foregroundResource;
                    foregroundColor = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }

                if (pointsResource != null)
                {
                    Color c = (Color)pointsResource;
                    pointsColour = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }

                if (sensitivityResource != null)
                {
                    Color c = (Color)sensitivityResource;
                    sensitivityColour = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }
            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, so the model is still built with whatever
                // colours were resolved before the failure.
                PldExceptionHandler.LogException(e, PldExceptionHandler.Level.Error, "Exception while adding overlay resource dictionary to control");
            }

            // The title is drawn in the line colour rather than the foreground colour. The legend
            // is hidden, so the series titles set below never appear in a legend, and the zero
            // border thickness leaves the plot area unframed.
            var model = new OxyPlot.PlotModel
            {
                Title = this._translationResourceDictionary["PiGraphDataTitle"] as string,
                TitlePadding = 15,
                TitleColor = lineColour,
                IsLegendVisible = false,
                TitleHorizontalAlignment = TitleHorizontalAlignment.CenteredWithinPlotArea,
                PlotAreaBorderThickness = new OxyThickness(0),
                Background = backgroundColor
            };

            // Minimum and Maximum set the initial visible window of -10 to 30. AbsoluteMinimum and
            // AbsoluteMaximum bound panning and zooming to the range -1 to 1000.
            var xAxis = new OxyPlot.Axes.LinearAxis
            {
                Key = "TimeAxis",
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                AxisTitleDistance = 15,
                Title = this._translationResourceDictionary["XAxisTitle"] as string,
                AxislineColor = lineColour,
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 2,
                MinorGridlineColor = lineColour,
                MajorGridlineColor = lineColour,
                MinorGridlineThickness = 1,
                MajorGridlineThickness = 1,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineStyle = LineStyle.Dot,
                MinorTickSize = 0,
                MajorTickSize = 7,
                TicklineColor = lineColour,
                TextColor = lineColour,
                TitleColor = lineColour,
                IsZoomEnabled = true,
                Minimum = -10,
                Maximum = 30,
                AbsoluteMinimum = -1,
                AbsoluteMaximum = 1000
            };

            // The percentage axis opens at 0 to 100 but sets no absolute limits, so zooming and
            // panning on it are not bounded the way they are on the time axis.
            var yAxis = new OxyPlot.Axes.LinearAxis
            {
                Key = "PercentageAxis",
                Position = OxyPlot.Axes.AxisPosition.Left,
                AxisTitleDistance = 15,
                Title = this._translationResourceDictionary["YAxisTitle"] as string,
                AxislineColor = lineColour,
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 2,
                MinorGridlineColor = lineColour,
                MajorGridlineColor = lineColour,
                MinorGridlineThickness = 1,
                MajorGridlineThickness = 1,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineStyle = LineStyle.Dot,
                MinorTickSize = 0,
                MajorTickSize = 7,
                TicklineColor = lineColour,
                TextColor = lineColour,
                TitleColor = lineColour,
                IsZoomEnabled = true,
                Minimum = 0,
                Maximum = 100
            };

            // No series below sets XAxisKey or YAxisKey, so OxyPlot attaches each series to the
            // model's default horizontal and vertical axes, which are these two.
            model.Axes.Add(xAxis);
            model.Axes.Add(yAxis);

            // All three series start with no points. With CanTrackerInterpolatePoints set to
            // false, the tracker snaps to actual data points instead of showing values between
            // them.
            var dataSeries1 = new OxyPlot.Series.LineSeries
            {
                StrokeThickness = 2,
                Title = this._translationResourceDictionary["Legend_3MilestonePoints"] as string,
                ToolTip = this._translationResourceDictionary["ToolTip_3MilestonePoints"] as string,
                CanTrackerInterpolatePoints = false,
                Color = foregroundColor
            };

            var dataSeries2 = new OxyPlot.Series.LineSeries
            {
                StrokeThickness = 2,
                Title = this._translationResourceDictionary["Legend_3SensitivityLine"] as string,
                ToolTip = this._translationResourceDictionary["ToolTip_3SensitivityLine"] as string,
                CanTrackerInterpolatePoints = false,
                Color = pointsColour
            };

            var dataSeries3 = new OxyPlot.Series.LineSeries
            {
                StrokeThickness = 2,
                Title = this._translationResourceDictionary["Legend_5MilestonePoints"] as string,
                ToolTip = this._translationResourceDictionary["ToolTip_5MilestonePoints"] as string,
                CanTrackerInterpolatePoints = false,
                Color = sensitivityColour
            };

            // The add order fixes each series' index in model.Series. Index 0 uses the foreground
            // colour, 1 the points colour and 2 the sensitivity colour, matching the Ref, Fbk and
            // Out fields set below.
            model.Series.Add(dataSeries1);
            model.Series.Add(dataSeries2);
            model.Series.Add(dataSeries3);

            // Each highlight colour is its series' colour. Alpha is dropped in all three, so
            // highlights are always opaque even when a theme colour is translucent.
            this._pi_I_Ref_SerieColor = Color.FromRgb(foregroundColor.R, foregroundColor.G, foregroundColor.B);
            this._pi_I_Fbk_SerieColor = Color.FromRgb(pointsColour.R, pointsColour.G, pointsColour.B);
            this._pi_I_Out_SerieColor = Color.FromRgb(sensitivityColour.R, sensitivityColour.G, sensitivityColour.B);
            return model;
        }

        /// <summary>
        /// Builds the second graph the same way as the first, titled from "SecondGraphTitle" and
        /// with axis keys prefixed "Second". It writes the _pi_M_ colour fields instead of the
        /// _pi_I_ ones.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlotModel OxyPlotPIController_M_GetModel()
        {
            // Same defaults as the first graph, used under the same conditions.
            OxyColor backgroundColor = OxyColors.Black;
            OxyColor lineColour = OxyColors.Gray;
            OxyColor foregroundColor = OxyColors.White;
            OxyColor pointsColour = OxyColors.Blue;
            OxyColor sensitivityColour = OxyColors.Yellow;

            // Looks up the same five resource keys as the first graph, so both graphs follow one
            // colour scheme.
            object backgroundResource = Application.Current.TryFindResource("LowBackgroundBrush");
            object lineResource = Application.Current.TryFindResource("FrameWorkSelectedMilestoneEllipse");
            object foregroundResource = Application.Current.TryFindResource("DarkForegroundBrush");
            object pointsResource = Application.Current.TryFindResource("FrameWorkMilestoneEllipse");
            object sensitivityResource = Application.Current.TryFindResource("SWDevelopMilestoneEllipse");

            // Same ordered casts as above. A cast that throws ends the block, so colours after it
            // keep their defaults while earlier ones keep their themed values.
            try
            {
                if (backgroundResource != null)
                {
                    Color c = (Color)backgroundResource;
                    backgroundColor = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }

                if (lineResource != null)
                {
                    Color c = (Color)lineResource;
                    lineColour = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }

                if (foregroundResource != null)
                {
                    Color c = (Color)foregroundResource;
                    foregroundColor = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }

                if (pointsResource != null)
                {
                    Color c = (Color)pointsResource;
                    pointsColour = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }

                if (sensitivityResource != null)
                {
                    Color c = (Color)sensitivityResource;
                    sensitivityColour = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed as in the first builder, so a bad resource never stops the
                // model from being returned.
                PldExceptionHandler.LogException(e, PldExceptionHandler.Level.Error, "Exception while adding overlay resource dictionary to control");
            }

            // Only the title key differs from the first model. Padding, alignment, hidden legend,
            // border and background are the same.
            var model = new OxyPlot.PlotModel
            {
                Title = this._translationResourceDictionary["SecondGraphTitle"] as string,
                TitlePadding = 15,
                TitleColor = lineColour,
                IsLegendVisible = false,
                TitleHorizontalAlignment = TitleHorizontalAlignment.CenteredWithinPlotArea,
                PlotAreaBorderThickness = new OxyThickness(0),
                Background = backgroundColor
            };

            // Same window as the first time axis: -10 to 30 at first, with zoom and pan held
            // between -1 and 1000.
            var xAxis = new OxyPlot.Axes.LinearAxis
            {
                Key = "SecondTimeAxis",
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                AxisTitleDistance = 15,
                Title = this._translationResourceDictionary["SecondXAxisTitle"] as string,
                AxislineColor = lineColour,
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 2,
                MinorGridlineColor = lineColour,
                MajorGridlineColor = lineColour,
                MinorGridlineThickness = 1,
                MajorGridlineThickness = 1,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineStyle = LineStyle.Dot,
                MinorTickSize = 0,
                MajorTickSize = 7,
                TicklineColor = lineColour,
                TextColor = lineColour,
                TitleColor = lineColour,
                IsZoomEnabled = true,
                Minimum = -10,
                Maximum = 30,
                AbsoluteMinimum = -1,
                AbsoluteMaximum = 1000
            };

            // Shares the 0 to 100 opening range of the first percentage axis, again with no
            // absolute limits.
            var yAxis = new OxyPlot.Axes.LinearAxis
            {
                Key = "SecondPercentageAxis",
                Position = OxyPlot.Axes.AxisPosition.Left,
                AxisTitleDistance = 15,
                Title = this._translationResourceDictionary["SecondYAxisTitle"] as string,
                AxislineColor = lineColour,
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 2,
                MinorGridlineColor = lineColour,
                MajorGridlineColor = lineColour,
                MinorGridlineThickness = 1,
                MajorGridlineThickness = 1,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineStyle = LineStyle.Dot,
                MinorTickSize = 0,
                MajorTickSize = 7,
                TicklineColor = lineColour,
                TextColor = lineColour,
                TitleColor = lineColour,
                IsZoomEnabled = true,
                Minimum = 0,
                Maximum = 100
            };

            model.Axes.Add(xAxis);
            model.Axes.Add(yAxis);

            // Same series settings as in the first graph; only the translation keys for title and
            // tooltip differ.
            var dataSeries1 = new OxyPlot.Series.LineSeries
            {
                StrokeThickness = 2,
                Title = this._translationResourceDictionary["Legend_SecondPoints"] as string,
                ToolTip = this._translationResourceDictionary["ToolTip_SecondPoints"] as string,
                CanTrackerInterpolatePoints = false,
                Color = foregroundColor
            };

            var dataSeries2 = new OxyPlot.Series.LineSeries
            {
                StrokeThickness = 2,
                Title = this._translationResourceDictionary["Legend_SecondSensitivityLine"] as string,
                ToolTip = this._translationResourceDictionary["ToolTip_SecondSensitivityLine"] as string,
                CanTrackerInterpolatePoints = false,
                Color = pointsColour
            };

            var dataSeries3 = new OxyPlot.Series.LineSeries
            {
                StrokeThickness = 2,
                Title = this._translationResourceDictionary["Legend_SecondMilestonePoints"] as string,
                ToolTip = this._translationResourceDictionary["ToolTip_SecondMilestonePoints"] as string,
                CanTrackerInterpolatePoints = false,
                Color = sensitivityColour
            };

            // As in the first model, indexes 0, 1 and 2 correspond to the Ref, Fbk and Out colour
            // fields set below.
            model.Series.Add(dataSeries1);
            model.Series.Add(dataSeries2);
            model.Series.Add(dataSeries3);

            // Each highlight colour is its series' colour. All three drop alpha and are fully
            // opaque.
            this._pi_M_Ref_SerieColor = Color.FromRgb(foregroundColor.R, foregroundColor.G, foregroundColor.B);
            this._pi_M_Fbk_SerieColor = Color.FromRgb(pointsColour.R, pointsColour.G, pointsColour.B);
            this._pi_M_Out_SerieColor = Color.FromRgb(sensitivityColour.R, sensitivityColour.G, sensitivityColour.B);
            return model;
        }
    }
}
