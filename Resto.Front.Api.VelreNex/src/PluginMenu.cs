using Resto.Front.Api.VelreNex.Resources;
using System.Collections.Generic;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    ///     Класс определения пунктов меню плагина.
    /// </summary>
    internal class PluginMenu
    {
        /// <summary>
        ///     Уникальный идентификатор меню.
        /// </summary>
        public int Id { get; }

        /// <summary>
        ///     Наименование пункта меню.
        /// </summary>
        public string Name { get; }

        /// <summary>
        ///     Конструктор класса.
        /// </summary>
        /// <param name="id">Уникальный идентификатор меню.</param>
        /// <param name="name">Наименование пункта меню.</param>
        public PluginMenu(int id, string name)
        {
            // The Id is what identifies the action when it is chosen. The Name is only the label
            // that is shown.
            Id = id;
            Name = name;
        }

        /// <summary>
        ///     Пункты меню, отображающиеся на экране заказа.
        /// </summary>
        public static List<PluginMenu> PluginOrderScreenMenu =>
            new List<PluginMenu>()
            {
                new PluginMenu(10001, Language.PluginMenu_GuestCheckIn),
                new PluginMenu(10002, Language.PluginMenu_VouchersAction),
            };
    }
}
