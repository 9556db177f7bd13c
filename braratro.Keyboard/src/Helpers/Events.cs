namespace braratro.Keyboard.Helpers
{
    using System.Windows;

    /// <summary>
    /// События экранной клавиатуры.
    /// </summary>
    internal static class Events
    {
        /// <summary>
        /// Нажатие на кнопку смены раскладки.
        /// </summary>
        public static event RoutedEventHandler LayoutClick;

        /// <summary>
        /// Вызывает событие <see cref="LayoutClick"/>.
        /// </summary>
        /// <param name="sender">Объект, порождающий событие.</param>
        /// <param name="e">Параметры события.</param>
        public static void RaiseLayoutClick(object sender, RoutedEventArgs e)
        {
            var handler = LayoutClick;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
