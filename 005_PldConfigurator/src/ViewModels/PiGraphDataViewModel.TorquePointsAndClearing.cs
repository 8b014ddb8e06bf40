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
        /// Appends the current PI output to its curve, one time step after the last point. Once the
        /// point limit or the axis end is reached, it rewrites the last point instead, so the curve
        /// never grows past either bound.
        /// </summary>
        private void UpdatePiOutputSeries()
        {
            // This is series 1 of the same model that ClearPlot4Series1 empties, so that clear
            // command resets this curve.
            var series = (LineSeries)this._pi_S_PlotModel.Series[1];

            // AbsoluteMaximum is read from the axis below. While no axis is attached, the sample
            // is dropped rather than stored.
            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_SPEED_Fbk);
            int count = series.Points.Count;
            double x;

            // ih() is the point cap. At or above it, no point is added and the sample goes
            // straight to the last-point rewrite.
            if (count < ih())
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

            // The X for the rewritten point comes from FFINBPAEEECEBELNCHBNBCFHDMPIOHGLLBKN over
            // the existing points. This step runs both when the cap is hit and when the next step
            // would pass the axis end.
            x = FFINBPAEEECEBELNCHBNBCFHDMPIOHGLLBKN(series.Points);
            // The point count stays the same here; only the newest sample replaces the tail.
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Same add-or-rewrite rule as the output curve, applied to the setpoint in series 2.
        /// ClearPlot4Series2 clears this curve.
        /// </summary>
        private void UpdatePiSetpointSeries()
        {
            var series = (LineSeries)this._pi_S_PlotModel.Series[2];

            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_SPEED_Out);
            int count = series.Points.Count;
            double x;

            if (count < ih())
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

            x = FFINBPAEEECEBELNCHBNBCFHDMPIOHGLLBKN(series.Points);
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Same rule for the PI error, fed into series 0 of the second plot model.
        /// </summary>
        private void UpdatePiErrorSeries()
        {
            var series = (LineSeries)this._pi_M_PlotModel.Series[0];

            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_M_Ref);
            int count = series.Points.Count;
            double x;

            if (count < ih())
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

            x = FFINBPAEEECEBELNCHBNBCFHDMPIOHGLLBKN(series.Points);
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Same rule for the proportional term, fed into series 1 of the second plot model.
        /// </summary>
        private void UpdatePiProportionalSeries()
        {
            var series = (LineSeries)this._pi_M_PlotModel.Series[1];

            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_M_Fbk);
            int count = series.Points.Count;
            double x;

            if (count < ih())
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

            x = FFINBPAEEECEBELNCHBNBCFHDMPIOHGLLBKN(series.Points);
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Same rule for the integral term, fed into series 2 of the second plot model.
        /// </summary>
        private void UpdatePiIntegralSeries()
        {
            var series = (LineSeries)this._pi_M_PlotModel.Series[2];

            if (series.XAxis == null)
                return;

            double value = this._pldControls.GetGraphDataValue(PLDGraphDataType.PI_M_Out);
            int count = series.Points.Count;
            double x;

            if (count < ih())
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

            x = FFINBPAEEECEBELNCHBNBCFHDMPIOHGLLBKN(series.Points);
            series.Points[count - 1] = new DataPoint(x, value);
        }

        /// <summary>
        /// Each clear holds the model's SyncRoot, the lock OxyPlot takes while it updates and
        /// renders a model, so emptying the point list does not run in the middle of a draw. The
        /// other clear methods follow the same pattern for their own model and series index.
        /// </summary>
        private void ClearPlot1Series0()
        {
            lock (this._pi_I_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_I_PlotModel.Series[0]).Points.Clear();
            }
        }

        private void ClearPlot1Series1()
        {
            lock (this._pi_I_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_I_PlotModel.Series[1]).Points.Clear();
            }
        }

        private void ClearPlot1Series2()
        {
            lock (this._pi_I_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_I_PlotModel.Series[2]).Points.Clear();
            }
        }

        private void ClearPlot3Series0()
        {
            lock (this._pi_Pos_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_Pos_PlotModel.Series[0]).Points.Clear();
            }
        }

        private void ClearPlot3Series1()
        {
            lock (this._pi_Pos_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_Pos_PlotModel.Series[1]).Points.Clear();
            }
        }

        private void ClearPlot3Series2()
        {
            lock (this._pi_Pos_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_Pos_PlotModel.Series[2]).Points.Clear();
            }
        }

        /// <summary>
        /// This model is the one the output and setpoint updates write to. After a clear, the next
        /// update starts that curve again at x = 0.
        /// </summary>
        private void ClearPlot4Series0()
        {
            lock (this._pi_S_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_S_PlotModel.Series[0]).Points.Clear();
            }
        }

        private void ClearPlot4Series1()
        {
            lock (this._pi_S_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_S_PlotModel.Series[1]).Points.Clear();
            }
        }

        private void ClearPlot4Series2()
        {
            lock (this._pi_S_PlotModel.SyncRoot)
            {
                ((LineSeries)this._pi_S_PlotModel.Series[2]).Points.Clear();
            }
        }

        #endregion Methods
    }
}
