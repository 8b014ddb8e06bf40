using System;
using System.Windows;
using PldConfigurator.Shared.Logging;

namespace PldConfigurator.Shared.Extensions
{
    /// <summary>
    /// Logs an exception at the level, then shows its message in a message box whose icon follows the level.
    /// </summary>
    public static class DialogExtensions
    {
        public static MessageBoxResult ShowDialog(this Exception exception, PldExceptionHandler.Level level, string caption)
        {
            PldExceptionHandler.LogException(exception, level);
            var image = level >= PldExceptionHandler.Level.Error ? MessageBoxImage.Error
                : level == PldExceptionHandler.Level.Warn ? MessageBoxImage.Warning : MessageBoxImage.Information;
            return MessageBox.Show(exception.Message, caption, MessageBoxButton.OK, image);
        }
    }
}
