using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using OxyPlot;
using PldConfigurator.Core;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Models;

namespace PldConfigurator.ViewModels
{
    /// <summary>
    /// The partial files of this view model name the same fields, handlers and methods under
    /// different names (readable, obfuscated, and those of the charts they were written for).
    /// Each name below points at the one member that is written, so there is one set of plot
    /// models, colours, expanded flags, timer, dictionary and controls.
    /// </summary>
    public partial class PiGraphDataViewModel : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        #region fields under their other names

        private ResourceDictionary GEMPIMKHNHGHNLHIDJEADJDPGNEPBDFNMGPC { get => _translationResourceDictionary; set => _translationResourceDictionary = value; }

        private PldControls BIFNGOMIHEDHMEDDDLMAPEHLEJFFGFANIEHN { get => _pldControls; set => _pldControls = value; }

        /// <summary>
        /// Redraw timer of the expanded graphs (SetEnableTimer).
        /// </summary>
        private Timer NFNHLJNGFEBAOJGGOAOLHCGODDFOJFKANCBF;

        private bool NEBPOGLPJOLCFJGACCJAOEFKLBDNDHBCLPNN { get => _pi_i_IsExpanded; set => _pi_i_IsExpanded = value; }
        private bool LCFBFPACBENAJBOPAGBFINHCKMFMJOBJCKMA => _pi_pos_IsExpanded;
        private bool GCEABGHAENCKEJOBIBLJNOEGJDCFLHEENDFL => _pi_S_IsExpanded;
        private bool MHKLLEENEOCMGFNMIEOEGAFLIGOPIDKHLDAB => _pi_M_IsExpanded;

        private PlotModel GGNJAEMDEPALCCLOFABCOACBICANEJFMLKCP { get => _pi_I_PlotModel; set => _pi_I_PlotModel = value; }
        private PlotModel IOLNMDKJHMGNOAMAFKBOANPKMBLDLCMPAIIF { get => piPosPlotModel; set => piPosPlotModel = value; }
        private PlotModel KGEPDANJAMNCOOMKDOAFECOMLKOBCEHIOEPE { get => _pi_S_PlotModel; set => _pi_S_PlotModel = value; }
        private PlotModel OGDOFJPCONKEJNJHJNGLLBHPCOFKLOFOBPNC { get => _pi_M_PlotModel; set => _pi_M_PlotModel = value; }

        private PlotModel CurrGraphModel => OxyPlotPI_I_Model;
        private PlotModel PosGraphModel => OxyPlotPI_Pos_Model;
        private PlotModel SpeedGraphModel => OxyPlotPI_S_Model;
        private PlotModel MomentGraphModel => OxyPlotPI_M_Model;

        private Color MCEPCIEAGOACHOPPCOPDPBDDGAIIINGLCIIH { get => _pi_I_Ref_SerieColor; set => _pi_I_Ref_SerieColor = value; }
        private Color DCIKLCMNKBBNJCEGEFJANOLEENAOENHIAIEK { get => _pi_I_Fbk_SerieColor; set => _pi_I_Fbk_SerieColor = value; }
        private Color MMLDNCKFALKGFIAMEKMBCPDKALJBHJDOGACF { get => _pi_I_Out_SerieColor; set => _pi_I_Out_SerieColor = value; }
        private Color LLPHCGPBGGEDDGNKFEHKFMPELNNIHCCBIEDG { get => _pi_POS_Ref_SerieColor; set => _pi_POS_Ref_SerieColor = value; }
        private Color NPLOCFAOMPHAOOPNOHCAEIAEEOKGEOFNKEPL { get => _pi_POS_Fbk_SerieColor; set => _pi_POS_Fbk_SerieColor = value; }
        private Color LBINGFKFAPOCMMCHGMJNENBMIFHGHOGNMMJE { get => _pi_POS_Out_SerieColor; set => _pi_POS_Out_SerieColor = value; }
        private Color GPGKMKDJGBPJOMDPLHDIKEHDPAOLFJALAMGO { get => _pi_SPEED_Ref_SerieColor; set => _pi_SPEED_Ref_SerieColor = value; }
        private Color AJNKHIEHPCGPLNHOJJEGGKDAIOHGFEJLCMKD { get => _pi_SPEED_Fbk_SerieColor; set => _pi_SPEED_Fbk_SerieColor = value; }
        private Color GBEPCPPADDAHJEDIAKOIFFDOJNPIENFBEEMM { get => _pi_SPEED_Out_SerieColor; set => _pi_SPEED_Out_SerieColor = value; }
        private Color OAPFDDPJKLBHFLJIACIMDHBPBNIHJPJIBBPC { get => _pi_M_Ref_SerieColor; set => _pi_M_Ref_SerieColor = value; }
        private Color GEBINKANOKGGPCKOONJGPNBNDELFEFABDBDP { get => _pi_M_Fbk_SerieColor; set => _pi_M_Fbk_SerieColor = value; }
        private Color KCKCOJDALEOPEDMCGCDLDDOIJBEDPJFJFJFA { get => _pi_M_Out_SerieColor; set => _pi_M_Out_SerieColor = value; }

