using System;
using System.Windows;
using PldConfigurator.Shared.Logging;

namespace PldConfigurator.Shared.Extensions
{
    /// <summary>
    /// Shows a message, or an exception's message, in a message box whose icon follows the level.
    /// </summary>
    public static class DialogExtensions
    {
        public static MessageBoxResult ShowDialog(this string message, PldExceptionHandler.Level level, string caption)
        {
            var image = level >= PldExceptionHandler.Level.Error ? MessageBoxImage.Error
                : level == PldExceptionHandler.Level.Warn ? MessageBoxImage.Warning : MessageBoxImage.Information;
            return MessageBox.Show(message, caption, MessageBoxButton.OK, image);
        }

        /// <summary>
        /// Logs the exception at the level, then shows its message.
        /// </summary>
        public static MessageBoxResult ShowDialog(this Exception exception, PldExceptionHandler.Level level, string caption)
        {
            PldExceptionHandler.LogException(exception, level);
            return exception.Message.ShowDialog(level, caption);
        }
    }
}
