using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Shared.Helpers
{
    public class TextBoxBehavior
    {
        public static readonly DependencyProperty SelectAllTextOnFocusProperty = DependencyProperty.RegisterAttached("SelectAllTextOnFocus", typeof(bool), typeof(TextBoxBehavior), new UIPropertyMetadata(false, SelectAllTextOnFocusChanged));

        public static bool GetSelectAllTextOnFocus(TextBox textBox)
        {
            return (bool)textBox.GetValue(SelectAllTextOnFocusProperty);
        }

        public static void SetSelectAllTextOnFocus(TextBox textBox, bool value)
        {
            textBox.SetValue(SelectAllTextOnFocusProperty, value);
        }

        private static void SelectAllTextOnFocusChanged(object e, DependencyPropertyChangedEventArgs o)
        {
            var r = e as TextBox;
            // Non-TextBox targets are silently ignored. The callback fires only when the value
            // changes, so handlers are never attached twice.
            if (r != null && o.NewValue is bool)
                if ((bool)o.NewValue)
                {
                    // The handlers are static, so attaching them holds no extra instance.
                    r.GotFocus += DetectFocusGotFocus;
                    r.PreviewMouseDown += DetectFocusMouseDown;
                }
                else
                {
                    r.GotFocus -= DetectFocusGotFocus;
                    r.PreviewMouseDown -= DetectFocusMouseDown;
                }
        }

        private static void DetectFocusGotFocus(object e, object o)
        {
            // OriginalSource is the element that actually gained focus. Focus arriving from a
            // child that is not a TextBox selects nothing.
            var r = ((RoutedEventArgs)o).OriginalSource as TextBox;
            if (r != null) r.SelectAll();
        }

        private static void DetectFocusMouseDown(object e, object o)
        {
            var r = e as TextBox;
            // Only a click on a box that does not yet have focus is swallowed, so the click cannot
            // place the caret and undo the selection. Once the box has focus, clicks behave
            // normally.
            if (r != null && !r.IsKeyboardFocusWithin)
            {
                var s = (RoutedEventArgs)o;
                s.Handled = true;

                // Focus raises GotFocus, which selects all the text.
                r.Focus();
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

        private static void FocusableToFalseOnLostFocusChanged(object e, DependencyPropertyChangedEventArgs o)
        {
            var r = e as TextBox;
            if (r != null && o.NewValue is bool)
            {
                if ((bool)o.NewValue)
                {
                    r.PreviewLostKeyboardFocus += TextBox_PreviewLostKeyboardFocus;
                }
                else
                {
                    r.PreviewLostKeyboardFocus -= TextBox_PreviewLostKeyboardFocus;
                }
            }
        }

        private static void TextBox_PreviewLostKeyboardFocus(object e, object o)
        {
            var r = ((RoutedEventArgs)o).OriginalSource as TextBox;
            // The box is made unfocusable before it loses focus. Nothing here sets Focusable back,
            // so it stays out of keyboard and click focus until other code does.
            if (r != null) r.Focusable = false;
        }
    }
}
