using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace PldConfigurator.Shared.Helpers
{
    /// <summary>
    /// Parsing, searching and task helpers; the WPF helpers are in UtilityMethods.Wpf.cs.
    /// </summary>
    public static partial class UtilityMethods
    {
        /// <summary>
        /// Index in buffer, at or after startIndex, where sequence (from sequenceStart on) begins;
        /// -1 when it does not occur.
        /// </summary>
        public static int IndexOfByteSequence(byte[] buffer, int startIndex, byte[] sequence, int sequenceStart)
        {
            int length = sequence.Length - sequenceStart;
            for (int i = startIndex; i <= buffer.Length - length; i++)
            {
                int j = 0;
                while (j < length && buffer[i + j] == sequence[sequenceStart + j]) j++;
                if (j == length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Number typed by the user, in the current culture or with a decimal point; defaultValue
        /// when the text is not a number.
        /// </summary>
        public static double GetDouble(string text, double defaultValue)
        {
            double result;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                ? result : defaultValue;
        }

        /// <summary>
        /// Number as written to XML (invariant culture); defaultValue when the text is not one.
        /// </summary>
        public static double GetDoubleFromXml(string text, double defaultValue)
        {
            double result;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public static int GetInt32(string text, int defaultValue)
        {
            int result;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Runs the action on the given scheduler, or on the thread pool when none is given.
        /// </summary>
        public static Task StartNewTask(Action action, TaskScheduler scheduler = null)
        {
            return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, scheduler ?? TaskScheduler.Default);
        }
    }
}
