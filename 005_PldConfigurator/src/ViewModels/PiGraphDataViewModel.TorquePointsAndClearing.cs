using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using OxyPlot;
using OxyPlot.Series;
using PldConfigurator.Core;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Shared.Enums;

namespace PldConfigurator.ViewModels
{
    public partial class PiGraphDataViewModel : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber        
    {
        #region Methods

        /// <summary>
        /// Appends the current speed feedback to its curve, one time step after the last point. Once the
        /// point limit or the axis end is reached, it rewrites the last point instead, so the curve
        /// never grows past either bound.
        /// </summary>
        private void UpdatePI_SPEED_FbkData()
        {
            // This is series 1 of the same model that ClearBuffer_PI_SPEED_Fbk empties, so that
            // clear command resets this curve.
            var series = (LineSeries)this._pi_S_PlotModel.Series[1];

            // AbsoluteMaximum is read from the axis below. While no axis is attached, the sample
            // is dropped rather than stored.
            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_SPEED_Fbk);
            int count = series.Points.Count;
            double x;

            // GetMaxPointCount() is the point cap. At or above it, no point is added and the sample
            // goes straight to the last-point rewrite.
            if (count < GetMaxPointCount())
            {
                // The first point sits at x = 0. Each later point is one PlotTimeBase after
                // the last, e.g. last X 2.5 with resolution 0.1 gives 2.6.
                x = series.Points.Any()
                        ? series.Points[count - 1].X + PlotTimeBase
                        : 0d;

                // The comparison is strict, so a point that would land exactly on AbsoluteMaximum
                // is not added and falls through to the rewrite.
                if (x < series.XAxis.AbsoluteMaximum)
                {
                    series.Points.Add(new DataPoint(x, value));
                    return;
                }
            }

            // The X for the rewritten point comes from ShiftPoints over the existing points. This
            // step runs both when the cap is hit and when the next step would pass the axis end.
            x = ShiftPoints(series.Points);
            // The point count stays the same here; only the newest sample replaces the tail.
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Same add-or-rewrite rule as the speed feedback curve, applied to the speed output in series 2.
        /// ClearBuffer_PI_SPEED_Out clears this curve.
        /// </summary>
        private void UpdatePI_SPEED_OutData()
        {
            var series = (LineSeries)this._pi_S_PlotModel.Series[2];

            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_SPEED_Out);
            int count = series.Points.Count;
            double x;

            if (count < GetMaxPointCount())
            {
                x = series.Points.Any()
                        ? series.Points[count - 1].X + PlotTimeBase
                        : 0d;

                if (x < series.XAxis.AbsoluteMaximum)
                {
                    series.Points.Add(new DataPoint(x, value));
                    return;
                }
            }

            x = ShiftPoints(series.Points);
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Same rule for the torque reference, fed into series 0 of the torque plot model.
        /// </summary>
        private void UpdatePI_M_RefData()
        {
            var series = (LineSeries)this._pi_M_PlotModel.Series[0];

            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_M_Ref);
            int count = series.Points.Count;
            double x;

            if (count < GetMaxPointCount())
            {
                x = series.Points.Any()
                        ? series.Points[count - 1].X + PlotTimeBase
                        : 0d;

                if (x < series.XAxis.AbsoluteMaximum)
                {
                    series.Points.Add(new DataPoint(x, value));
                    return;
                }
            }

            x = ShiftPoints(series.Points);
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Same rule for the torque feedback, fed into series 1 of the torque plot model.
        /// </summary>
        private void UpdatePI_M_FbkData()
        {
            var series = (LineSeries)this._pi_M_PlotModel.Series[1];

            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_M_Fbk);
            int count = series.Points.Count;
            double x;

            if (count < GetMaxPointCount())
            {
                x = series.Points.Any()
                        ? series.Points[count - 1].X + PlotTimeBase
                        : 0d;

                if (x < series.XAxis.AbsoluteMaximum)
                {
                    series.Points.Add(new DataPoint(x, value));
                    return;
                }
            }

            x = ShiftPoints(series.Points);
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Same rule for the torque output, fed into series 2 of the torque plot model.
        /// </summary>
        private void UpdatePI_M_OutData()
        {
            var series = (LineSeries)this._pi_M_PlotModel.Series[2];

            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_M_Out);
            int count = series.Points.Count;
            double x;

            if (count < GetMaxPointCount())
            {
                x = series.Points.Any()
                        ? series.Points[count - 1].X + PlotTimeBase
                        : 0d;

                if (x < series.XAxis.AbsoluteMaximum)
                {
                    series.Points.Add(new DataPoint(x, value));
                    return;
                }
            }

            x = ShiftPoints(series.Points);
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Each clear holds the model's SyncRoot, the lock OxyPlot takes while it updates and
        /// renders a model, so emptying the point list does not run in the middle of a draw. The
        /// other clear methods follow the same pattern for their own model and series index.
        /// </summary>
        private void ClearBuffer_PI_I_Ref()
        {
            lock (this._pi_I_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_I_PlotModel.Series[0]).Points.Clear();
            }
        }

        private void ClearBuffer_PI_I_Fbk()
        {
            lock (this._pi_I_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_I_PlotModel.Series[1]).Points.Clear();
            }
        }

        private void ClearBuffer_PI_I_Out()
        {
            lock (this._pi_I_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_I_PlotModel.Series[2]).Points.Clear();
            }
        }

        private void ClearBuffer_PI_POS_Ref()
        {
            lock (this._pi_Pos_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_Pos_PlotModel.Series[0]).Points.Clear();
            }
        }

        private void ClearBuffer_PI_POS_Fbk()
        {
            lock (this._pi_Pos_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_Pos_PlotModel.Series[1]).Points.Clear();
            }
        }

        private void ClearBuffer_PI_POS_Out()
        {
            lock (this._pi_Pos_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_Pos_PlotModel.Series[2]).Points.Clear();
            }
        }

        /// <summary>
        /// This model is the one the speed feedback and output updates write to. After a clear, the next
        /// update starts that curve again at x = 0.
        /// </summary>
        private void ClearBuffer_PI_SPEED_Ref()
        {
            lock (this._pi_S_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_S_PlotModel.Series[0]).Points.Clear();
            }
        }

        private void ClearBuffer_PI_SPEED_Fbk()
        {
            lock (this._pi_S_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_S_PlotModel.Series[1]).Points.Clear();
            }
        }

        private void ClearBuffer_PI_SPEED_Out()
        {
            lock (this._pi_S_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_S_PlotModel.Series[2]).Points.Clear();
            }
        }

        #endregion Methods
    }
}
