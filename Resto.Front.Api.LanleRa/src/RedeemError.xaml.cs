/*
 * Shows a list of named errors in a window and records which button closed it. For each dictionary
 * key the constructor adds a large label with the key, a smaller label with its text and a white
 * 300-unit line as a separator. The confirm button leaves State as ClientFound; cancel and close
 * leave it as Close.
 */
using Resto.Front.Api.LanleRa.Services.Cfg;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Resto.Front.Api.LanleRa
{
    public partial class RedeemError : Window
    {
        private readonly ISettingsService _settings;
        public StateType State { get; set; }

        internal RedeemError(ISettingsService settings, Dictionary<string, string> errors)
        {
            _settings = settings;
            InitializeComponent();
            Title = _settings.LoyaltyName;
            LoyaltyTitle.Text = _settings.LoyaltyName;

            Loaded += CardWindow_Loaded;
            // Clears any children defined in markup so that only the passed errors are listed.
            this.errors.Children.Clear();
            foreach (var key in errors.Keys)
            {
                this.errors.Children.Add(new Label()
                {
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 14,
                    Content = key
                });
                this.errors.Children.Add(new Label()
                {
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 10,
                    Content = errors[key]
                });
                this.errors.Children.Add(new Line()
                {
                    Stroke = Brushes.White,
                    X1 = 0,
                    X2 = 300,
                    Y1 = 0,
                    Y2 = 0
                });
            }

            Title = _settings.LoyaltyName;

        }

        private void CardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.BringToFront(this);
            Activate();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            State = StateType.Close;
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            State = StateType.ClientFound;
            Close();
        }

        /// <summary>
        /// This handler overload shares the name Close; the parameterless call inside resolves to
        /// Window.Close.
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            State = StateType.Close;
            Close();
        }
    }
}
