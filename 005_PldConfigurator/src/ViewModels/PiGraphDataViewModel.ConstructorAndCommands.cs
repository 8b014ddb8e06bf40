/*
 * Part of the PI controller graph view model: it exposes commands that clear series buffers and
 * reset axes on four OxyPlot models (I, M, Pos, S), builds those models at construction, and
 * starts or stops a repeating redraw timer. The constructor gets the localization dictionary and
 * the PldControls instance from SimpleIoc, sizes the timer from the persisted
 * GraphUpdateTimerInterval, stores the graph and control update handlers, then builds the models.
 * The clear and reset commands check the timer's Enabled state and only redraw plots themselves
 * while it is stopped.
 */
using System;
using System.Timers;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Localization;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Extensions;
using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared.Models;
using PldConfigurator.Core;
using GalaSoft.MvvmLight.Messaging;

using OxyPlot;

using OxyPlot.Series;
using OxyPlot.Axes;

namespace PldConfigurator.ViewModels
{
    /// <summary>
    /// PI controller graphs view model
    /// </summary>
    public partial class PiGraphDataViewModel : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        #region [r] Properties

        /// <summary>
        /// Built on first get and cached in the field, so every binding shares one command
        /// instance; the command parameter reaches ClearGraph as a PLDGraphDataType flag set. The
        /// type is fully qualified because both the Command and CommandWpf namespaces are imported.
        /// </summary>
        public ICommand ClearGraphCommand
        {
            get
            {
                return _clearGraphCommand 
                    ?? (_clearGraphCommand = new GalaSoft.MvvmLight.Command.RelayCommand<PLDGraphDataType>(this.ClearGraph));
            }
        }

        /// <summary>
        /// Same lazy pattern; the flags are passed to UpdateGraphColor.
        /// </summary>
        public ICommand ChangeSerieColorCommand
        {
            get
            {
                return _changeSerieColorCommand 
                    ?? (_changeSerieColorCommand = new GalaSoft.MvvmLight.Command.RelayCommand<PLDGraphDataType>(this.UpdateGraphColor));
            }
        }

        /// <summary>
        /// Same lazy pattern; the flags go to ResetAllAxis, where a plot is reset only if every
        /// flag in its group's mask is set.
        /// </summary>
        public ICommand ResetAllAxisCommand
        {
            get
            {
                return _resetAllAxisCommand 
                    ?? (_resetAllAxisCommand = new GalaSoft.MvvmLight.Command.RelayCommand<PLDGraphDataType>(this.ResetAllAxis));
            }
        }

        #endregion

        #region [r] Constructor

        /// <summary>
        /// PiGraphDataViewModel constructor
        /// </summary>
        public PiGraphDataViewModel()
        {
            this._translationResourceDictionary = SimpleIoc.Default.GetInstance<LocalizationManager>().CurrentDictionary;

            _pldControls = SimpleIoc.Default.GetInstance<PldControls>();

            // System.Timers.Timer takes the interval in milliseconds and throws if the setting is
            // zero or negative. It is created stopped and SetEnableTimer starts it. With AutoReset
            // it fires every interval, and Elapsed is raised on a thread-pool thread.
            this._redrawTimer = new Timer(_pldControls.AppSettings.PersistedModel.GraphUpdateTimerInterval);
            this._redrawTimer.AutoReset = true;
            this._redrawTimer.Elapsed += UpdateTimerEventHandler;

            this.GraphsUpdatedEventHandler = OnGraphsUpdated;
            this.ControlsUpdatedEventHandler = OnControlsUpdated;

            // Builds the four plot models, which ClearGraph and ResetAllAxis dereference, so this
            // must run before any command is used.
            ReloadPlotsAndLabels();

            _pi_i_IsExpanded = true;
        }
        #endregion

        #region [r] Methods

        #region (private) ClearGraph

