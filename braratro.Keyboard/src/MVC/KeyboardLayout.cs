/*
 * Holds one keyboard layout as an immutable record. It keeps a name, four pages of keys for the
 * plain, shifted, alternative and shifted alternative states, and a flag marking the layout chosen
 * by default. The constructor checks every reference argument before storing anything, and each
 * getter returns the stored value as it is.
 */
namespace braratro.Keyboard.MVC
{
    using System;

    /// <summary>
    /// Данные, описывающие одну клавиатурную раскладку.
    /// </summary>
    internal sealed class KeyboardLayout
    {
        /// <summary>
        /// Имя раскладки.
        /// </summary>
        private readonly string twoLetterName;

        /// <summary>
        /// Кнопки основной раскладки.
        /// </summary>
        private readonly KeyboardLayoutPage defaultPage;

        /// <summary>
        /// Кнопки основной раскладки со смещением.
        /// </summary>
        private readonly KeyboardLayoutPage defaultShiftedPage;

        /// <summary>
        /// Кнопки альтернативной раскладки.
        /// </summary>
        private readonly KeyboardLayoutPage alternativePage;

        /// <summary>
        /// Кнопки альтернативной раскладки со смещением.
        /// </summary>
        private readonly KeyboardLayoutPage alternativeShiftedPage;

        /// <summary>
        /// Признак раскладки по умолчанию.
        /// </summary>
        private readonly bool isDefault;

        /// <summary>
        /// Создаёт <see cref="KeyboardLayout"/>.
        /// </summary>
        /// <param name="twoLetterName">Название раскладки.</param>
        public KeyboardLayout(string twoLetterName, KeyboardLayoutPage defaultPage, KeyboardLayoutPage defaultShiftedPage, KeyboardLayoutPage alternativePage, KeyboardLayoutPage alternativeShiftedPage, bool isDefault)
        {
            // Only null is rejected, so an empty name passes, and nothing here checks the name's
            // length or case.
            if (twoLetterName == null)
            {
                throw new ArgumentNullException("twoLetterName");
            }

            // Each of the four pages is required, so a constructed object never holds a null page.
            if (defaultPage == null)
            {
                throw new ArgumentNullException("defaultPage");
            }

            if (defaultShiftedPage == null)
            {
                throw new ArgumentNullException("defaultShiftedPage");
            }

            if (alternativePage == null)
            {
                throw new ArgumentNullException("alternativePage");
            }

            if (alternativeShiftedPage == null)
            {
                throw new ArgumentNullException("alternativeShiftedPage");
            }

            // Assignment follows all five checks, and the first null argument in parameter order
            // decides which name the exception carries.
            this.twoLetterName = twoLetterName;
            this.defaultPage = defaultPage;
            this.defaultShiftedPage = defaultShiftedPage;
            this.alternativePage = alternativePage;
            this.alternativeShiftedPage = alternativeShiftedPage;
            this.isDefault = isDefault;
        }

        /// <summary>
        /// The name comes back exactly as passed in, with no case change made here.
        /// </summary>
        public string TwoLetterName
        {
            get { return twoLetterName; }
        }

        /// <summary>
        /// The same page instance is returned on every call, and this class makes no copy.
        /// </summary>
        public KeyboardLayoutPage DefaultPage
        {
            get { return defaultPage; }
        }

        public KeyboardLayoutPage DefaultShiftedPage
        {
            get { return defaultShiftedPage; }
        }

        public KeyboardLayoutPage AlternativePage
        {
            get { return alternativePage; }
        }

        public KeyboardLayoutPage AlternativeShiftedPage
        {
            get { return alternativeShiftedPage; }
        }

        /// <summary>
        /// This class never compares itself with other layouts, so nothing here stops several
        /// instances from carrying true.
        /// </summary>
        public bool IsDefault
        {
            get { return isDefault; }
        }
    }
}
