using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PldConfigurator.Shared.Helpers
{
    public static partial class UtilityMethods
    {
        /// <summary>
        /// Writes the text box's text to its binding source. True when the source was updated and
        /// passed validation; false when the text is not bound or fails validation.
        /// </summary>
        public static bool UpdateTextBox(TextBox textBox)
        {
            var binding = textBox.GetBindingExpression(TextBox.TextProperty);
            if (binding == null) return false;
            binding.UpdateSource();
            return !binding.HasError;
        }

        /// <summary>
        /// Focuses the element named by AttachedProperties.FocusedElementOnEnter on the nearest
        /// ancestor that carries it.
        /// </summary>
        public static void FocusParentElementForEnterKey(object element, out bool isMatch)
        {
            isMatch = FocusAncestorTarget(element as DependencyObject, AttachedProperties.FocusedElementOnEnterProperty);
        }

        /// <summary>
        /// Focuses the element named by AttachedProperties.DefaultFocusedElement on the nearest
        /// enclosing content control that carries it.
        /// </summary>
        public static void FocusDefaultElementForContentControl(object element, out bool isMatch)
        {
            isMatch = FocusAncestorTarget(element as DependencyObject, AttachedProperties.DefaultFocusedElementProperty);
        }

        private static bool FocusAncestorTarget(DependencyObject d, DependencyProperty property)
        {
            for (; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d.GetValue(property) is IInputElement target)
                {
                    Keyboard.Focus(target);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the action at once on the dispatcher's thread (or without an application), else
        /// queues it there. The dispatcher defaults to the application's.
        /// </summary>
        public static void RunInDispatcherThread(Action action, Dispatcher dispatcher = null)
        {
            dispatcher = dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }
    }
}
