namespace braratro.Keyboard.Helpers
{
    using System.Windows;

    /// <summary>
    /// Типизированные параметры изменения свойства зависимости.
    /// </summary>
    /// <typeparam name="T">Тип свойства.</typeparam>
    internal sealed class DpChangedEventArgs<T>
    {
        /// <summary>
        /// Создаёт <see cref="DpChangedEventArgs{T}"/>.
        /// </summary>
        /// <param name="e">Параметры изменения свойства.</param>
        public DpChangedEventArgs(DependencyPropertyChangedEventArgs e)
        {
            NewValue = (T)e.NewValue;
        }

        /// <summary>
        /// Новое значение свойства.
        /// </summary>
        public T NewValue { get; private set; }
    }
}
