/*
 * Builds the two OxyPlot charts of the PI controller screen, one for position and one for speed,
 * each as a new PlotModel with a title, a bottom and a left linear axis, and three line series.
 * Both methods read the same theme keys from _translationResourceDictionary, turn any WPF Color
 * found there into an OxyColor, and fall back to hard-coded colours for entries that are null or
 * fail to cast. The axis ranges come from XAxisMinimum, XAxisMaximum, XAxisAbsoluteMaximum,
 * YAxisMinimum and YAxisMaximum, read once when the model is built. Besides returning the model,
 * each method writes its three resolved series colours into its own fields: position into the
 * _pi_POS_* set and speed into the _pi_SPEED_* set.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using OxyPlot;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Shared.Common;
using System.Windows;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows.Media;
using System.Windows.Threading;
using PldConfigurator.Shared.Logging;

namespace PldConfigurator.ViewModels
{
    public partial class PiGraphDataViewModel : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        #region Position graph

        /// <summary>
        /// Builds the position chart: a themed background and grid, two linear axes and three line
        /// series. Each theme entry is optional and falls back to a hard-coded colour. The resolved
        /// channel colours are also stored in three fields for use elsewhere on the screen.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlotModel OxyPlotPIController_Pos_GetModel()
        {
            // These fallbacks stay in force for any theme entry that is null, and for every entry
            // after the first one whose cast throws.
            OxyColor backDefault = OxyColors.Black;
            OxyColor gridColor = OxyColors.Gray;
            OxyColor pmt = OxyColors.White;
            OxyColor pdTmp = OxyColors.Blue;
            OxyColor piColor = OxyColors.Yellow;

            // The lookups run before the try block, so an exception raised by the dictionary
            // itself is not handled by the catch below and leaves the method.
            var backgroundValue = _translationResourceDictionary[ResourceDictionaryKeyNames.BACKGROUND_COLOR];
            var gridValue = _translationResourceDictionary[ResourceDictionaryKeyNames.GRID_COLOR];
            // PMT_X18_0, PD_X0_700 and PI_X250_4096 are read here as colours and read again
            // further down, through as string, as the series titles, so each key serves both
            // purposes.
            var pmtX18 = _translationResourceDictionary[ResourceDictionaryKeyNames.PMT_X18_0];
            var pd = _translationResourceDictionary[ResourceDictionaryKeyNames.PD_X0_700];
            var pi = _translationResourceDictionary[ResourceDictionaryKeyNames.PI_X250_4096];

            try
            {
                // A null entry means the theme gives no background, so backDefault stays black.
                if (backgroundValue != null)
                {
                    // Unboxing to System.Windows.Media.Color throws InvalidCastException if the
                    // entry holds any other type, and the catch then skips every later branch. For
                    // example, a string here leaves grid, PMT, PD and PI at gray, white, blue and
                    // yellow.
                    var tmpColor = (Color)backgroundValue;

                    // The alpha channel is carried over, so a semi-transparent theme colour stays
                    // semi-transparent on the chart background.
                    backDefault = OxyColor.FromArgb(tmpColor.A, tmpColor.R, tmpColor.G, tmpColor.B);
                }

                if (gridValue != null)
                {
                    var tmpColor = (Color)gridValue;

                    gridColor = OxyColor.FromArgb(tmpColor.A, tmpColor.R, tmpColor.G, tmpColor.B);
                }

                if (pmtX18 != null)
                {
                    var tmpColor = (Color)pmtX18;

                    pmt = OxyColor.FromArgb(tmpColor.A, tmpColor.R, tmpColor.G, tmpColor.B);
                    // This early field write holds the full WPF colour, but the ColorFromRGB
                    // result built from pmt at the end of the method replaces it.
                    _pi_POS_Ref_SerieColor = tmpColor;
                }

                if (pd != null)
                {
                    var tmp = (Color) pd;
                    pdTmp = OxyColor.FromArgb(tmp.A, tmp.R, tmp.G, tmp.B);
                    _pi_POS_Fbk_SerieColor = tmp;
                }

                if (pi != null)
                {
                    var mf = (Color)pi;
                    piColor = OxyColor.FromArgb(mf.A, mf.R, mf.G, mf.B);
                    _pi_POS_Out_SerieColor = mf;
                }
            }
            catch (Exception e)
            {
                // The error is logged and building continues, so the chart is still produced with
                // a broken theme, using whatever colours were resolved before the failure.
                PldExceptionHandler.LogException(e, PldExceptionHandler.Level.Error, "x18.0MakePlotModel()");
            }

            // Title, axis lines, ticks, text and gridlines all use gridColor, so one theme key
            // controls every foreground element. The legend is hidden and the plot area has no
            // border.
            var plotModel = new PlotModel
            {
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.MODEL_TITLE] as string,
                TitlePadding = 15,
                TitleColor = gridColor,
                IsLegendVisible = false,
                TitleHorizontalAlignment = TitleHorizontalAlignment.CenteredWithinPlotArea,
                PlotAreaBorderThickness = new OxyThickness(0),
                Background = backDefault
            };

            // AbsoluteMinimum equals the initial Minimum, so the user can zoom and pan to the
            // right up to XAxisAbsoluteMaximum but never to the left of the starting point. Minor
            // ticks have size 0 and minor gridlines use style None, so only dotted major gridlines
            // with 7-pixel ticks are drawn.
            var xAxis = new LinearAxis
            {
                Key = "MainXAxis",
                Position = AxisPosition.Bottom,
                AxisTitleDistance = 15,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.MAIN_X_AXIS_TITLE] as string,
                AxislineColor = gridColor,
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 2,
                MinorGridlineColor = gridColor,
                MajorGridlineColor = gridColor,
                MinorGridlineThickness = 1,
                MajorGridlineThickness = 1,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineStyle = LineStyle.Dot,
                MinorTickSize = 0,
                MajorTickSize = 7,
                TicklineColor = gridColor,
                TextColor = gridColor,
                TitleColor = gridColor,
                IsZoomEnabled = true,

                // [DEF] Smallest visible region of the x axis (negative regions include the y axis)
                Minimum = XAxisMinimum, // Start of x axis
                Maximum = XAxisMaximum, // Default X-Axis range from left end to right end

                AbsoluteMinimum = XAxisMinimum, // (Optimal) Boundary which disables x-axis movement to the left
                AbsoluteMaximum = XAxisAbsoluteMaximum // (Optimal) Boundary which disables x-axis movement the the right
            };

            // Unlike the x axis, the y axis has no absolute bounds. Zooming and panning on it are
            // not limited to the YAxisMinimum to YAxisMaximum starting range.
            var yAxis = new LinearAxis
            {
                Key = "MainYAxis",
                Position = AxisPosition.Left,
                AxisTitleDistance = 15,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.MAIN_Y_AXIS_TITLE] as string,
                AxislineColor = gridColor,
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 2,
                MinorGridlineColor = gridColor,
                MajorGridlineColor = gridColor,
                MinorGridlineThickness = 1,
                MajorGridlineThickness = 1,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineStyle = LineStyle.Dot,
                MinorTickSize = 0,
                MajorTickSize = 7,
                TicklineColor = gridColor,
                TextColor = gridColor,
                TitleColor = gridColor,
                IsZoomEnabled = true,
                Minimum = YAxisMinimum,
                Maximum = YAxisMaximum,
            };

            // The series set no axis keys, so OxyPlot pairs them with the model's default
            // horizontal and vertical axes, which are these two.
            plotModel.Axes.Add(xAxis);
            plotModel.Axes.Add(yAxis);

            // Series are added in PMT, PD, PI order, which gives them indices 0, 1 and 2 in
            // plotModel.Series. With CanTrackerInterpolatePoints set to false, the tracker shows
            // real samples rather than values interpolated between them.
            plotModel.Series.Add(new LineSeries
            {
                StrokeThickness = 2,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.PMT_X18_0] as string,
                ToolTip = _translationResourceDictionary[ResourceDictionaryKeyNames.TOOL_TIP] as string,
                CanTrackerInterpolatePoints = false,
                Color = pmt
            });

            // If the entry under a key is a Color rather than a string, as string yields null and
            // that series gets no title. All three series share the same tooltip text.
            plotModel.Series.Add(new LineSeries
            {
                StrokeThickness = 2,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.PD_X0_700] as string,
                ToolTip = _translationResourceDictionary[ResourceDictionaryKeyNames.TOOL_TIP] as string,
                CanTrackerInterpolatePoints = false,
                Color = pdTmp
            });

            plotModel.Series.Add(new LineSeries
            {
                StrokeThickness = 2,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.PI_X250_4096] as string,
                ToolTip = _translationResourceDictionary[ResourceDictionaryKeyNames.TOOL_TIP] as string,
                CanTrackerInterpolatePoints = false,
                Color = piColor
            });

            // These three writes run whether or not the theme had an entry, so a missing key
            // leaves the field holding the fallback colour. Only R, G and B are passed to
            // ColorFromRGB, so the theme's alpha is not among its arguments.
            _pi_POS_Ref_SerieColor = ColorFromRGB(pmt.R, pmt.G, pmt.B);

            _pi_POS_Fbk_SerieColor = ColorFromRGB(pdTmp.R, pdTmp.G, pdTmp.B);

            _pi_POS_Out_SerieColor = ColorFromRGB(piColor.R, piColor.G, piColor.B);

            // Every call returns a fresh model and overwrites the three position colour fields
            // again.
            return plotModel;
        }
        #endregion

        #region Speed graph

        /// <summary>
        /// Builds the speed chart in the same way as OxyPlotPIController_Pos_GetModel; the only
        /// difference is that the resolved channel colours go to a different set of three fields. NoInlining
        /// keeps the method as its own frame in stack traces.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlotModel OxyPlotPIController_S_GetModel()
        {
            // Same fallback colours as the position graph, so both charts look alike when the theme omits a
            // key.
            OxyColor backDefault = OxyColors.Black;
            OxyColor gridColor = OxyColors.Gray;
            OxyColor pmt = OxyColors.White;
            OxyColor pdTmp = OxyColors.Blue;
            OxyColor piColor = OxyColors.Yellow;

            // The speed chart reads the same keys as the position chart, so both charts share one
            // theme and the same fallback rules.
            var backgroundValue = _translationResourceDictionary[ResourceDictionaryKeyNames.BACKGROUND_COLOR];
            var gridValue = _translationResourceDictionary[ResourceDictionaryKeyNames.GRID_COLOR];
            var pmtX18 = _translationResourceDictionary[ResourceDictionaryKeyNames.PMT_X18_0];
            var pd = _translationResourceDictionary[ResourceDictionaryKeyNames.PD_X0_700];
            var pi = _translationResourceDictionary[ResourceDictionaryKeyNames.PI_X250_4096];

            try
            {
                if (backgroundValue != null)
                {
                    // As in the position chart, a cast failure here jumps to the catch and leaves
                    // every later colour at its fallback.
                    var tmpColor = (Color)backgroundValue;

                    backDefault = OxyColor.FromArgb(tmpColor.A, tmpColor.R, tmpColor.G, tmpColor.B);
                }

                if (gridValue != null)
                {
                    var tmpColor = (Color)gridValue;

                    gridColor = OxyColor.FromArgb(tmpColor.A, tmpColor.R, tmpColor.G, tmpColor.B);
                }

                if (pmtX18 != null)
                {
                    var tmpColor = (Color)pmtX18;

                    pmt = OxyColor.FromArgb(tmpColor.A, tmpColor.R, tmpColor.G, tmpColor.B);
                    // This value is replaced by the ColorFromRGB result at the end of the method,
                    // just as in the position chart.
                    _pi_SPEED_Ref_SerieColor = tmpColor;
                }

                if (pd != null)
                {
                    var tmp = (Color) pd;
                    pdTmp = OxyColor.FromArgb(tmp.A, tmp.R, tmp.G, tmp.B);
                    _pi_SPEED_Fbk_SerieColor = tmp;
                }

                if (pi != null)
                {
                    var mf = (Color)pi;
                    piColor = OxyColor.FromArgb(mf.A, mf.R, mf.G, mf.B);
                    _pi_SPEED_Out_SerieColor = mf;
                }
            }
            catch (Exception e)
            {
                // The log tag is the same text as in the position method, so the log entry alone
                // does not show which chart failed.
                PldExceptionHandler.LogException(e, PldExceptionHandler.Level.Error, "x18.0MakePlotModel()");
            }

            // The title, padding and alignment match the position chart. Both take their title
            // from MODEL_TITLE, so the two charts show the same heading unless the caller changes
            // it.
            var plotModel = new PlotModel
            {
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.MODEL_TITLE] as string,
                TitlePadding = 15,
                TitleColor = gridColor,
                IsLegendVisible = false,
                TitleHorizontalAlignment = TitleHorizontalAlignment.CenteredWithinPlotArea,
                PlotAreaBorderThickness = new OxyThickness(0),
                Background = backDefault
            };

            // The x range and the panning limit are the same as on the position chart, so both
            // charts open on the same x window when built from the same axis fields.
            var xAxis = new LinearAxis
            {
                Key = "MainXAxis",
                Position = AxisPosition.Bottom,
                AxisTitleDistance = 15,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.MAIN_X_AXIS_TITLE] as string,
                AxislineColor = gridColor,
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 2,
                MinorGridlineColor = gridColor,
                MajorGridlineColor = gridColor,
                MinorGridlineThickness = 1,
                MajorGridlineThickness = 1,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineStyle = LineStyle.Dot,
                MinorTickSize = 0,
                MajorTickSize = 7,
                TicklineColor = gridColor,
                TextColor = gridColor,
                TitleColor = gridColor,
                IsZoomEnabled = true,

                // [DEF] Smallest visible region of the x axis (negative regions include the y axis)
                Minimum = XAxisMinimum, // Start of x axis
                Maximum = XAxisMaximum, // Default X-Axis range from left end to right end

                AbsoluteMinimum = XAxisMinimum, // (Optimal) Boundary which disables x-axis movement to the left
                AbsoluteMaximum = XAxisAbsoluteMaximum // (Optimal) Boundary which disables x-axis movement the the right
            };

            // The y range is the same starting range as on the position chart, with no absolute
            // bounds.
            var yAxis = new LinearAxis
            {
                Key = "MainYAxis",
                Position = AxisPosition.Left,
                AxisTitleDistance = 15,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.MAIN_Y_AXIS_TITLE] as string,
                AxislineColor = gridColor,
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 2,
                MinorGridlineColor = gridColor,
                MajorGridlineColor = gridColor,
                MinorGridlineThickness = 1,
                MajorGridlineThickness = 1,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineStyle = LineStyle.Dot,
                MinorTickSize = 0,
                MajorTickSize = 7,
                TicklineColor = gridColor,
                TextColor = gridColor,
                TitleColor = gridColor,
                IsZoomEnabled = true,
                Minimum = YAxisMinimum,
                Maximum = YAxisMaximum,
            };

            // The axes are added before the series, in the same order as in the position method.
            plotModel.Axes.Add(xAxis);
            plotModel.Axes.Add(yAxis);

            // Channel order matches the position graph: PMT, PD, then PI.
            plotModel.Series.Add(new LineSeries
            {
                StrokeThickness = 2,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.PMT_X18_0] as string,
                ToolTip = _translationResourceDictionary[ResourceDictionaryKeyNames.TOOL_TIP] as string,
                CanTrackerInterpolatePoints = false,
                Color = pmt
            });

            plotModel.Series.Add(new LineSeries
            {
                StrokeThickness = 2,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.PD_X0_700] as string,
                ToolTip = _translationResourceDictionary[ResourceDictionaryKeyNames.TOOL_TIP] as string,
                CanTrackerInterpolatePoints = false,
                Color = pdTmp
            });

            plotModel.Series.Add(new LineSeries
            {
                StrokeThickness = 2,
                Title = _translationResourceDictionary[ResourceDictionaryKeyNames.PI_X250_4096] as string,
                ToolTip = _translationResourceDictionary[ResourceDictionaryKeyNames.TOOL_TIP] as string,
                CanTrackerInterpolatePoints = false,
                Color = piColor
            });

            // These three fields are the only output besides the model that differs from the
            // position method. They receive a value here from either the theme or the fallback.
            _pi_SPEED_Ref_SerieColor = ColorFromRGB(pmt.R, pmt.G, pmt.B);

            _pi_SPEED_Fbk_SerieColor = ColorFromRGB(pdTmp.R, pdTmp.G, pdTmp.B);

            _pi_SPEED_Out_SerieColor = ColorFromRGB(piColor.R, piColor.G, piColor.B);

            // The caller receives a new model that shares no axis or series objects with the
            // position chart.
            return plotModel;
        }
        #endregion
    }
}
