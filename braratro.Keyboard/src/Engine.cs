using braratro.Keyboard.MVC;
using braratro.Keyboard.View;

namespace braratro.Keyboard
{
	/// <summary>
	/// Точка входа экранной клавиатуры.
	/// </summary>
	public static class Engine
	{
		/// <summary>
		/// Показывает окно клавиатуры модально.
		/// </summary>
		/// <param name="title">Название поля ввода.</param>
		/// <param name="text">Начальный текст.</param>
		/// <param name="acceptsReturn">Принимает ли поле ввод перевода строки.</param>
		/// <param name="maxLength">Максимальная длина текста.</param>
		/// <param name="capsLock">Включен ли CapsLock при открытии.</param>
		/// <returns>Введённый текст или null, если ввод отменён.</returns>
		public static string ShowKeyboard(string title, string text, bool acceptsReturn, int maxLength, bool capsLock)
		{
			var keyboardModel = new KeyboardModel(text, acceptsReturn, maxLength, title);
			var layoutModel = new LayoutModel { CapsLockPressed = capsLock };
			using (var layoutController = new LayoutController(layoutModel))
			using (var view = new KeyboardWindowView { DataContext = keyboardModel, Layout = layoutModel })
			{
				return view.ShowDialog() == true ? keyboardModel.Text : null;
			}
		}
	}
}
