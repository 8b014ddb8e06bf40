/*
 * Feeds live samples from the controls object into the line series of the PI plot models, and
 * triggers their redraws. Each UpdatePI_* method reads one graph data value and does one of two
 * things. It appends the value as a new point, with X one PlotTimeBase past the previous point.
 * Once the series is full, or the next X would reach the axis absolute maximum, it calls
 * ShiftPoints and writes the sample into the last slot instead. The update methods only change
 * point lists, and the timer handler later invalidates the expanded plots so those changes appear.
 * Each method ties one data type to one fixed series index, so every model must hold its series in
 * that order.
 */
using System.Linq;
using System.Timers;
using GalaSoft.MvvmLight;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Shared.Enums;
using OxyPlot;
using OxyPlot.Series;

namespace PldConfigurator.ViewModels
{
    public partial class PiGraphDataViewModel : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        /// <summary>
        /// Runs on each timer tick. A plot is invalidated only while its expanded flag is set, so
        /// collapsed plots skip the redraw.
        /// </summary>
        private void UpdateTimerEventHandler(object sender, ElapsedEventArgs e)
        {
            if (_pi_i_IsExpanded)
            {
                // Passing true asks OxyPlot to refresh the series data as well as repaint, so
                // points added since the last tick are picked up.
                _pi_I_PlotModel.InvalidatePlot(true);
            }
            if (_pi_pos_IsExpanded)
            {
                _pi_Pos_PlotModel.InvalidatePlot(true);
            }
            if (_pi_S_IsExpanded)
            {
                _pi_S_PlotModel.InvalidatePlot(true);
            }
            // The M plot is redrawn here as well, though none of the update methods below write to
            // its series.
            if (_pi_M_IsExpanded)
            {
                _pi_M_PlotModel.InvalidatePlot(true);
            }
        }

        private void UpdatePI_I_RefData()
        {
            // Series 0 of the current plot model receives PI_I_Ref samples, while series 1 and 2
            // take feedback and output. The cast and index assume that layout.
            var lineSeries = (LineSeries)_pi_I_PlotModel.Series[0];
            // XAxis stays null until OxyPlot has bound the series to an axis. The AbsoluteMaximum
            // check below needs that axis, so samples read before then are dropped.
            if (lineSeries.XAxis == null)
            {
                return;
            }

            double yValue = _pldControls.GetGraphDataValue(PLDGraphDataType.PI_I_Ref);
            // pointCount is compared with GetMaxPointCount to choose between appending and
            // shifting. After that, pointCount - 1 serves as the index of the last point.
            int pointCount = GetPointCount(lineSeries.Points);
            double xValue;
            if (pointCount < GetMaxPointCount())
            {
                // X advances by PlotTimeBase, one step per sample. For example, a last X of 4 and a
                // step of 0.5 give 4.5. The first point of an empty series starts at 0.
                xValue = lineSeries.Points.Any()
                    ? lineSeries.Points[pointCount - 1].X + PlotTimeBase
                    : 0d;
                // The check is strict. For example, with PlotTimeBase 0.5, AbsoluteMaximum 10 and
                // a last X of 9.5, the next X is 10, which fails here. The sample then goes to the
                // shift path even though the count limit has not been reached.
                if (xValue < lineSeries.XAxis.AbsoluteMaximum)
                {
                    lineSeries.Points.Add(new DataPoint(xValue, yValue));
                    return;
                }
            }

            // Reached when the count limit is hit or the next X would reach the axis limit.
            // ShiftPoints supplies the X for the newest sample. The sample then overwrites the
            // point at pointCount - 1, so this path replaces a point rather than adding one.
            xValue = ShiftPoints(lineSeries.Points);
            lineSeries.Points[pointCount - 1] = new DataPoint(xValue, yValue);
        }

        private void UpdatePI_I_FbkData()
        {
            // Same add-or-shift steps as the reference series, applied to series 1 of the current
            // plot with PI_I_Fbk samples.
            var lineSeries = (LineSeries)_pi_I_PlotModel.Series[1];
            if (lineSeries.XAxis == null)
            {
                return;
            }

            double yValue = _pldControls.GetGraphDataValue(PLDGraphDataType.PI_I_Fbk);
            int pointCount = GetPointCount(lineSeries.Points);
            double xValue;
            if (pointCount < GetMaxPointCount())
            {
                xValue = lineSeries.Points.Any()
                    ? lineSeries.Points[pointCount - 1].X + PlotTimeBase
                    : 0d;
                if (xValue < lineSeries.XAxis.AbsoluteMaximum)
                {
                    lineSeries.Points.Add(new DataPoint(xValue, yValue));
                    return;
                }
            }

            xValue = ShiftPoints(lineSeries.Points);
            lineSeries.Points[pointCount - 1] = new DataPoint(xValue, yValue);
        }

