using System.Collections.Generic;
using System.Windows.Input;

namespace braratro.Keyboard.MVC
{
	/// <summary>
	/// Страница клавиатуры. Содержит символы для каждой клавиши.
	/// 
	/// Классический вариант содержит 4 страницы - по умолчанию, по умолчанию с Shift,
	/// вариант с альтернативным кодом и вариант с альтернативным кодом с Shift.
	/// 
	/// Это общий класс для страниц.
	/// </summary>
	internal sealed partial class KeyboardLayoutPage
	{
		#region Fields
		/// <summary>
		/// Отображение клавиша -> символ, преобразованный в строку.
		/// Если клавиша не найдена в словаре, она нажимается как обычно.
		/// </summary>
		private readonly IDictionary<Key, string> keysMap;
		#endregion

		#region Constructors
		/// <summary>
		/// Создает класс для страницы клавиатуры.
		/// </summary>
		/// <param name="keysMap">
		///		Словарь клавишь к строковым представлениям символов.
		///		Если клавиша не найдена в словаре, она нажимается как обычно.
		/// </param>
		public KeyboardLayoutPage(IDictionary<Key, string> keysMap)
		{
			// A null map is rejected here, so the indexer and IsEmpty never need their own null
			// checks.
			if (keysMap == null)
				throw new System.ArgumentNullException("keysMap");

			// The dictionary is kept by reference, not copied, so later changes to it by the
			// caller show up on this page.
			this.keysMap = keysMap;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Символ для клавиши на этой странице.
		/// </summary>
		/// <param name="key">Нажатая клавиша</param>
		/// <returns>Строковое представление символа</returns>
		public string this[Key key]
		{
			get
			{
				// Returns null for a key missing from the map; callers treat null as "press the
				// key as usual".
				return keysMap.ContainsKey(key) ? keysMap[key] : null;
			}
		}

		/// <summary>
		/// Возвращает , пустая ли страница клавиатуры.
		/// </summary>
		public bool IsEmpty
		{
			// LayoutModel uses this to tell whether a layout has any AltGr characters at all.
			get { return keysMap.Count == 0; }
		}
		#endregion
	}
}
