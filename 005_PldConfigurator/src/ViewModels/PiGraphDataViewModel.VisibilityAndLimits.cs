using System.Timers;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using OxyPlot;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;

namespace PldConfigurator.ViewModels
{
    /// <summary>
    /// The redraw timer, the command fields, short names of the four plot models, the axis limits,
    /// and the graph visibility with the members the view and the other parts call.
    /// </summary>
    public partial class PiGraphDataViewModel : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        #region fields

        /// <summary>
        /// Redraw timer of the expanded graphs (SetEnableTimer).
        /// </summary>
        private Timer _redrawTimer;

        private PlotModel CurrGraphModel => OxyPlotPI_I_Model;
        private PlotModel PosGraphModel => OxyPlotPI_Pos_Model;
        private PlotModel SpeedGraphModel => OxyPlotPI_S_Model;
        private PlotModel MomentGraphModel => OxyPlotPI_M_Model;

        private ICommand _clearGraphCommand;
        private ICommand _changeSerieColorCommand;
        private ICommand _resetAllAxisCommand;

        /// <summary>
        /// While true, a colour change leaves the axes as they are.
        /// </summary>
        private bool AxesLocked;

        #endregion

        #region axis limits

        // Axis limits and point cap from ConstantTable (PiGraphDataViewModel.StaticHelpers.cs).
        private static double XAxisMinimum => GetDoubleD();
        private static double XAxisMaximum => GetDoubleE();
        private static double YAxisMinimum => GetDoubleF();
        private static double YAxisMaximum => GetDoubleG();

        /// <summary>
        /// X distance between two samples of a series: one unit per received sample.
        /// </summary>
        private static double PlotTimeBase => 1.0;

        /// <summary>
        /// The X axes may pan out to where a series stops growing and starts scrolling: the point
        /// cap at one unit per sample.
        /// </summary>
        private static double XAxisAbsoluteMaximum => GetMaxPointCount() * PlotTimeBase;
        private static double GetMaximumAxisValue() => XAxisAbsoluteMaximum;

        #endregion

        #region visibility and the members the view and other parts call

        private bool _piGraphsVisible;

        /// <summary>
        /// True while the device sends graph data (PiParametersViewModel.BtnGraphDataEnableIsChecked):
        /// the graphs are shown and redrawn.
        /// </summary>
        public bool PIGraphsVisible
        {
            get { return _piGraphsVisible; }
            private set
            {
                if (_piGraphsVisible == value) return;
                _piGraphsVisible = value;
                RaisePropertyChanged(() => PIGraphsVisible);
            }
        }

        internal void SetPIGraphsVisibility(bool value)
        {
            PIGraphsVisible = value;
            SetEnableTimer(value);
        }

        /// <summary>
        /// The graphs view redraws only while it is on screen.
        /// </summary>
        public ICommand LoadedCommand => _loadedCommand ?? (_loadedCommand = new RelayCommand(() => SetEnableTimer(PIGraphsVisible)));

        public ICommand UnloadedCommand => _unloadedCommand ?? (_unloadedCommand = new RelayCommand(() => SetEnableTimer(false)));

        /// <summary>
        /// Empties every series of the four graphs.
        /// </summary>
        public ICommand ResetCommand => _resetCommand ?? (_resetCommand = new RelayCommand(() => ClearGraph(PLDGraphDataType.PI_ALL_AXES)));

        /// <summary>
        /// Another board type: the graphs are built again (on the UI thread, which owns the
        /// resources they read) and the views take the new models.
        /// </summary>
        private void OnBoardIDChanged()
        {
            UtilityMethods.RunInDispatcherThread(() =>
            {
                ReloadPlotsAndLabels();
                NotifyControlsUpdated(PLDGraphDataType.PI_ALL_AXES);
            }, null);
        }

        /// <summary>
        /// After the axis limits changed: the plot views read the models again and redraw.
        /// </summary>
        private void NotifyControlsUpdated(PLDGraphDataType graphDataType)
        {
            RaisePropertyChanged(() => OxyPlotPI_I_Model);
            RaisePropertyChanged(() => OxyPlotPI_Pos_Model);
            RaisePropertyChanged(() => OxyPlotPI_S_Model);
            RaisePropertyChanged(() => OxyPlotPI_M_Model);
        }

        private void NotifyGraphsUpdated(PLDGraphDataType graphDataType)
        {
            CurrGraphModel.InvalidatePlot(false);
            PosGraphModel.InvalidatePlot(false);
            SpeedGraphModel.InvalidatePlot(false);
            MomentGraphModel.InvalidatePlot(false);
        }

        #endregion
    }
}