        private Color PiIRefGraphColor => PI_I_Ref_SerieColor;
        private Color PiIFbkGraphColor => PI_I_Fbk_SerieColor;
        private Color PiIOutGraphColor => PI_I_Out_SerieColor;
        private Color PiPosRefGraphColor => PI_POS_Ref_SerieColor;
        private Color PiPosFbkGraphColor => PI_POS_Fbk_SerieColor;
        private Color PiPosOutGraphColor => PI_POS_Out_SerieColor;
        private Color PiSpeedRefGraphColor => PI_SPEED_Ref_SerieColor;
        private Color PiSpeedFbkGraphColor => PI_SPEED_Fbk_SerieColor;
        private Color PiSpeedOutGraphColor => PI_SPEED_Out_SerieColor;
        private Color PiMRefGraphColor => PI_M_Ref_SerieColor;
        private Color PiMFbkGraphColor => PI_M_Fbk_SerieColor;
        private Color PiMOutGraphColor => PI_M_Out_SerieColor;

        private ICommand MBLOIDKGLBFDDBAJFKEABKGIAAIJHOIJGINH;
        private ICommand FDADFPGMPIKNMGJHFBILCGLJOJMBEPAEAGAM;
        private ICommand IALDCMKJEBKDLOPLDLKKKDJLAPKEPBFGMBDF;

        /// <summary>
        /// While true, a colour change leaves the axes as they are.
        /// </summary>
        private bool AxesLocked;

        #endregion

        #region handlers and methods under their other names

        private ElapsedEventHandler UpdateTimerEventHandler => UpdateCurrentDataGraph;
        private EventHandler<TEventArgs<HashSet<PLDGraphDataType>>> ClientUpdatedEventHandler => OnGraphsUpdated;
        private EventHandler<TEventArgs<HashSet<DriverVariableKey>>> PiControlUpdatedEventHandler => OnControlsUpdated;

        private void ChangeSerieColor(PLDGraphDataType graphDataType) => UpdateGraphColor(graphDataType);

        private void ClearBuffer_PI_I_Ref() => ClearPlot1Series0();
        private void ClearBuffer_PI_I_Fbk() => ClearPlot1Series1();
        private void ClearBuffer_PI_I_Out() => ClearPlot1Series2();
        private void ClearBuffer_PI_POS_Ref() => ClearPlot3Series0();
        private void ClearBuffer_PI_POS_Fbk() => ClearPlot3Series1();
        private void ClearBuffer_PI_POS_Out() => ClearPlot3Series2();
        private void ClearBuffer_PI_SPEED_Ref() => ClearPlot4Series0();
        private void ClearBuffer_PI_SPEED_Fbk() => ClearPlot4Series1();
        private void ClearBuffer_PI_SPEED_Out() => ClearPlot4Series2();
        private void ClearBuffer_PI_M_Ref() => ResetMomentRefPoints();
        private void ClearBuffer_PI_M_Fbk() => ResetMomentFbkPoints();
        private void ClearBuffer_PI_M_Out() => ResetMomentOutPoints();

        private PlotModel OxyPlotPIController_I_GetModel() => GetSetPointGraph();
        private PlotModel OxyPlotPIController_M_GetModel() => GetSecondSetPointGraph();
        private PlotModel OxyPlotPIController_Pos_GetModel() => BuildGraphTwoPlotModel();
        private PlotModel OxyPlotPIController_S_GetModel() => BuildGraphOnePlotModel();

        private void UpdatePI_I_RefData() => LinePlotOneAddPoint();
        private void UpdatePI_I_FbkData() => LinePlotTwoAddPoint();
        private void UpdatePI_I_OutData() => LinePlotThreeAddPoint();
        private void UpdatePI_POS_RefData() => LinePlotFourAddPoint();
        private void UpdatePI_POS_FbkData() => LinePlotFiveAddPoint();
        private void UpdatePI_POS_OutData() => LinePlotSixAddPoint();
        private void UpdatePI_SPEED_RefData() => UpdateDipsonutPressureDataGraph();
        private void UpdatePI_SPEED_FbkData() => UpdatePiOutputSeries();
        private void UpdatePI_SPEED_OutData() => UpdatePiSetpointSeries();
        private void UpdatePI_M_RefData() => UpdatePiErrorSeries();
        private void UpdatePI_M_FbkData() => UpdatePiProportionalSeries();
        private void UpdatePI_M_OutData() => UpdatePiIntegralSeries();

        private static Color ColorFromRGB(byte red, byte green, byte blue) => ColorFromRgb(red, green, blue);
        private double ShiftPoints(List<DataPoint> points) => ShiftToInvalidateAllReferences(points);
        private double FFINBPAEEECEBELNCHBNBCFHDMPIOHGLLBKN(List<DataPoint> points) => ShiftToInvalidateAllReferences(points);
        private static void ResetSeriesPoints(IList<DataPoint> points) => ClearPoints(points);

        // Axis limits and point cap from ConstantTable (PiGraphDataViewModel.8.cs).
        private static double XAxisMinimum => GetDoubleD();
        private static double XAxisMaximum => GetDoubleE();
        private static double YAxisMinimum => GetDoubleF();
        private static double YAxisMaximum => GetDoubleG();
        private static int GetMaxPointCount() => GetInt();
        private static int ih() => GetInt();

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
        #region members the partials and the view call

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
                RaisePropertyChanged(() => OxyPlotPI_I_Model);
                RaisePropertyChanged(() => OxyPlotPI_Pos_Model);
                RaisePropertyChanged(() => OxyPlotPI_S_Model);
                RaisePropertyChanged(() => OxyPlotPI_M_Model);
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
