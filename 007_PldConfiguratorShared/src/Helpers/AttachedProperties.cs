/*
 * Defines three attached properties for WPF elements: DefaultFocusedElement and
 * FocusedElementOnEnter, which take object values and only work on ContentControl owners, and a
 * bool BooleanTrigger that can go on any element. Each has a registered DependencyProperty and
 * static Get and Set accessors. Each also registers a change callback that writes the new value
 * back onto the same object.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Shared.Helpers
{
    public static class AttachedProperties
    {
        #region DefaultFocusedElementProperty
        /// <summary>
        /// Registered as object with a null default, so any value, including null, passes
        /// registration, and the owner type is checked only in the change callback.
        /// </summary>
        public static DependencyProperty DefaultFocusedElementProperty =
            DependencyProperty.RegisterAttached("DefaultFocusedElement", typeof(object), typeof(AttachedProperties),
                new FrameworkPropertyMetadata(null, DefaultFocusedElementChanged));

        public static object GetDefaultFocusedElement(DependencyObject obj)
        {
            return obj.GetValue(DefaultFocusedElementProperty);
        }

        public static void SetDefaultFocusedElement(DependencyObject obj, object value)
        {
            obj.SetValue(DefaultFocusedElementProperty, value);
        }

        /// <summary>
        /// Runs on each change of the value. Setting it on anything that is not a ContentControl,
        /// such as a Grid, throws InvalidOperationException. Otherwise e.NewValue is written back
        /// to the same property of the same object.
        /// </summary>
        public static void DefaultFocusedElementChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is ContentControl))
                throw new InvalidOperationException("Only works with ContentControl");

            obj.SetValue(DefaultFocusedElementProperty, e.NewValue);
        }
        #endregion

        #region FocusedElementOnEnterProperty

        public static DependencyProperty FocusedElementOnEnterProperty =
            DependencyProperty.RegisterAttached("FocusedElementOnEnter", typeof(object), typeof(AttachedProperties),
                new FrameworkPropertyMetadata(null, FocusedElementOnEnterChanged));


        public static object GetFocusedElementOnEnter(DependencyObject obj)
        {
            return obj.GetValue(FocusedElementOnEnterProperty);
        }

        public static void SetFocusedElementOnEnter(DependencyObject obj, object value)
        {
            obj.SetValue(FocusedElementOnEnterProperty, value);
        }

        /// <summary>
        /// Follows the same rule as the DefaultFocusedElement callback: an owner that is not a
        /// ContentControl throws, and any other owner gets the new value written back.
        /// </summary>
        public static void FocusedElementOnEnterChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is ContentControl))
                throw new InvalidOperationException("Only works with ContentControl");

            obj.SetValue(FocusedElementOnEnterProperty, e.NewValue);
        }

        #endregion


        #region BooleanTriggerProperty

        /// <summary>
        /// Defaults to false and, unlike the two focus properties, accepts any owner type.
        /// </summary>
        public static DependencyProperty BooleanTriggerProperty =
           DependencyProperty.RegisterAttached("BooleanTrigger", typeof(bool), typeof(AttachedProperties),
               new UIPropertyMetadata(false, OnBooleanTriggerChanged));

        public static bool GetBooleanTrigger(DependencyObject obj)
        {
            // The cast does not fail on an unset property, because the registered default is
            // false, not null.
            return (bool)obj.GetValue(BooleanTriggerProperty);
        }

        public static void SetBooleanTrigger(DependencyObject obj, bool value)
        {
            obj.SetValue(BooleanTriggerProperty, value);
        }

        public static void OnBooleanTriggerChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            obj.SetValue(BooleanTriggerProperty, e.NewValue);
        }

        #endregion
    }
}
