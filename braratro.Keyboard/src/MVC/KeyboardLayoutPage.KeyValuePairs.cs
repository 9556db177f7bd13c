namespace braratro.Keyboard.MVC
{
    using System.Collections.Generic;
    using Key = System.Windows.Input.Key;

    /// <summary>
    /// Данные, описывающие отдельную страницу клавиатурной раскладки.
    /// </summary>
    internal sealed partial class KeyboardLayoutPage
    {
        public IDictionary<Key, string> KeyValuePairs
        {
            get { return keysMap; }
        }
    }
}
