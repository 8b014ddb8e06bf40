/*
 * Cancels the monitor's DPI scaling for its child once the control is loaded, so that one layout
 * unit covers one device pixel. This step is skipped in the designer.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;

namespace PldConfigurator.Shared.Helpers
{
    public class DpiDecorator : Decorator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DpiDecorator()
        {
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                Loaded += DpiDecorator_Loaded;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void DpiDecorator_Loaded(object sender, RoutedEventArgs e)
        {
            var presentationSource = PresentationSource.FromVisual(this);
            var compositionTarget = presentationSource.CompositionTarget;

            var matrix = compositionTarget.TransformToDevice;
            // At 150% scaling TransformToDevice has M11 = M22 = 1.5, which gives a scale of about
            // 0.667 that undoes the enlargement.
            var scaleTransform = new ScaleTransform(1.0 / matrix.M11, 1.0 / matrix.M22);
            // Freezing makes the transform read-only.
            if (scaleTransform.CanFreeze)
                scaleTransform.Freeze();

            LayoutTransform = scaleTransform;
        }
    }
}
