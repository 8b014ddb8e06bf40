/*
 * Two attached behaviors for WPF TextBox. One selects all text when the box gains focus, and the
 * other makes the box unfocusable once it loses keyboard focus. Each property's change callback
 * adds its event handlers when the value becomes true and removes them when it becomes false. The
 * behaviors keep no state of their own beyond those event subscriptions on each TextBox.
 */
using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Shared.Helpers
{
    public class TextBoxBehavior
    {
        /// <summary>
        /// Defaults to false. The callback runs only when the value actually changes, so setting
        /// true twice does not subscribe the handlers twice.
        /// </summary>
        public static readonly DependencyProperty SelectAllTextOnFocusProperty = DependencyProperty.RegisterAttached("SelectAllTextOnFocus", typeof(bool), typeof(TextBoxBehavior), new UIPropertyMetadata(false, SelectAllTextOnFocusChanged));

        public static bool GetSelectAllTextOnFocus(TextBox textBox)
        {
            return (bool)textBox.GetValue(SelectAllTextOnFocusProperty);
        }

        public static void SetSelectAllTextOnFocus(TextBox textBox, bool value)
        {
            textBox.SetValue(SelectAllTextOnFocusProperty, value);
        }

        private static void SelectAllTextOnFocusChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            // Targets that are not a TextBox, or values that are not bool, are ignored.
            if (textBox != null && e.NewValue is bool)
                if ((bool)e.NewValue)
                {
                    textBox.GotFocus += DetectFocusGotFocus;
                    textBox.PreviewMouseDown += DetectFocusMouseDown;
                }
                else
                {
                    textBox.GotFocus -= DetectFocusGotFocus;
                    textBox.PreviewMouseDown -= DetectFocusMouseDown;
                }
        }

        private static void DetectFocusGotFocus(object sender, object e)
        {
            // Uses OriginalSource rather than sender, so the text is selected in whichever TextBox
            // raised the routed event.
            var textBox = ((RoutedEventArgs)e).OriginalSource as TextBox;
            if (textBox != null) textBox.SelectAll();
        }

        private static void DetectFocusMouseDown(object sender, object e)
        {
            var textBox = sender as TextBox;
            // Acts only when focus is not already inside the box, so a click on a focused box
            // keeps normal caret placement.
            if (textBox != null && !textBox.IsKeyboardFocusWithin)
            {
                var args = (RoutedEventArgs)e;
                // Marking the press handled stops the default mouse handling. The explicit Focus
                // call then raises GotFocus, which selects all the text.
                args.Handled = true;

                textBox.Focus();
            }
        }

        public static readonly DependencyProperty FocusableToFalseOnLostFocusProperty = DependencyProperty.RegisterAttached("FocusableToFalseOnLostFocus", typeof(bool), typeof(TextBoxBehavior), new UIPropertyMetadata(false, FocusableToFalseOnLostFocusChanged));

        public static bool GetFocusableToFalseOnLostFocus(TextBox textBox)
        {
            return (bool)textBox.GetValue(FocusableToFalseOnLostFocusProperty);
        }

        public static void SetFocusableToFalseOnLostFocus(TextBox textBox, bool value)
        {
            textBox.SetValue(FocusableToFalseOnLostFocusProperty, value);
        }

        private static void FocusableToFalseOnLostFocusChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null && e.NewValue is bool)
            {
                if ((bool)e.NewValue)
                {
                    textBox.PreviewLostKeyboardFocus += TextBox_PreviewLostKeyboardFocus;
                }
                else
                {
                    textBox.PreviewLostKeyboardFocus -= TextBox_PreviewLostKeyboardFocus;
                }
            }
        }

        private static void TextBox_PreviewLostKeyboardFocus(object sender, object e)
        {
            var textBox = ((RoutedEventArgs)e).OriginalSource as TextBox;
            // This behavior never sets Focusable back to true, so the box cannot take focus again
            // unless other code resets it.
            if (textBox != null) textBox.Focusable = false;
        }
    }
}
