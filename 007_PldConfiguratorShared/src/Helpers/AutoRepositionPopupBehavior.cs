/*
 * Keeps a WPF Popup positioned against its window. Attaching hooks the popup's Opened event. The
 * first opening that finds a host window subscribes to the window's move, resize and layout
 * events, and each of these events reassigns the popup's PlacementRectangle. Detaching removes
 * both sets of subscriptions.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;

namespace PldConfigurator.Shared.Helpers
{
    public class AutoRepositionPopupBehavior : Behavior<Popup>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Opened += OnPopupOpened;
        }

        /// <summary>
        /// Unhooks the popup and the window, so a window that stays open no longer keeps the
        /// behavior and its popup.
        /// </summary>
        protected override void OnDetaching()
        {
            AssociatedObject.Opened -= OnPopupOpened;
            if (_window != null)
            {
                _window.LocationChanged -= OnWindowChanged;
                _window.SizeChanged -= OnWindowChanged;
                _window.LayoutUpdated -= OnWindowChanged;
            }
            _window = null;
            _isAttachedToWindow = false;
            base.OnDetaching();
        }

        void OnPopupOpened(object sender, EventArgs e)
        {
            // Subscriptions happen once per attachment, so later openings return here and no
            // handler is added twice.
            if (_isAttachedToWindow)
                return;

            var window = Window.GetWindow(AssociatedObject);
            // With no host window the flag stays false, so the next opening tries again.
            if (window == null)
                return;

            window.LocationChanged += OnWindowChanged;
            window.SizeChanged += OnWindowChanged;
            // LayoutUpdated fires after every layout pass, so Reposition runs far more often than
            // only on moves and resizes.
            window.LayoutUpdated += OnWindowChanged;
            _window = window;
            _isAttachedToWindow = true;
        }

        void OnWindowChanged(object sender, EventArgs e)
        {
            Reposition();
        }

        private bool _isAttachedToWindow = false;
        private Window _window;

        void Reposition()
        {
            var rndm = new Random();
            var value = rndm.NextDouble();
            // The x offset is random in [0, 0.001); a draw of 0.5 gives 0.0005. This means each
            // assignment almost always differs from the previous rectangle, while the 7 by 25 size
            // stays fixed.
            AssociatedObject.PlacementRectangle = new Rect(new Point(value/1000, 0), new Size(7, 25));
        }
    }
}
