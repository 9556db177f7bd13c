namespace braratro.Keyboard.MVC
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;
    using System.Windows.Input;
    using Helpers;
    using Key = System.Windows.Input.Key;

    /// <summary>
    /// Контроллер, управляющий поведением раскладки.
    /// </summary>
    internal class LayoutController : IDisposable
    {
        /// <summary>
        /// The buffer size matches the full range of virtual-key codes, so any code in that range
        /// can index the key-state array.
        /// </summary>
        private const int KeyStatesBufferSize = 256;

        /// <summary>
        /// The key text buffer has capacity 5; ToUnicodeEx receives this capacity, and only the
        /// last produced character becomes the label.
        /// </summary>
        private const int KeyStringBufferSize = 5;

        /// <summary>
        /// Поддерживамые клавиши
        /// </summary>
        private static readonly Key[] SupportedKeys =
        {
            // Строка 1
            Key.Oem3,     // `
            Key.D1,
            Key.D2,
            Key.D3,
            Key.D4,
            Key.D5,
            Key.D6,
            Key.D7,
            Key.D8,
            Key.D9,
            Key.D0,
            Key.OemMinus, // -
            Key.OemPlus,  // =
            
            // Строка 2
            Key.Q,
            Key.W,
            Key.E,
            Key.R,
            Key.T,
            Key.Y,
            Key.U,
            Key.I,
            Key.O,
            Key.P,
            Key.Oem4,     // [
            Key.Oem6,     // ]

            // Строка 3
            Key.A,
            Key.S,
            Key.D,
            Key.F,
            Key.G,
            Key.H,
            Key.J,
            Key.K,
            Key.L,
            Key.Oem1,     // ;
            Key.Oem7,     // '
            Key.Oem102,   // \
            
            // Строка 4
            Key.Z,
            Key.X,
            Key.C,
            Key.V,
            Key.B,
            Key.N,
            Key.M,
            Key.OemComma, // ,
            Key.OemPeriod,// .
            Key.Oem2,     // /

            // Строка 5
            Key.Space
        };

        /// <summary>
        /// Модель, отображающая раскладку.
        /// </summary>
        private readonly LayoutModel layoutModel;

        /// <summary>
        /// Доступные раскладки клавиатуры.
        /// </summary>
        private readonly KeyboardLayout[] keyboardLayouts;

        /// <summary>
        /// Создаёт <see cref="LayoutController"/>.
        /// </summary>
        internal LayoutController(LayoutModel layoutModel)
        {
            this.layoutModel = layoutModel;
            Events.LayoutClick += OnLayoutClick;

            keyboardLayouts = LoadKeyboardLayouts();
            // Single throws unless exactly one layout is flagged as default, so this constructor
            // requires the default input language to appear exactly once in the list.
            layoutModel.CurrentLayout = keyboardLayouts.Single(keyboardLayout => keyboardLayout.IsDefault);
            // The next layout's name is shown on the switch button, so it must be recomputed every
            // time the current layout changes.
            layoutModel.NextLayoutName = GetNextLayout(layoutModel.CurrentLayout).TwoLetterName;
        }

        /// <summary>
        /// Обрабатывает нажатие на одну из кнопок смены раскладки.
        /// </summary>
        private void OnLayoutClick(object sender, System.Windows.RoutedEventArgs e)
        {
            layoutModel.CurrentLayout = GetNextLayout(layoutModel.CurrentLayout);
            layoutModel.NextLayoutName = GetNextLayout(layoutModel.CurrentLayout).TwoLetterName;
        }

        /// <summary>
        /// Возвращает раскладку, следующую за заданной.
        /// </summary>
        /// <param name="keyboardLayout">Раскладка, относительно которой производится выбор следующей.</param>
        /// <returns>Раскладка</returns>
        private KeyboardLayout GetNextLayout(KeyboardLayout keyboardLayout)
        {
            if (keyboardLayout == null)
            {
                throw new ArgumentNullException("keyboardLayout");
            }

            // IndexOf returns -1 for an unknown layout, which makes the next index 0, so an
            // unknown layout wraps to the first one.
            var index = keyboardLayouts.ToList().IndexOf(keyboardLayout);
            // The index wraps around, e.g. with 3 layouts, index 2 is followed by 0; with a single
            // layout the next layout is the same one.
            var nextIndex = (index + 1) % keyboardLayouts.Length;
            return keyboardLayouts[nextIndex];
        }

        /// <summary>
        /// Определяет доступные раскладки клавиатуры.
        /// </summary>
        /// <returns>Доступные раскладки.</returns>
        private static KeyboardLayout[] LoadKeyboardLayouts()
        {
            InputLanguage defaultInputLanguage = InputLanguage.DefaultInputLanguage;
            var inputLanguages = GetInputLanguageCollection(defaultInputLanguage);
            return inputLanguages.Select(inputLanguage => LoadKeyboardLayout(inputLanguage, defaultInputLanguage.Equals(inputLanguage))).ToArray();
        }

        private static IEnumerable<InputLanguage> GetInputLanguageCollection(InputLanguage defaultInputLanguage)
        {
            var installedInputLanguages = InputLanguage.InstalledInputLanguages;
            // When no installed languages are reported, the default one is used on its own, so the
            // array is never empty.
            if (installedInputLanguages.Count <= 0)
            {
                return new[] { defaultInputLanguage };
            }

            return installedInputLanguages.Cast<InputLanguage>();
        }

        /// <summary>
        /// Определяет характеристики одной раскладки по заданному идентификатору.
        /// </summary>
        /// <param name="inputLanguage">Идентификатор требуемой клавиатурной раскладки.</param>
        /// <param name="isDefault">Признак того, что данная раскладка по умолчанию выбрана для использования.</param>
        /// <returns>Сконфигурированная раскладка с требуемым идентификатором.</returns>
        private static KeyboardLayout LoadKeyboardLayout(InputLanguage inputLanguage, bool isDefault)
        {
            var twoLetterName = inputLanguage.Culture.TwoLetterISOLanguageName.ToUpper();
            var defaultPage = LoadKeyboardLayoutPage(inputLanguage.Handle, false, false);
            var defaultShiftedPage = LoadKeyboardLayoutPage(inputLanguage.Handle, true, false);
            var alternativePage = LoadKeyboardLayoutPage(inputLanguage.Handle, false, true);
            var alternativeShiftedPage = LoadKeyboardLayoutPage(inputLanguage.Handle, true, true);

            return GetKeyboardLayout(twoLetterName, defaultPage, defaultShiftedPage, alternativePage, alternativeShiftedPage, isDefault);
        }

        private static KeyboardLayout GetKeyboardLayout(string twoLetterName, KeyboardLayoutPage defaultPage, KeyboardLayoutPage defaultShiftedPage, KeyboardLayoutPage alternativePage, KeyboardLayoutPage alternativeShiftedPage, bool isDefault)
        {
            return new KeyboardLayout(twoLetterName, defaultPage, defaultShiftedPage, alternativePage, alternativeShiftedPage, isDefault);
        }

        /// <summary>
        /// Определяет обозначения символов, расположенных в нужной раскладке клавиатуры, и на их основе
        /// создаёт кнопки для панели экранной клавиатуры.
        /// </summary>
        /// <param name="keyboardLayoutId">Идентификатор раскладки клавиатуры, согласно которой подбираются символы для кнопок.</param>
        /// <param name="isShiftedPage">Признак того, что обозначения созадваемых кнопок должны быть собраны из прописных символов.</param>
        /// <param name="isAlternativePage">Признак того, что обозначения созадваемых кнопок должны быть собраны из символов альтернативной раскладки.</param>
        /// <returns>Страница, отображающая смвещённую или альтернативную раскладку клавиатуры.</returns>
        private static KeyboardLayoutPage LoadKeyboardLayoutPage(IntPtr keyboardLayoutId, bool isShiftedPage, bool isAlternativePage)
        {
            var keysMap = new Dictionary<Key, string>();
            foreach (Key key in SupportedKeys)
            {
                uint virtualKeyCode = (uint)KeyInterop.VirtualKeyFromKey(key);
                // The key is translated to a scan code and then back into a virtual key of the
                // target layout, so labels follow the physical key position rather than the key
                // name.
                uint scanCode = WinApi.MapVirtualKey(virtualKeyCode, WinApi.MapType.VkToVsc);
                uint layoutVirtualKeyCode = WinApi.MapVirtualKeyEx(scanCode, WinApi.MapType.VscToVk, keyboardLayoutId);

                byte[] keyStates = CreateKeyStatesBuffer(layoutVirtualKeyCode, isShiftedPage, isAlternativePage);
                var symbol = new StringBuilder(KeyStringBufferSize);

                var symbolLength = ToUnicodeEx(layoutVirtualKeyCode, scanCode, keyStates, symbol, keyboardLayoutId);

                if (symbolLength > 0)
                {
                    // Only the last character is kept; keys that produce no character in this
                    // state get no entry, so a page can have fewer keys than SupportedKeys.
                    keysMap.Add(key, symbol.ToString(symbolLength - 1, 1));
                }
            }

            return GetKeyboardLayoutPage(keysMap);
        }

        private static KeyboardLayoutPage GetKeyboardLayoutPage(IDictionary<Key, string> keysMap)
        {
            return new KeyboardLayoutPage(keysMap);
        }

        /// <summary>
        /// Создаёт буфер состояний клавиш, в котором нажата заданная клавиша и, при необходимости,
        /// клавиши смещения и альтернативной раскладки.
        /// </summary>
        /// <param name="keyCode">Код виртуальной клавиши.</param>
        /// <param name="isShiftedPage">Признак того, что обозначения созадваемых кнопок должны быть собраны из прописных символов.</param>
        /// <param name="isAlternativePage">Признак того, что обозначения созадваемых кнопок должны быть собраны из символов альтернативной раскладки.</param>
        /// <returns>Буфер, ассоциированный с клавишами клавиатуры.</returns>
        private static byte[] CreateKeyStatesBuffer(uint keyCode, bool isShiftedPage, bool isAlternativePage)
        {
            byte[] keyStates = new byte[KeyStatesBufferSize];
            // 0x80 sets the high bit, which marks a key as pressed in a key-state array.
            keyStates[keyCode] = 0x80;
            if (isAlternativePage)
            {
                // Использование буфера с зажатыми ALT и CTRL будет интерпретироваться ОС, как AltGr, то есть смещение
                // 3 уровня раскладки
                keyStates[(int)Keys.Menu] = 0x80;
                keyStates[(int)Keys.ControlKey] = 0x80;
            }

            if (isShiftedPage)
            {
                keyStates[(int)Keys.ShiftKey] = 0x80;
            }
            return keyStates;
        }

        /// <summary>
        /// Преобразует код виртуальной клавиши в пару кодов ASCII/Unicode, характерных для клавиатуры.
        /// Функция преобразует код виртуальной клавиши с помощью текущей раскладки.
        /// В качестве дополнительного средства идентификации виртуальной клавиши она также использует скан-код клавиши,
        /// используемый клавиатурой.
        /// </summary>
        /// <param name="virtualKeyCode">Код клавиши согласно виртуальному имени, используемому в ОС.</param>
        /// <param name="scanCode">Код клавиши согласно виртуальному имени, используемому клавиатурой.</param>
        /// <param name="keyStates">Буфер, ассоциированный с клавишами клавиатуры.</param>
        /// <param name="buffer">Буфер, принимающий клавишу.</param>
        /// <param name="keyboardLayoutId">Идентификатор раскладки клавиатуры.</param>
        /// <returns>Значения, возвращаемые функцией <see cref="WinApi.ToUnicodeEx"/>.</returns>
        private static int ToUnicodeEx(uint virtualKeyCode, uint scanCode, byte[] keyStates, StringBuilder buffer, IntPtr keyboardLayoutId)
        {
            int result = WinApi.ToUnicodeEx(virtualKeyCode, scanCode, keyStates, buffer, buffer.Capacity, 0, keyboardLayoutId);
            // A result of -1 signals a dead key, which leaves its state stored in the layout;
            // calling again with the same input clears that state, so the next key is not combined
            // with it.
            if (result == -1)
            {
                result = WinApi.ToUnicodeEx(virtualKeyCode, scanCode, keyStates, buffer, buffer.Capacity, 0, keyboardLayoutId);
            }

            // The result is clamped to the number of characters actually written to the buffer, so
            // it cannot exceed the real string length; a negative result is kept and adds no
            // label.
            return Math.Min(result, buffer.Length);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The static event keeps this controller alive until the handler is removed here.
            Events.LayoutClick -= OnLayoutClick;
        }
    }
}
