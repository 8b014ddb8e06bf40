/*
 * Fixed layout and plot constants exposed as static properties: minimum window size, font size,
 * margin, plot height, a cap on plot points and the axis ranges.
 */
namespace PldConfigurator
{
	internal static class WindowSize
	{
		/// <summary>
		/// Minimum main window height.
		/// </summary>
		public static double MinMainWindowHeight { get { return 750; } }

		/// <summary>
		/// Minimum main window width.
		/// </summary>
		public static double MinMainWindowWidth { get { return 1280; } }

		public static double DefaultFontSize { get { return 14; } }

		public static double DefaultMargin { get { return 10; } }

		public static double DefaultPlotHeight { get { return 500; } }

		/// <summary>
		/// The only integer constant here, unlike the double-valued sizes.
		/// </summary>
		public static int MaxPlotPoints { get { return 5000; } }

		public static double AxisXMinimum { get { return 0; } }

		public static double AxisXMaximum { get { return 2500; } }

		/// <summary>
		/// The default X view spans the whole allowed range, 0 to 2500.
		/// </summary>
		public static double DefaultAxisXMinimum { get { return AxisXMinimum; } }

		public static double DefaultAxisXMaximum { get { return AxisXMaximum; } }

		public static double AxisYMinimum { get { return -1.1; } }

		public static double AxisYMaximum { get { return 1.1; } }

		/// <summary>
		/// The default Y view likewise spans the full -1.1 to 1.1 range.
		/// </summary>
		public static double DefaultAxisYMinimum { get { return AxisYMinimum; } }

		public static double DefaultAxisYMaximum { get { return AxisYMaximum; } }
	}
}
