/*
 * A partial view model that reacts to two kinds of notifications: sets of graph data types that
 * have new samples, and sets of driver variable keys whose values changed. For graph updates it
 * refreshes only the series whose panel is expanded, calling a per-series update method while
 * holding that plot's SyncRoot lock, so the four plot models are guarded independently of each
 * other. For control updates it reads values from the shared PldControls instance. It learns which
 * key carries the board ID from the variable's original name, and starts OnBoardIDChanged on a new
 * task whenever that value moves by at least one. Expansion flags and series colours are bindable
 * properties that notify only on a real change.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using PldConfigurator.Core;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Timers;
using Task = System.Threading.Tasks.Task;

namespace PldConfigurator.ViewModels
{
    using System.Windows.Controls;

    using OxyPlot;
    using PldConfigurator.Shared.Constants;

    public partial class PiGraphDataViewModel : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        /// <summary>
        /// Only code inside this class can assign it, and it is null until that assignment runs; a
        /// publisher holding this object as a graph subscriber invokes whatever it holds.
        /// </summary>
        public EventHandler<TEventArgs<HashSet<PLDGraphDataType>>> GraphsUpdatedEventHandler
        {
            get { return this._graphsUpdatedEventHandler; }
            private set { this._graphsUpdatedEventHandler = value; }
        }

        /// <summary>
        /// Same arrangement as the graph handler, but for sets of driver variable keys that
        /// changed.
        /// </summary>
        public EventHandler<TEventArgs<HashSet<DriverVariableKey>>> ControlsUpdatedEventHandler
        {
            get { return this._controlsUpdatedEventHandler; }
            private set { this._controlsUpdatedEventHandler = value; }
        }

        private EventHandler<TEventArgs<HashSet<PLDGraphDataType>>> _graphsUpdatedEventHandler;

        private EventHandler<TEventArgs<HashSet<DriverVariableKey>>> _controlsUpdatedEventHandler;

        private readonly Stopwatch _stopwatch = new Stopwatch();

        private ResourceDictionary _translationResourceDictionary;

        private PldControls _pldControls;

        private Timer _changeIDRefTimer;

        /// <summary>
        /// Stays null until a control update shows a variable whose original name matches the
        /// board-ID constant; nothing here resets it, so the first matching key is kept for good.
        /// </summary>
        private DriverVariableKey _boardIDVariableKey;

        /// <summary>
        /// The board ID last acted on. Starting at 0 means any first reading of magnitude 1 or more
        /// counts as a change, e.g. reading 3 gives |3 - 0| = 3 &gt;= 1.
        /// </summary>
        private double _currentBoardTypeIDValue = 0;

        /// <summary>
        /// These four flags gate redraws: a collapsed panel's series are not refreshed at all.
        /// </summary>
        private bool _pi_i_IsExpanded;

        private bool _pi_pos_IsExpanded;

        private bool _pi_S_IsExpanded;

        private bool _pi_M_IsExpanded;

        private Color _pi_I_Ref_SerieColor;

        private Color _pi_I_Fbk_SerieColor;

        private Color _pi_I_Out_SerieColor;

        private Color _pi_POS_Ref_SerieColor;

        private Color _pi_POS_Fbk_SerieColor;

        private Color _pi_POS_Out_SerieColor;

        private Color _pi_M_Ref_SerieColor;

        private Color _pi_M_Fbk_SerieColor;

        private Color _pi_M_Out_SerieColor;

        private Color _pi_SPEED_Ref_SerieColor;

        private Color _pi_SPEED_Fbk_SerieColor;

        private Color _pi_SPEED_Out_SerieColor;

        /// <summary>
        /// Each plot model's SyncRoot serialises updates to its own three series (Ref, Fbk, Out);
        /// different plots never share a lock.
        /// </summary>
        private PlotModel _pi_I_PlotModel;

        private PlotModel _pi_M_PlotModel;

        private PlotModel _pi_Pos_PlotModel;

        private PlotModel _pi_S_PlotModel;

        private ICommand _loadedCommand;

        private ICommand _unloadedCommand;

        private ICommand _resetCommand;

        /// <summary>
        /// Walks the set of updated graph types. Because it is a HashSet, each type appears at most
        /// once per event. Types without a case here are ignored.
        /// </summary>
        private void OnGraphsUpdated(
            object d,
            TEventArgs<HashSet<PLDGraphDataType>> e)
        {
            foreach (var item in e.Data)
            {
                switch (item)
                {
                    #region PI_I
                    case PLDGraphDataType.PI_I_Ref:
                        // When the panel is collapsed the update is dropped, not queued. After
                        // re-expanding, the series catches up only when the next event for that
                        // type arrives.
                        if (this._pi_i_IsExpanded)
                        {
                            // OxyPlot renders while holding SyncRoot, so changing series data
                            // under the same lock keeps a render from seeing a half-updated
                            // series.
                            lock (this._pi_I_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_I_RefData();
                            }
                        }
                        break;
                    case PLDGraphDataType.PI_I_Fbk:
                        if (this._pi_i_IsExpanded)
                        {
                            lock (this._pi_I_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_I_FbkData();
                            }
                        }
                        break;
                    case PLDGraphDataType.PI_I_Out:
                        if (this._pi_i_IsExpanded)
                        {
                            lock (this._pi_I_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_I_OutData();
                            }
                        }
                        break;
                    #endregion

                    #region PI_POS
                    case PLDGraphDataType.PI_POS_Ref:
                        if (this._pi_pos_IsExpanded)
                        {
                            lock (this._pi_Pos_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_POS_RefData();
                            }
                        }
                        break;
                    case PLDGraphDataType.PI_POS_Fbk:
                        if (this._pi_pos_IsExpanded)
                        {
                            lock (this._pi_Pos_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_POS_FbkData();
                            }
                        }
                        break;
                    case PLDGraphDataType.PI_POS_Out:
                        if (this._pi_pos_IsExpanded)
                        {
                            lock (this._pi_Pos_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_POS_OutData();
                            }
                        }
                        break;
                    #endregion

                    #region PI_M
                    case PLDGraphDataType.PI_M_Ref:
                        if (this._pi_M_IsExpanded)
                        {
                            lock (this._pi_M_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_M_RefData();
                            }
                        }
                        break;
                    case PLDGraphDataType.PI_M_Fbk:
                        if (this._pi_M_IsExpanded)
                        {
                            lock (this._pi_M_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_M_FbkData();
                            }
                        }
                        break;
                    case PLDGraphDataType.PI_M_Out:
                        if (this._pi_M_IsExpanded)
                        {
                            lock (this._pi_M_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_M_OutData();
                            }
                        }
                        break;
                    #endregion

                    #region PI_SPEED
                    case PLDGraphDataType.PI_SPEED_Ref:
                        if (this._pi_S_IsExpanded)
                        {
                            lock (this._pi_S_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_SPEED_RefData();
                            }
                        }
                        break;
                    case PLDGraphDataType.PI_SPEED_Fbk:
                        if (this._pi_S_IsExpanded)
                        {
                            lock (this._pi_S_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_SPEED_FbkData();
                            }
                        }
                        break;
                    case PLDGraphDataType.PI_SPEED_Out:
                        if (this._pi_S_IsExpanded)
                        {
                            lock (this._pi_S_PlotModel.SyncRoot)
                            {
                                this.UpdatePI_SPEED_OutData();
                            }
                        }
                        break;
                        #endregion
                }
            }
        }

        /// <summary>
        /// Handles a batch of changed driver variables. It uses only the board-ID variable, both to
        /// find its key and to detect a change of board.
        /// </summary>
        private void OnControlsUpdated(
            object d,
            TEventArgs<HashSet<DriverVariableKey>> e)
        {
            foreach (var item in e.Data)
            {
                // Checked for each item, so a batch that arrives before the controls object is set
                // is skipped entirely rather than failing.
                if (this._pldControls != null)
                {
                    var value = this._pldControls.GetVariableData(item);
                    if (value != null)
                    {
                        // Fractional drift below 1 is not a change. With a stored value of 2, a
                        // reading of 2.4 gives 0.4 and is ignored, while 3.0 gives 1.0 and
                        // triggers the handler.
                        if ((item.Equals(this._boardIDVariableKey)) &&
                            (Math.Abs(value.Value - this._currentBoardTypeIDValue) >= 1.0))
                        {
                            // The stored value is updated before the task starts, so a later event
                            // in the same or next batch compares against the new ID and does not
                            // start the handler a second time.
                            this._currentBoardTypeIDValue = value.Value;
                            // Started on a separate task so the notification loop is not held up
                            // by whatever the board change involves.
                            UtilityMethods.StartNewTask(new Action(this.OnBoardIDChanged), null);
                        }

                        // Runs after the change check, so the batch that first discovers the key
                        // does not compare that value in the same pass. For example, discovering a
                        // board ID of 3 only records the key, and the next update still reading 3
                        // fires the handler, since 3 differs from 0 by at least 1.
                        if (this._boardIDVariableKey == null && 
                            value.OriginalName.Equals(Constants.BOARD_ID_VARIABLE_NAME))
                        {
                            this._boardIDVariableKey = item;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bound to the current-loop panel's expanded state. Its value decides whether
        /// OnGraphsUpdated refreshes that plot.
        /// </summary>
        public bool PI_I_IsExpanded
        {
            get
            {
                return this._pi_i_IsExpanded;
            }

            set
            {
                // The equality guard means setting the same value again raises no PropertyChanged,
                // which avoids redundant binding refreshes.
                if (this._pi_i_IsExpanded != value)
                {
                    this._pi_i_IsExpanded = value;
                    // The MvvmLight lambda overload takes the property name from the expression,
                    // so renaming the property keeps the notification correct.
                    RaisePropertyChanged(
                        () => PI_I_IsExpanded);
                }
            }
        }

        /// <summary>
        /// Gates refreshes of the position plot in OnGraphsUpdated.
        /// </summary>
        public bool PI_Pos_IsExpanded
        {
            get
            {
                return this._pi_pos_IsExpanded;
            }

            set
            {
                if (this._pi_pos_IsExpanded != value)
                {
                    this._pi_pos_IsExpanded = value;
                    RaisePropertyChanged(
                        () => PI_Pos_IsExpanded);
                }
            }
        }

        /// <summary>
        /// Gates refreshes of the speed plot in OnGraphsUpdated.
        /// </summary>
        public bool PI_S_IsExpanded
        {
            get
            {
                return this._pi_S_IsExpanded;
            }

            set
            {
                if (this._pi_S_IsExpanded != value)
                {
                    this._pi_S_IsExpanded = value;
                    RaisePropertyChanged(
                        () => PI_S_IsExpanded);
                }
            }
        }

        /// <summary>
        /// Gates refreshes of the plot for the PI_M series in OnGraphsUpdated.
        /// </summary>
        public bool PI_M_IsExpanded
        {
            get
            {
                return this._pi_M_IsExpanded;
            }

            set
            {
                if (this._pi_M_IsExpanded != value)
                {
                    this._pi_M_IsExpanded = value;
                    RaisePropertyChanged(
                        () => PI_M_IsExpanded);
                }
            }
        }

        /// <summary>
        /// Colour of the current-loop reference series. Color is a value type, so the inequality
        /// test compares channel values rather than references.
        /// </summary>
        public Color PI_I_Ref_SerieColor
        {
            get
            {
                return this._pi_I_Ref_SerieColor;
            }

            set
            {
                // Notifies only on a real colour change, so reassigning the same colour leaves
                // bound series untouched.
                if (this._pi_I_Ref_SerieColor != value)
                {
                    this._pi_I_Ref_SerieColor = value;
                    RaisePropertyChanged(
                        () => PI_I_Ref_SerieColor);
                }
            }
        }

        /// <summary>
        /// Colour of the current-loop feedback series. It follows the same compare-then-notify
        /// pattern as the other colour properties.
        /// </summary>
        public Color PI_I_Fbk_SerieColor
        {
            get
            {
                return this._pi_I_Fbk_SerieColor;
            }

            set
            {
                if (this._pi_I_Fbk_SerieColor != value)
                {
                    this._pi_I_Fbk_SerieColor = value;
                    RaisePropertyChanged(
                        () => PI_I_Fbk_SerieColor);
                }
            }
        }
    }
}