        private void UpdatePI_I_OutData()
        {
            // Same steps again, on series 2 of the current plot, fed with PI_I_Out samples.
            var lineSeries = (LineSeries)_pi_I_PlotModel.Series[2];
            if (lineSeries.XAxis == null)
            {
                return;
            }

            double yValue = _pldControls.GetGraphDataValue(PLDGraphDataType.PI_I_Out);
            int pointCount = GetPointCount(lineSeries.Points);
            double xValue;
            if (pointCount < GetMaxPointCount())
            {
                xValue = lineSeries.Points.Any()
                    ? lineSeries.Points[pointCount - 1].X + PlotTimeBase
                    : 0d;
                if (xValue < lineSeries.XAxis.AbsoluteMaximum)
                {
                    lineSeries.Points.Add(new DataPoint(xValue, yValue));
                    return;
                }
            }

            xValue = ShiftPoints(lineSeries.Points);
            lineSeries.Points[pointCount - 1] = new DataPoint(xValue, yValue);
        }

        private void UpdatePI_POS_RefData()
        {
            // The series index selects a series on the position plot model, so that model needs at
            // least three series as well.
            var lineSeries = (LineSeries)_pi_Pos_PlotModel.Series[0];
            if (lineSeries.XAxis == null)
            {
                return;
            }

            // Reads the position reference value. From here the steps match those of the current
            // series.
            double yValue = _pldControls.GetGraphDataValue(PLDGraphDataType.PI_POS_Ref);
            int pointCount = GetPointCount(lineSeries.Points);
            double xValue;
            if (pointCount < GetMaxPointCount())
            {
                xValue = lineSeries.Points.Any()
                    ? lineSeries.Points[pointCount - 1].X + PlotTimeBase
                    : 0d;
                if (xValue < lineSeries.XAxis.AbsoluteMaximum)
                {
                    lineSeries.Points.Add(new DataPoint(xValue, yValue));
                    return;
                }
            }

            xValue = ShiftPoints(lineSeries.Points);
            lineSeries.Points[pointCount - 1] = new DataPoint(xValue, yValue);
        }

        private void UpdatePI_POS_FbkData()
        {
            // Position feedback goes to series 1 of the position plot model.
            var lineSeries = (LineSeries)_pi_Pos_PlotModel.Series[1];
            if (lineSeries.XAxis == null)
            {
                return;
            }

            double yValue = _pldControls.GetGraphDataValue(PLDGraphDataType.PI_POS_Fbk);
            int pointCount = GetPointCount(lineSeries.Points);
            double xValue;
            if (pointCount < GetMaxPointCount())
            {
                xValue = lineSeries.Points.Any()
                    ? lineSeries.Points[pointCount - 1].X + PlotTimeBase
                    : 0d;
                if (xValue < lineSeries.XAxis.AbsoluteMaximum)
                {
                    lineSeries.Points.Add(new DataPoint(xValue, yValue));
                    return;
                }
            }

            xValue = ShiftPoints(lineSeries.Points);
            lineSeries.Points[pointCount - 1] = new DataPoint(xValue, yValue);
        }

        private void UpdatePI_POS_OutData()
        {
            // Position output goes to series 2 of the position plot model.
            var lineSeries = (LineSeries)_pi_Pos_PlotModel.Series[2];
            if (lineSeries.XAxis == null)
            {
                return;
            }

            double yValue = _pldControls.GetGraphDataValue(PLDGraphDataType.PI_POS_Out);
            int pointCount = GetPointCount(lineSeries.Points);
            double xValue;
            if (pointCount < GetMaxPointCount())
            {
                xValue = lineSeries.Points.Any()
                    ? lineSeries.Points[pointCount - 1].X + PlotTimeBase
                    : 0d;
                if (xValue < lineSeries.XAxis.AbsoluteMaximum)
                {
                    lineSeries.Points.Add(new DataPoint(xValue, yValue));
                    return;
                }
            }

            // pointCount was taken before ShiftPoints ran, so the overwritten slot is the one that
            // was last when the sample was read.
            xValue = ShiftPoints(lineSeries.Points);
            lineSeries.Points[pointCount - 1] = new DataPoint(xValue, yValue);
        }

        /// <summary>
        /// Same add-or-shift steps as the current and position series, applied to series 0 of the
        /// speed plot model.
        /// </summary>
        private void UpdatePI_SPEED_RefData()
        {
            var lineSeries = (LineSeries)_pi_S_PlotModel.Series[0];
            if (lineSeries.XAxis == null)
            {
                return;
            }

            // This method fills only series 0 of the speed plot model, using the PI_SPEED_Ref
            // value.
            double yValue = _pldControls.GetGraphDataValue(PLDGraphDataType.PI_SPEED_Ref);
            int pointCount = GetPointCount(lineSeries.Points);
            double xValue;
            if (pointCount < GetMaxPointCount())
            {
                xValue = lineSeries.Points.Any()
                    ? lineSeries.Points[pointCount - 1].X + PlotTimeBase
                    : 0d;
                if (xValue < lineSeries.XAxis.AbsoluteMaximum)
                {
                    lineSeries.Points.Add(new DataPoint(xValue, yValue));
                    return;
                }
            }

            // As in the other series, the new sample takes the X returned by ShiftPoints and
            // replaces the last point rather than growing the list.
            xValue = ShiftPoints(lineSeries.Points);
            lineSeries.Points[pointCount - 1] = new DataPoint(xValue, yValue);
        }
    }
}
