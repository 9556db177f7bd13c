/*
 * Supplies fixed sizes for the keyboard window. Button and font sizes are returned unchanged from
 * their literal units. Row and column sizes are split from a 1024 by 768 window after the reserved
 * pixels are subtracted. Derived sizes are plain multiples of the base row height or column width,
 * some exposed as GridLength for XAML grids.
 */
namespace braratro.Keyboard.Helpers
{
    using System.Windows;

    /// <summary>
    /// Предоставляет параметры дизайна и размерности окна
    /// </summary>
    internal static class View
    {
        private const double DefaultWindowWidth = 1024;

        private const double DefaultWindowHeight = 768;

        private const int RowsCount = 11; // including small extra at the top and extended "0" buttons at the bottom + small extra row at the bottom

        private const int WindowHeightReserved = 6;

        private const int ColumnsCount = 10; // including small extra at the left + extended "Space" buttons at the right

        private const int WindowWidthReserved = 13;

        public static double btnNormal => GetHeightMethod(14);

        public static double btnLarge => GetHeightMethod(16);

        public static double btnExtraLarge => GetHeightMethod(24);

        public static double btnIconSize => GetHeightMethod(25);

        public static double FontSizeMedium => GetHeightMethod(14);

        public static double FontSizeLarge => GetHeightMethod(18);

        /// <summary>
        /// Returns its argument unchanged, so btnNormal is 14 and FontSizeLarge is 18.
        /// </summary>
        private static double GetHeightMethod(double unit)
        {
            return unit;
        }

        /// <summary>
        /// (768 - 6) / 11 ≈ 69.27 per row. Static initializers run in declaration order, so this
        /// must stay above the multiples that read it, or they would read 0.
        /// </summary>
        public static double DefaultRowHeight { get; } = (DefaultWindowHeight - WindowHeightReserved) / RowsCount;

        public static double DefaultRowHeightX8 { get; } = DefaultRowHeight * 8;

        public static double DefaultRowHeightX9 { get; } = DefaultRowHeight * 9;

        public static double DefaultRowHeightX10 { get; } = DefaultRowHeight * 10;

        /// <summary>
        /// About 69.27 * 10 - 15 ≈ 677.7.
        /// </summary>
        public static double DefaultRowHeightX10ext { get; } = DefaultRowHeight * 10 - 15;

        public static GridLength GridRowHeight { get; } = new GridLength(DefaultRowHeight);

        /// <summary>
        /// (1024 - 13) / 10 = 101.1 per column. That gives 151.65 for 1.5 columns and 909.9 for
        /// nine, or 919.9 for the extended width.
        /// </summary>
        public static double DefaultColumnWidth { get; } = (DefaultWindowWidth - WindowWidthReserved) / ColumnsCount;

        private static double DefaultColumnWidthX1_5 { get; } = DefaultColumnWidth * 1.5;

        public static double DefaultColumnWidthX9 { get; } = DefaultColumnWidth * 9;

        public static double DefaultColumnWidthX9ext { get; } = DefaultColumnWidth * 9 + 10;

        public static GridLength GridColumnWidthX1_5 { get; } = new GridLength(DefaultColumnWidthX1_5);

        public static GridLength GridRowHeightX9 { get; } = new GridLength(DefaultRowHeightX9);
    }
}
