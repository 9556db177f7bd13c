namespace braratro.Keyboard.MVC
{
	/// <summary>
	/// Модель ввода текста.
	/// </summary>
	internal sealed class KeyboardModel
	{
		#region Constructors
		/// <summary>
		/// Создает модель.
		/// </summary>
		/// <param name="text">Текст.</param>
		/// <param name="acceptsReturn">Принимает ли текстовое поле ввод с клавиатуры
		/// или результаты надо вернуть при нажатии Return.</param>
		/// <param name="maxLength">Максимальная длина текста.</param>
		/// <param name="title">Название поля ввода.</param>
		public KeyboardModel(string text, bool acceptsReturn, int maxLength, string title)
		{
			// A null text is turned into an empty string, so the bound text box and callers never
			// see null.
			Text = text ?? string.Empty;
			AcceptsReturn = acceptsReturn;
			// Stored without checks and bound straight to TextBox.MaxLength; in WPF, 0 means no
			// limit and a negative value throws.
			MaxLength = maxLength;
			// Title may be null; it is bound to the window title as is.
			Title = title;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Название поля.
		/// </summary>
		public string Title { get; private set; }

		/// <summary>
		/// Вводимый текст.
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// Присутствует ли в области возможность ввода символов перевода строки.
		/// </summary>
		public bool AcceptsReturn { get; private set; }

		/// <summary>
		/// Максимальное количество вводимых символов.
		/// </summary>
		public int MaxLength { get; private set; }
		#endregion
	}
}
