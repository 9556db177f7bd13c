using System;
using System.Windows.Input;
using braratro.Keyboard.Helpers;
using braratro.Keyboard.MVC;
using System.Windows;
using System.Windows.Controls;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;

namespace braratro.Keyboard.View
{
	/// <summary>
	/// Класс представления окна виртуальной клавиатуры.
	/// </summary>
	internal sealed partial class KeyboardWindowView : IDisposable
	{
		#region Constructors
		/// <summary>
		/// Создает окно виртуальной клавиатуры.
		/// </summary>
		public KeyboardWindowView()
		{
			InitializeComponent();
			Loaded += KeyboardWindowView_Loaded;
		}
		#endregion

		#region Handlers

		/// <summary>
		/// Кликает по окну и устанавливает фокус на поле ввода.
		/// </summary>
		private void KeyboardWindowView_Loaded(object sender, RoutedEventArgs routedEventArgs)
		{
			// The window is clicked before focus is set so that the keyboard focus request below
			// can take effect.
			WindowClicker.ClickWindow(this);
			txtInput.Focus();
			// set keybord focus to enable learning keyboard layout
			System.Windows.Input.Keyboard.Focus(txtInput);

			// scroll to the end of text
			txtInput.ScrollToEnd();

			// disable text field focus change
			txtInput.PreviewLostKeyboardFocus += txtInput_PreviewLostKeyboardFocus;
			// The caret is placed after the last character, e.g. at 5 for "hello", so typed keys
			// append rather than insert at the start.
			txtInput.CaretIndex = string.IsNullOrEmpty(txtInput.Text) ? 0 : txtInput.Text.Length;
		}

		private void txtInput_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Marking the event handled keeps keyboard focus in the input field when on-screen
			// buttons are pressed.
			e.Handled = true;
		}

		/// <summary>
		/// Обрабатывает произвольный символ.
		/// </summary>
		private void OnLetterButtonClick(object sender, RoutedEventArgs e)
		{
			// Handled first so the click does not bubble further, even when the tag is empty and
			// nothing is typed.
			e.Handled = true;
			ButtonBase source = (ButtonBase)sender;
			// Every letter button must have a non-null Tag, or ToString throws here.
			string input = source.Tag.ToString();
			if (string.IsNullOrEmpty(input))
				return;

			// Text is sent through the input manager as real text input, so the focused text box
			// applies its own MaxLength and AcceptsReturn rules.
			TextComposition tc = new TextComposition(InputManager.Current, source.CommandTarget, input);
			TextCompositionEventArgs textArgs = new TextCompositionEventArgs(System.Windows.Input.Keyboard.PrimaryDevice, tc);
			textArgs.RoutedEvent = TextCompositionManager.TextInputEvent;
			InputManager.Current.ProcessInput(textArgs);
		}

		/// <summary>
		/// Переключатель раскладки.
		/// </summary>
		private void OnLayoutClick(object sender, RoutedEventArgs e)
		{
			Helpers.Events.RaiseLayoutClick(sender, e);
		}

		/// <summary>
		/// Обработчик кнопки очистки всего.
		/// </summary>
		private void btnClearAllClick(object sender, RoutedEventArgs e)
		{
			txtInput.Clear();
		}
		#endregion

		#region Dependency properties

		/// <summary>
		/// Клавиатурная раскладка.
		/// </summary>
		public static readonly DependencyProperty LayoutProperty =
			DependencyProperty.Register("Layout", typeof(LayoutModel), typeof(KeyboardWindowView), new UIPropertyMetadata(null));

		/// <summary>
		/// Клавиатурная раскладка.
		/// </summary>
		public LayoutModel Layout
		{
			get { return (LayoutModel)GetValue(LayoutProperty); }
			set { SetValue(LayoutProperty, value); }
		}
		#endregion

		private void EventSetter_OnOK(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult on a window shown with ShowDialog already closes it; Close is
			// called as well.
			DialogResult = true;
			Close();
		}


		private void EventSetter_OnCancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}


		#region IDisposable Members
		/// <summary>
		/// Освобиждает ресурсы окна.
		/// </summary>
		public void Dispose()
		{
			// Этот код нужен, чтобы освободить подписчиков на само окно,
			// без него сборщик мусора не освободит окно.
			Loaded -= KeyboardWindowView_Loaded;
		}
		#endregion

	}
}
