namespace braratro.Keyboard.Helpers
{
    using System.Windows;
    using System.Windows.Interop;

    /// <summary>
    /// Хелпер, который кликает по окну в активной области, что позволяет избежать перехвата
    /// клавиш, произведённых вне окна
    /// </summary>
    internal static class WindowClicker
    {
        /// <summary>
        /// Кликает по настяроенной активной части окна.
        /// </summary>
        /// <param name="wnd">Окно</param>
        public static void ClickWindow(Window wnd)
        {
            // Any failure to obtain the handle or perform the click is swallowed, so opening the
            // window never fails because of this helper.
            try
            {
                var interopHelper = new WindowInteropHelper(wnd);
                WinApi.RECT rect;
                WinApi.GetWindowRect(new System.Runtime.InteropServices.HandleRef(wnd, interopHelper.Handle), out rect);
                // The click point is centred horizontally and placed a quarter of the way down
                // from the top, e.g. a window at top 0 and bottom 768 is clicked at y 192.
                int x = rect.Left + (rect.Right - rect.Left) / 2;
                int y = rect.Top + (rect.Bottom - rect.Top) / 4;
                WinApi.LeftMouseClick(x, y);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
