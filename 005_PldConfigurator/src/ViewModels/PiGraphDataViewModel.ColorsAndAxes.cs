/*
 * Part of a view model that keeps four OxyPlot graph models (PosGraphModel, SpeedGraphModel,
 * CurrGraphModel, MomentGraphModel), each with three line series at indexes 0, 1 and 2 matching
 * the Ref, Fbk and Out graph data types. It empties single series of the moment graph while
 * holding that model's SyncRoot lock. It recolors one series when a graph data type changes and,
 * unless axes are locked, resets and redraws every model's axes. ResetMaximums sets the upper
 * bound of one keyed axis per model from PlotTimeBase and the maximum axis value, then raises
 * control and graph update notifications; ReloadAxes runs it after refreshing the PI parameters
 * view model.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

using PldConfigurator.Core.Abstract;


using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Logging;

namespace PldConfigurator.ViewModels
{
    public partial class PiGraphDataViewModel : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        /// <summary>
        /// Empties the Ref series (index 0) of the moment graph; holding SyncRoot keeps the change
        /// from interleaving with other code that locks the same model.
        /// </summary>
        void ClearBuffer_PI_M_Ref()
        {
            lock (MomentGraphModel.SyncRoot)
            {
                ResetSeriesPoints(((LineSeries)MomentGraphModel.Series[0]).Points);
            }
        }

        /// <summary>
        /// Same as above for the Fbk series at index 1.
        /// </summary>
        void ClearBuffer_PI_M_Fbk()
        {
            lock (MomentGraphModel.SyncRoot)
            {
                ResetSeriesPoints(((LineSeries)MomentGraphModel.Series[1]).Points);
            }
        }

        /// <summary>
        /// Same as above for the Out series at index 2.
        /// </summary>
        void ClearBuffer_PI_M_Out()
        {
            lock (MomentGraphModel.SyncRoot)
            {
                ResetSeriesPoints(((LineSeries)MomentGraphModel.Series[2]).Points);
            }
        }

        /// <summary>
        /// Copies R, G and B from the matching *_SerieColor property onto one series;
        /// OxyColor.FromRgb makes the result fully opaque. The three DATA_POSITION types, and any
        /// value not listed, change no color but still reach the axis reset below.
        /// </summary>
        void UpdateGraphColor(PLDGraphDataType upd_val)
        {
            switch (upd_val)
            {
                case PLDGraphDataType.PI_POS_Ref:
                    ((LineSeries)PosGraphModel.Series[0]).Color = OxyColor.FromRgb(PI_POS_Ref_SerieColor.R, PI_POS_Ref_SerieColor.G, PI_POS_Ref_SerieColor.B);
                    break;
                case PLDGraphDataType.PI_POS_Fbk:
                    ((LineSeries)PosGraphModel.Series[1]).Color = OxyColor.FromRgb(PI_POS_Fbk_SerieColor.R, PI_POS_Fbk_SerieColor.G, PI_POS_Fbk_SerieColor.B);
                    break;
                case PLDGraphDataType.PI_POS_Out:
                    ((LineSeries)PosGraphModel.Series[2]).Color = OxyColor.FromRgb(PI_POS_Out_SerieColor.R, PI_POS_Out_SerieColor.G, PI_POS_Out_SerieColor.B);
                    break;

                case PLDGraphDataType.PI_SPEED_Ref:
                    ((LineSeries)SpeedGraphModel.Series[0]).Color = OxyColor.FromRgb(PI_SPEED_Ref_SerieColor.R, PI_SPEED_Ref_SerieColor.G, PI_SPEED_Ref_SerieColor.B);
                    break;
                case PLDGraphDataType.PI_SPEED_Fbk:
                    ((LineSeries)SpeedGraphModel.Series[1]).Color = OxyColor.FromRgb(PI_SPEED_Fbk_SerieColor.R, PI_SPEED_Fbk_SerieColor.G, PI_SPEED_Fbk_SerieColor.B);
                    break;
                case PLDGraphDataType.PI_SPEED_Out:
                    ((LineSeries)SpeedGraphModel.Series[2]).Color = OxyColor.FromRgb(PI_SPEED_Out_SerieColor.R, PI_SPEED_Out_SerieColor.G, PI_SPEED_Out_SerieColor.B);
                    break;

                case PLDGraphDataType.PI_I_Ref:
                    ((LineSeries)CurrGraphModel.Series[0]).Color = OxyColor.FromRgb(PI_I_Ref_SerieColor.R, PI_I_Ref_SerieColor.G, PI_I_Ref_SerieColor.B);
                    break;
                case PLDGraphDataType.PI_I_Fbk:
                    ((LineSeries)CurrGraphModel.Series[1]).Color = OxyColor.FromRgb(PI_I_Fbk_SerieColor.R, PI_I_Fbk_SerieColor.G, PI_I_Fbk_SerieColor.B);
                    break;
                case PLDGraphDataType.PI_I_Out:
                    ((LineSeries)CurrGraphModel.Series[2]).Color = OxyColor.FromRgb(PI_I_Out_SerieColor.R, PI_I_Out_SerieColor.G, PI_I_Out_SerieColor.B);
                    break;

                case PLDGraphDataType.PI_M_Ref:
                    ((LineSeries)MomentGraphModel.Series[0]).Color = OxyColor.FromRgb(PI_M_Ref_SerieColor.R, PI_M_Ref_SerieColor.G, PI_M_Ref_SerieColor.B);
                    break;
                case PLDGraphDataType.PI_M_Fbk:
                    ((LineSeries)MomentGraphModel.Series[1]).Color = OxyColor.FromRgb(PI_M_Fbk_SerieColor.R, PI_M_Fbk_SerieColor.G, PI_M_Fbk_SerieColor.B);
                    break;
                case PLDGraphDataType.PI_M_Out:
                    ((LineSeries)MomentGraphModel.Series[2]).Color = OxyColor.FromRgb(PI_M_Out_SerieColor.R, PI_M_Out_SerieColor.G, PI_M_Out_SerieColor.B);
                    break;

                case PLDGraphDataType.DATA_POSITION_T:
                case PLDGraphDataType.DATA_POSITION_V:
                case PLDGraphDataType.DATA_POSITION_X:
                    break;
            }

            // When axes are locked the current zoom and pan are kept; otherwise every model's axes
            // return to their default range, not only the recolored one.
            if (AxesLocked)
                return;

            // InvalidatePlot(false) redraws without refreshing series data, which is enough after
            // a color or axis change.
            CurrGraphModel.ResetAllAxes();
            CurrGraphModel.InvalidatePlot(false);
            PosGraphModel.ResetAllAxes();
            PosGraphModel.InvalidatePlot(false);
            MomentGraphModel.ResetAllAxes();
            MomentGraphModel.InvalidatePlot(false);
            SpeedGraphModel.ResetAllAxes();
            SpeedGraphModel.InvalidatePlot(false);
        }

        void ResetMaximums(double timeBase)
        {
            // A zero or negative argument skips all work; past this check the bound is computed
            // from the PlotTimeBase property, not from the argument.
            if (timeBase <= 0d)
                return;

            double discreteTime = PlotTimeBase;
            double newmax = discreteTime * GetMaximumAxisValue();

            // Clamps the bound into (0, max]: with a maximum of 1000 and PlotTimeBase 0.5 the
            // bound is 500; with PlotTimeBase 2 it would be 2000 and falls back to 1000, as does
            // any zero or negative product.
            if (newmax <= 0d || newmax > GetMaximumAxisValue())
                newmax = GetMaximumAxisValue();

            PldExceptionHandler.LogMessage(string.Format("Current max position higher than {0} DAC! ({1} > {2})", discreteTime, GetMaximumAxisValue(), newmax), PldExceptionHandler.Level.Debug, "");

            lock (CurrGraphModel.SyncRoot)
            {
                // Only an axis with this key is changed; a model without one is left as is.
                // Setting AbsoluteMaximum as well keeps zoom and pan from going past the new
                // bound.
                var axismax = CurrGraphModel.GetAxisOrDefault("Current max value", null);
                if (axismax != null)
                {
                    axismax.Maximum = newmax;
                    axismax.AbsoluteMaximum = newmax;
                }
            }

            lock (PosGraphModel.SyncRoot)
            {
                var axismax = PosGraphModel.GetAxisOrDefault("Position max value", null);
                if (axismax != null)
                {
                    axismax.Maximum = newmax;
                    axismax.AbsoluteMaximum = newmax;
                }
            }

            lock (SpeedGraphModel.SyncRoot)
            {
                var axismax = SpeedGraphModel.GetAxisOrDefault("Speed max value", null);
                if (axismax != null)
                {
                    axismax.Maximum = newmax;
                    axismax.AbsoluteMaximum = newmax;
                }
            }

            lock (MomentGraphModel.SyncRoot)
            {
                var axismax = MomentGraphModel.GetAxisOrDefault("Torque max value", null);
                if (axismax != null)
                {
                    axismax.Maximum = newmax;
                    axismax.AbsoluteMaximum = newmax;
                }
            }

            // Both notifications fire after all four locks are released and carry PI_ALL_AXES
            // rather than a single series type.
            NotifyControlsUpdated(PLDGraphDataType.PI_ALL_AXES);
            NotifyGraphsUpdated(PLDGraphDataType.PI_ALL_AXES);
        }

        /// <summary>
        /// Needs at least two points, since the return value reads index Count - 2.
        /// </summary>
        double ShiftPoints(IList<DataPoint> listdp)
        {
            // Walking from the end downward reads each earlier X before it is overwritten. With X
            // = [0, 1, 2] the loop gives X = [0, 0, 1], while every Y stays in its slot.
            for (int i = listdp.Count - 1; i > 0; i--)
            {
                listdp[i] = new DataPoint(listdp[i - 1].X, listdp[i].Y);
            }

            listdp.ShiftLeft(1);
            // The result is one PlotTimeBase past the X of the point now second from the end.
            return listdp[listdp.Count - 2].X + PlotTimeBase;
        }

        void ReloadAxes()
        {
            // Parameters are refreshed first, so the axis maximums are recomputed only after the
            // PI parameters view model has reloaded.
            SimpleIoc.Default.GetInstance<PiParametersViewModel>().RefreshParameters();
            ResetMaximums(PlotTimeBase);
        }
    }
}
