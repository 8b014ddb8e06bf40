namespace PldConfigurator.ViewModels
{
    using System.Windows.Media;
    using GalaSoft.MvvmLight;
    using OxyPlot;
    using PldConfigurator.Core.Abstract;

    public partial class PiGraphDataViewModel
        : ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        #region display color

        public Color PI_I_Out_SerieColor
        {
            get { return _pi_I_Out_SerieColor; }
            set
            {
                // Color is a value type compared by its channel values, so writing back an equal
                // color raises no PropertyChanged and bound views are not refreshed for nothing.
                if (_pi_I_Out_SerieColor != value)
                {
                    _pi_I_Out_SerieColor = value;
                    // The expression form lets the MVVM Light base class take the property name
                    // from the lambda, so renaming the property also renames the notification.
                    // Each color setter below repeats this check-then-notify pattern.
                    RaisePropertyChanged(() => PI_I_Out_SerieColor);
                }
            }
        }

        /// <summary>
        /// POS, SPEED and M each have Ref, Fbk and Out colors that follow the same shape as the I
        /// Out color.
        /// </summary>
        public Color PI_POS_Ref_SerieColor
        {
            get { return _pi_POS_Ref_SerieColor; }
            set
            {
                if (_pi_POS_Ref_SerieColor != value)
                {
                    _pi_POS_Ref_SerieColor = value;
                    RaisePropertyChanged(() => PI_POS_Ref_SerieColor);
                }
            }
        }

        public Color PI_POS_Fbk_SerieColor
        {
            get { return _pi_POS_Fbk_SerieColor; }
            set
            {
                if (_pi_POS_Fbk_SerieColor != value)
                {
                    _pi_POS_Fbk_SerieColor = value;
                    RaisePropertyChanged(() => PI_POS_Fbk_SerieColor);
                }
            }
        }
        
        
        public Color PI_POS_Out_SerieColor
        {
            get { return _pi_POS_Out_SerieColor; }
            set
            {
                if (_pi_POS_Out_SerieColor != value)
                {
                    _pi_POS_Out_SerieColor = value;
                    RaisePropertyChanged(() => PI_POS_Out_SerieColor);
                }
            }
        }

        public Color PI_SPEED_Ref_SerieColor
        {
            get { return _pi_SPEED_Ref_SerieColor; }
            set
            {
                if (_pi_SPEED_Ref_SerieColor != value)
                {
                    _pi_SPEED_Ref_SerieColor = value;
                    RaisePropertyChanged(() => PI_SPEED_Ref_SerieColor);
                }
            }
        }

        public Color PI_SPEED_Fbk_SerieColor
        {
            get { return _pi_SPEED_Fbk_SerieColor; }
            set
            {
                if (_pi_SPEED_Fbk_SerieColor != value)
                {
                    _pi_SPEED_Fbk_SerieColor = value;
                    RaisePropertyChanged(() => PI_SPEED_Fbk_SerieColor);
                }
            }
        }

        public Color PI_SPEED_Out_SerieColor
        {
            get { return _pi_SPEED_Out_SerieColor; }
            set
            {
                if (_pi_SPEED_Out_SerieColor != value)
                {
                    _pi_SPEED_Out_SerieColor = value;
                    RaisePropertyChanged(() => PI_SPEED_Out_SerieColor);
                }
            }
        }

        /// <summary>
        /// The M group closes the color region, which brings the total to ten colors.
        /// </summary>
        public Color PI_M_Ref_SerieColor
        {
            get { return _pi_M_Ref_SerieColor; }
            set
            {
                if (_pi_M_Ref_SerieColor != value)
                {
                    _pi_M_Ref_SerieColor = value;
                    RaisePropertyChanged(() => PI_M_Ref_SerieColor);
                }
            }
        }

        public Color PI_M_Fbk_SerieColor
        {
            get { return _pi_M_Fbk_SerieColor; }
            set
            {
                if (_pi_M_Fbk_SerieColor != value)
                {
                    _pi_M_Fbk_SerieColor = value;
                    RaisePropertyChanged(() => PI_M_Fbk_SerieColor);
                }
            }
        }

        public Color PI_M_Out_SerieColor
        {
            get { return _pi_M_Out_SerieColor; }
            set
            {
                if (_pi_M_Out_SerieColor != value)
                {
                    _pi_M_Out_SerieColor = value;
                    RaisePropertyChanged(() => PI_M_Out_SerieColor);
                }
            }
        }

        #endregion display color

        #region oxy plot

        public PlotModel OxyPlotPI_Pos_Model
        {
            // The four plot models raise no change notification in their setters; whoever
            // replaces a model raises it (OnBoardIDChanged).
            get
            {
                return _pi_Pos_PlotModel;
            }
            // Because the setter is private, bound views can read the model but only code inside
            // this class can swap it for another.
            private set
            {
                _pi_Pos_PlotModel = value;
            }
        }

        public PlotModel OxyPlotPI_S_Model
        {
            get
            {
                return _pi_S_PlotModel;
            }
            private set
            {
                _pi_S_PlotModel = value;
            }
        }

        public PlotModel OxyPlotPI_M_Model
        {
            get
            {
                return _pi_M_PlotModel;
            }
            private set
            {
                _pi_M_PlotModel = value;
            }
        }

        public PlotModel OxyPlotPI_I_Model
        {
            get
            {
                return _pi_I_PlotModel;
            }
            // Like the other three model setters, it stores the reference as given with no
            // equality check. Assigning the same model again therefore changes nothing that a
            // binding can see.
            private set
            {
                _pi_I_PlotModel = value;
            }
        }

        #endregion oxy plot
    }
}
