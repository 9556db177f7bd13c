namespace braratro.Keyboard.MVC
{
    using System.Collections.Generic;
    using Key = System.Windows.Input.Key;

    /// <summary>
    /// Данные, описывающие отдельную страницу клавиатурной раскладки.
    /// </summary>
    internal sealed class KeyboardLayoutPage
    {
        /// <summary>
        /// Символы, соответствующие клавишам.
        /// </summary>
        private readonly IDictionary<Key, string> keyValuePairs;

        /// <summary>
        /// Создаёт <see cref="KeyboardLayoutPage"/>.
        /// </summary>
        /// <param name="keyValuePairs">Символы, соответствующие клавишам.</param>
        public KeyboardLayoutPage(IDictionary<Key, string> keyValuePairs)
        {
            // The dictionary is stored as given, not copied, so later changes by the caller show
            // up through KeyValuePairs.
            this.keyValuePairs = keyValuePairs;
        }

        public IDictionary<Key, string> KeyValuePairs
        {
            get { return keyValuePairs; }
        }
    }
}
