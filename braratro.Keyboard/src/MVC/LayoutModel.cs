using System.Windows;
using braratro.Keyboard.Helpers;

namespace braratro.Keyboard.MVC
{
	/// <summary>
	/// Модель и состояние клавиатурной раскладки.
	/// </summary>
	internal sealed class LayoutModel : DependencyObject
	{
		#region Static methods
		/// <summary>
		/// Routes the static property callback to the instance that changed.
		/// </summary>
		private static void CurrentLayoutChanged_UpdateCache(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
		{
			((LayoutModel)dependencyObject).CurrentLayoutChanged(new DpChangedEventArgs<KeyboardLayout>(e));
		}

		/// <summary>
		/// Caps Lock and AltGr share one callback because the page depends on both together.
		/// </summary>
		private static void CapsAltChanged_UpdateCache(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
		{
			LayoutModel instance = (LayoutModel)dependencyObject;
			// CurrentPage is derived only, so it must be recomputed after every change to
			// CurrentLayout, CapsLockPressed or AltGrPressed.
			instance.CurrentPage = instance.CalculateCurrentPage();
		}
		#endregion
		
		#region Dependency Properties

		/// <summary>
		/// Текущая раскладка, значение свойства.
		/// </summary>
		public static readonly DependencyProperty CurrentLayoutProperty =
			DependencyProperty.Register("CurrentLayout", typeof(KeyboardLayout), typeof(LayoutModel), new UIPropertyMetadata(new PropertyChangedCallback(CurrentLayoutChanged_UpdateCache)));

		/// <summary>
		/// Текущая страница клавиатурной раскладки (считаемая свойство).
		/// </summary>
		public static readonly DependencyProperty CurrentPageProperty =
			DependencyProperty.Register("CurrentPage", typeof(KeyboardLayoutPage), typeof(LayoutModel), new UIPropertyMetadata());

		/// <summary>
		/// Название следующей раскладки.
		/// </summary>
		public static readonly DependencyProperty NextLayoutNameProperty =
			DependencyProperty.Register("NextLayoutName", typeof(string), typeof(LayoutModel), new UIPropertyMetadata());

		/// <summary>
		/// Указывает, включен ли CapsLock.
		/// </summary>
		public static readonly DependencyProperty CapsLockPressedProperty =
			DependencyProperty.Register("CapsLockPressed", typeof(bool), typeof(LayoutModel), new UIPropertyMetadata(new PropertyChangedCallback(CapsAltChanged_UpdateCache)));

		/// <summary>
		/// Указывает, включен ли AltGr.
		/// </summary>
		public static readonly DependencyProperty AltGrPressedProperty =
			DependencyProperty.Register("AltGrPressed", typeof(bool), typeof(LayoutModel), new UIPropertyMetadata(new PropertyChangedCallback(CapsAltChanged_UpdateCache)));


		#endregion

		#region Properties

		/// <summary>
		/// Текущая раскладка.
		/// </summary>
		public KeyboardLayout CurrentLayout
		{
			get { return (KeyboardLayout)GetValue(CurrentLayoutProperty); }
			set { SetValue(CurrentLayoutProperty, value); }
		}

		/// <summary>
		/// Текущая страница клавиатурной раскладки.
		/// </summary>
		public KeyboardLayoutPage CurrentPage
		{
			get { return (KeyboardLayoutPage)GetValue(CurrentPageProperty); }
			set { SetValue(CurrentPageProperty, value); }
		}

		/// <summary>
		/// Название следующей раскладки.
		/// </summary>
		public string NextLayoutName
		{
			get { return (string)GetValue(NextLayoutNameProperty); }
			set { SetValue(NextLayoutNameProperty, value); }
		}

		/// <summary>
		/// Признак нажатия на CapsLock.
		/// </summary>
		public bool CapsLockPressed
		{
			get { return (bool)GetValue(CapsLockPressedProperty); }
			set { SetValue(CapsLockPressedProperty, value); }
		}

		/// <summary>
		/// Признак нажатия на AltGr.
		/// </summary>
		public bool AltGrPressed
		{
			get { return (bool)GetValue(AltGrPressedProperty); }
			set { SetValue(AltGrPressedProperty, value); }
		}
		#endregion

		#region helpers
		/// <summary>
		/// Подсчитывает текущую страницу.
		/// </summary>
		/// <returns>Текущая страница клавиатурной раскладки.</returns>
		private KeyboardLayoutPage CalculateCurrentPage()
		{
			// With no layout there is no page; bindings to CurrentPage then get null.
			if(CurrentLayout == null)
				return null;

			// The two flags pick one of four pages: neither gives the default page, Caps only the
			// shifted one, AltGr only the alternative one, and both the alternative shifted one.
			if (!AltGrPressed)
			{
				return !CapsLockPressed
						   ? CurrentLayout.DefaultPage
						   : CurrentLayout.DefaultShiftedPage;
			}
			else
			{
				return !CapsLockPressed
						   ? CurrentLayout.AlternativePage
						   : CurrentLayout.AlternativeShiftedPage;
			}
		}

		/// <summary>
		/// Вызывается при изменении свойства текущая раскладка.
		/// </summary>
		/// <param name="e"></param>
		private void CurrentLayoutChanged(DpChangedEventArgs<KeyboardLayout> e)
		{
			// A layout whose two AltGr pages are both empty turns AltGr off, so the user is not
			// left on an empty page. The pages themselves are assumed non-null.
			if (e.NewValue != null && e.NewValue.AlternativePage.IsEmpty && e.NewValue.AlternativeShiftedPage.IsEmpty)
			{
				// This setter already fires CapsAltChanged_UpdateCache and recomputes the page;
				// the call below still runs for layouts that keep AltGr.
				AltGrPressed = false;
			}

			// Must run after AltGr is reset so the page reflects the corrected flag.
			CurrentPage = CalculateCurrentPage();
		}
		#endregion
	}
}