        /// <summary>
        /// Clear the graph's receive buffer.
        /// </summary>
        /// <param name="graphDataType"></param>
        private void ClearGraph(PLDGraphDataType graphDataType)
        {
            // Each flag clears one series buffer independently, so a combined value such as
            // PI_I_Ref | PI_POS_Out clears two buffers on different plots.
            if (graphDataType.HasFlag(PLDGraphDataType.PI_I_Ref))
            {
                ClearBuffer_PI_I_Ref();
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_I_Fbk))
            {
                ClearBuffer_PI_I_Fbk();
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_I_Out))
            {
                ClearBuffer_PI_I_Out();
            }

            // This block runs whenever the timer is stopped, whichever flags were passed;
            // InvalidatePlot(true) makes OxyPlot re-read the series data so the emptied buffers
            // are drawn. For example, ClearGraph(PI_I_Ref) with the timer stopped clears one
            // buffer but resets the axes of all four plots and redraws them.
            if (!_redrawTimer.Enabled)
            {
                OxyPlotPI_I_Model.ResetAllAxes();
                OxyPlotPI_I_Model.InvalidatePlot(true);
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_POS_Ref))
            {
                ClearBuffer_PI_POS_Ref();
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_POS_Fbk))
            {
                ClearBuffer_PI_POS_Fbk();
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_POS_Out))
            {
                ClearBuffer_PI_POS_Out();
            }

            if (!_redrawTimer.Enabled)
            {
                OxyPlotPI_Pos_Model.ResetAllAxes();
                OxyPlotPI_Pos_Model.InvalidatePlot(true);
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_SPEED_Ref))
            {
                ClearBuffer_PI_SPEED_Ref();
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_SPEED_Fbk))
            {
                ClearBuffer_PI_SPEED_Fbk();
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_SPEED_Out))
            {
                ClearBuffer_PI_SPEED_Out();
            }

            if (!_redrawTimer.Enabled)
            {
                OxyPlotPI_S_Model.ResetAllAxes();
                OxyPlotPI_S_Model.InvalidatePlot(true);
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_M_Ref))
            {
                ClearBuffer_PI_M_Ref();
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_M_Fbk))
            {
                ClearBuffer_PI_M_Fbk();
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_M_Out))
            {
                ClearBuffer_PI_M_Out();
            }

            // As for the other plots, the buffers are cleared before the reset, so the axes are
            // recomputed from the emptied series.
            if (!_redrawTimer.Enabled)
            {
                OxyPlotPI_M_Model.ResetAllAxes();
                OxyPlotPI_M_Model.InvalidatePlot(true);
            }
        }
        #endregion

        #region (private) ResetAllAxis

        /// <summary>
        /// Resets the axes of the selected graphs
        /// </summary>
        /// <param name="graphDataType"></param>
        private void ResetAllAxis(PLDGraphDataType graphDataType)
        {
            // HasFlag with a combined mask is true only when every bit of the mask is set. Passing
            // PI_I_Ref alone fails this test, while PI_I_Ref | PI_I_Fbk | PI_I_Out passes.
            if (graphDataType.HasFlag(PLDGraphDataType.PI_I_Ref | PLDGraphDataType.PI_I_Fbk | PLDGraphDataType.PI_I_Out))
            {
                OxyPlotPI_I_Model.ResetAllAxes();
                // While the timer runs it redraws; otherwise passing false redraws with the new
                // axis ranges without re-reading the series data.
                if (!_redrawTimer.Enabled)
                    OxyPlotPI_I_Model.InvalidatePlot(false);
            }

            // The M, SPEED and POS masks leave out the Ref flag, so Fbk | Out is enough to reset
            // these plots.
            if (graphDataType.HasFlag(PLDGraphDataType.PI_M_Fbk | PLDGraphDataType.PI_M_Out))
            {
                OxyPlotPI_M_Model.ResetAllAxes();
                if (!_redrawTimer.Enabled)
                    OxyPlotPI_M_Model.InvalidatePlot(false);
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_SPEED_Fbk | PLDGraphDataType.PI_SPEED_Out))
            {
                OxyPlotPI_S_Model.ResetAllAxes();
                if (!_redrawTimer.Enabled)
                    OxyPlotPI_S_Model.InvalidatePlot(false);
            }

            if (graphDataType.HasFlag(PLDGraphDataType.PI_POS_Fbk | PLDGraphDataType.PI_POS_Out))
            {
                OxyPlotPI_Pos_Model.ResetAllAxes();
                if (!_redrawTimer.Enabled)
                    OxyPlotPI_Pos_Model.InvalidatePlot(false);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Starts or stops the update timer.
        /// </summary>
        /// <param name="value"></param>
        internal void SetEnableTimer(bool value)
        {
            // Stop only prevents further Elapsed events; a handler already running on a
            // thread-pool thread can still finish after it returns.
            if (value)
            {
                this._redrawTimer.Start();
            }
            else
            {
                this._redrawTimer.Stop();
            }
        }

        #region [r] Utilities

        #region OxyPLot model assemblers

        /// <summary>
        /// Plots reload
        /// </summary>
        private void ReloadPlotsAndLabels()
        {
            // Each model is built in its own try block, so one failing builder does not stop the
            // others from being created. A model whose builder throws keeps whatever value its
            // property already had.
            try
            {
                OxyPlotPI_I_Model = OxyPlotPIController_I_GetModel();
            }
            catch (Exception exc)
            {
                // The error is shown with a single Ok button and then swallowed, so construction
                // goes on with the remaining models.
                exc.ShowDialog(
                            PldExceptionHandler.Level.Error,
                            "Ok");
            }
            try
            {
                OxyPlotPI_M_Model = OxyPlotPIController_M_GetModel();
            }
            catch (Exception exc)
            {
                exc.ShowDialog(
                            PldExceptionHandler.Level.Error,
                            "Ok");
            }
            try
            {
                OxyPlotPI_Pos_Model = OxyPlotPIController_Pos_GetModel();
            }
            catch (Exception exc)
            {
                exc.ShowDialog(
                            PldExceptionHandler.Level.Error,
                            "Ok");
            }
            try
            {
                OxyPlotPI_S_Model = OxyPlotPIController_S_GetModel();
            }
            catch (Exception exc)
            {
                exc.ShowDialog(
                            PldExceptionHandler.Level.Error,
                            "Ok");
            }
        }
        #endregion

        #endregion
    }
}
