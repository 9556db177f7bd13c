/*
 * Lists the given memberships and reports the cashier's choice through State and Selected once the
 * window closes. OK with a row picked gives ClientFound with that membership; OK with nothing
 * picked, or Cancel, gives Close.
 */
using System.Collections.Generic;
using System.Windows;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;

namespace Resto.Front.Api.LanleRa
{
    /// <summary>
    /// Выбор гостя заказа.
    /// </summary>
    public partial class ChooseGuest : Window
    {
        public StateType State { get; set; }
        public Membership Selected { get; private set; }

        internal ChooseGuest(ISettingsService settings, List<Membership> clients)
        {
            InitializeComponent();
            Title = settings.LoyaltyName;
            guests.ItemsSource = clients;
            // Loaded is raised once the window is laid out, and only then is it brought to the
            // front.
            Loaded += (_, _) => WindowHelper.BringToFront(this);
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            Selected = guests.SelectedItem as Membership;
            State = Selected == null ? StateType.Close : StateType.ClientFound;
            Close();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            State = StateType.Close;
            Close();
        }
    }
}
