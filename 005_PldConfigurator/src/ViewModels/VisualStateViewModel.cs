/*
 * Holds the window's scaling and layout values for binding. DPI scale factors multiply the
 * constant minimum window sizes, font and margin sizes start from constants, and a device state
 * drives a busy flag. Each setter that changes a value also raises change notifications for the
 * computed properties that depend on it, so bound views refresh them. A background mouse-down
 * command moves keyboard focus to the clicked element.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using PldConfigurator.Enums;
using PldConfigurator.Shared.Constants;

namespace PldConfigurator.ViewModels
{
    /// <summary>
    /// Viewmodel for the visual state. The properties herein affect how the window is scaled and arranged.
    /// </summary>
    public class VisualStateViewModel : ViewModelBase
    {
        public VisualStateViewModel()
        {
            // Before any view binds, so FontSize and MarginSize start from the constants.
            AlterPropertyValues();
        }

        private ICommand _handleBackgroundMouseDownCommand;

        public ICommand HandleBackgroundMouseDownCommand
        {
            get
            {
                // The command is created on the first get, and every later get returns that same
                // instance.
                return _handleBackgroundMouseDownCommand ??
                       (_handleBackgroundMouseDownCommand = new RelayCommand<object>(HandleFocus));
            }
        }

        /// <summary>
        /// Focuses the clicked object. Allows the user to click stuff to move focus from text fields etc.
        /// </summary>
        /// <param name="obj">The object that was clicked.</param>
        private static void HandleFocus(object obj)
        {
            // Arguments that are not a FrameworkElement, including null, become null here and are
            // ignored.
            var frameworkElement = obj as FrameworkElement;

            if (frameworkElement != null)
            {
                if (frameworkElement.Focusable)
                {
                    frameworkElement.Focus();
                }
            }
        }

        private double _dpiScaleX;

        public double DPIScaleX
        {
            get { return _dpiScaleX; }
            set
            {
                // The comparison uses a tolerance, so a difference no larger than
                // SharedConstants.DoubleValueDifference neither stores the value nor raises
                // notifications.
                if (Math.Abs(_dpiScaleX - value) <= SharedConstants.DoubleValueDifference)
                {
                    return;
                }

                _dpiScaleX = value;

                RaisePropertyChanged(() => DPIScaleX);
                // MinMainWindowWidth is computed from _dpiScaleX and stores nothing, so it is
                // notified here or the view would keep the old minimum.
                RaisePropertyChanged(() => MinMainWindowWidth);
            }
        }

        private double _dpiScaleY;

        public double DPIScaleY
        {
            get { return _dpiScaleY; }
            set
            {
                if (Math.Abs(_dpiScaleY - value) <= SharedConstants.DoubleValueDifference)
                {
                    return;
                }

                _dpiScaleY = value;

                RaisePropertyChanged(() => DPIScaleY);
                // MinMainWindowHeight is likewise computed from _dpiScaleY.
                RaisePropertyChanged(() => MinMainWindowHeight);
            }
        }

        public double MinMainWindowHeight
        {
            // The field starts at 0, so the minimum is 0 until DPIScaleY is set; if the constant
            // were 600 and the scale 1.5, the result would be 900.
            get { return Constants.MinMainWindowHeight*_dpiScaleY; }
            // The assigned value is discarded; assigning only re-raises the notification.
            set { RaisePropertyChanged(() => MinMainWindowHeight); }
        }

        public double MinMainWindowWidth
        {
            get { return Constants.MinMainWindowWidth*_dpiScaleX; }
            set { RaisePropertyChanged(() => MinMainWindowWidth); }
        }

        private double _fontSize;

        public double FontSize
        {
            get { return _fontSize; }
            set
            {
                if (Math.Abs(_fontSize - value) <= SharedConstants.DoubleValueDifference)
                {
                    return;
                }

                _fontSize = value;

                RaisePropertyChanged(() => FontSize);
            }
        }

        private double _marginSize;

        public double MarginSize
        {
            get { return _marginSize; }
            set
            {
                if (Math.Abs(_marginSize - value) <= SharedConstants.DoubleValueDifference)
                {
                    return;
                }

                _marginSize = value;
                RaisePropertyChanged(() => MarginSize);
            }
        }

        private void AlterPropertyValues()
        {
            // Writes the fields directly rather than through the setters, so no change
            // notifications are raised.
            _fontSize = Constants.FontSize;
            _marginSize = Constants.MarginSize;
        }

        /// <summary>
        /// True for every state except Ready.
        /// </summary>
        public bool DeviceIsBusy => UiDeviceState != UiDeviceState.Ready;

        private UiDeviceState _uiDeviceState;

        public UiDeviceState UiDeviceState
        {
            get { return _uiDeviceState; }
            set
            {
                if (_uiDeviceState == value)
                {
                    return;
                }
                _uiDeviceState = value;

                RaisePropertyChanged(() => UiDeviceState);
                // DeviceIsBusy is computed from the state, so it is notified together with it.
                RaisePropertyChanged(() => DeviceIsBusy);
            }
        }
    }
}
