namespace braratro.Keyboard.View
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using Helpers;
    using MVC;

    /// <summary>
    /// Interaction logic for KeyboardWindowViewOld.xaml
    /// </summary>
    internal partial class KeyboardWindowViewOld : IDisposable
    {
        /// <summary>
        /// Свойство зависимости для <see cref="Layout"/>.
        /// </summary>        
        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register
            ("Layout", typeof(LayoutModel), typeof(KeyboardWindowViewOld), new UIPropertyMetadata(null));

        /// <summary>
        /// Инициализирует окно.
        /// </summary>
        public KeyboardWindowViewOld()
        {
            InitializeComponent();
            Loaded += KeyboardWindowView_Loaded;
        }

        /// <summary>
        /// Отменяет любую попытку сменить фокус за пределы активной области
        /// </summary>
        /// <param name="sender">Объект, порождающий событие.</param>
        /// <param name="e">Параметры события.</param>
        private void txtInput_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // ничего не делаем, потому что мы не хотим внешнего потерянного фокуса
            e.Handled = true;
        }

        /// <summary>
        /// Обрабатывает нажатие любой алфавитной клавиши
        /// </summary>
        /// <param name="sender">Объект, порождающий событие.</param>
        /// <param name="e">Параметры события.</param>
        private void OnLetterButtonClick(object sender, RoutedEventArgs e)
        {
            // НЕ наследовать от событий выше;
            // это нарушит работу редиректа ввода с клавиатуры в событиях
            e.Handled = true;

            var button = (ButtonBase)sender;
            // Tag is the text to type; Tag being null throws here, while an empty tag does
            // nothing.
            var strTag = button.Tag.ToString();
            if (String.IsNullOrEmpty(strTag))
            {
                return;
            }

            // обработка логики клавиатуры
            var composition = new TextComposition(InputManager.Current, button.CommandTarget, strTag);
            var args = new TextCompositionEventArgs(Keyboard.PrimaryDevice, composition)
            {
                RoutedEvent = TextInputEvent
            };

            InputManager.Current.ProcessInput(args);
        }

        /// <summary>
        /// Обрабатывает нажатие одной из кнопок смены раскладки.
        /// </summary>
        /// <param name="sender">Объект, порождающий событие.</param>
        /// <param name="e">Параметры события.</param>
        private void OnLayoutClick(object sender, RoutedEventArgs e)
        {
            Events.RaiseLayoutClick(sender, e);
        }

        /// <summary>
        /// Очищает весь текст в окне.
        /// </summary>
        /// <param name="sender">Объект, порождающий событие.</param>
        /// <param name="e">Параметры события.</param>
        private void btnClearAllClick(object sender, RoutedEventArgs e)
        {
            txtInput.Clear();
        }

        /// <summary>
        /// Возвращает или устанавливает модель, управляющую данными о раскладках.
        /// </summary>
        public LayoutModel Layout
        {
            get
            {
                return (LayoutModel)GetValue(LayoutProperty);
            }

            set
            {
                SetValue(LayoutProperty, value);
            }
        }

        /// <summary>
        /// Обработчик нажатия кнопки "Enter"
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Аргументы</param>
        private void EventSetter_OnOK(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is valid only when the window was opened with ShowDialog, and
            // it closes the window by itself; Close is then called as well.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Обработчик нажатия кнопки "Esc"
        /// </summary>
        /// <param name="sender">Кнопка</param>
        /// <param name="e">Аргументы</param>
        private void EventSetter_OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Обработчик события загрузки главного окна
        /// </summary>
        /// <param name="sender">Окно</param>
        /// <param name="routedEventArgs">Аргументы</param>
        private void KeyboardWindowView_Loaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The synthetic click makes this window the active one before focus is set, so key
            // presses made outside the window are not captured.
            WindowClicker.ClickWindow(this);
            // это заставляет мигать курсором; если фокус не находится
            // в каком-то из элементов управляемого (IsFocusableProperty == true),
            // то  то курсор не мигает.
            txtInput.Focus();
            Keyboard.Focus(txtInput);

            txtInput.ScrollToEnd();
            
            // чтобы расположить курсор в правильной позиции
            // отменить на тот случай, если потребуется поменять раскладку
            txtInput.PreviewLostKeyboardFocus += txtInput_PreviewLostKeyboardFocus;
            
            // The caret moves to the end of the existing text, so typed text is appended.
            txtInput.CaretIndex = String.IsNullOrEmpty(txtInput.Text) ? 0 : txtInput.Text.Length;
        }

        /// <summary>
        /// Освобождает ресурсы
        /// </summary>
        public void Dispose()
        {
            Loaded -= KeyboardWindowView_Loaded;
        }
    }
}
