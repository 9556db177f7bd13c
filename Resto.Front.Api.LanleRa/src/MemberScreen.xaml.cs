/*
 * Shows one loyalty guest of an order in a window and lets the cashier pick gift vouchers and type
 * redeem codes for that guest. The constructor chooses the guest to show, and Init rebuilds both
 * panels from it. Every handler edits that same guest object in place: its Codes, GiftCodes and
 * main flag. Handlers that switch, refresh or remove the guest replace info and call Init again.
 * OK and Cancel record their choice in State before closing.
 */
using braratro.Keyboard;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Resources;
using Resto.Front.Api.LanleRa.Services;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Resto.Front.Api.LanleRa
{
    /// <summary>
    /// Interaction logic for MemberScreen.xaml
    /// </summary>
    public partial class MemberScreen : Window
    {
        private readonly ISettingsService _settings;
        private readonly IStorageService _storage;
        private readonly IGarvoliaOperationsService _garvoliaOps;
        private IOrder order;
        /// <summary>
        /// infos holds the order's guests, and info is the one on screen; the handlers change info
        /// directly rather than copying it.
        /// </summary>
        private List<Membership> infos;
        private Membership info;
        /// <summary>
        /// One converter is reused to turn the hex color strings below into brushes.
        /// </summary>
        private BrushConverter converter = new BrushConverter();
        internal MemberScreen(ISettingsService settings, IStorageService storage, IGarvoliaOperationsService garvoliaOps, IOrder order, List<Membership> infos)
        {
            _settings = settings;
            _storage = storage;
            _garvoliaOps = garvoliaOps;
            this.order = order;
            this.infos = infos;
            // The guest already flagged main wins, otherwise the first one; with guests A and B
            // where only B is main, B is shown. A null or empty list leaves info null, and the
            // constructor returns before any setup.
            var info = infos?.FirstOrDefault(a => a.main) ?? infos?.FirstOrDefault();
            if (info == null) return;
            info.main = true;
            _storage.UpdateMembershipData(order.Id);
            this.info = info;
            InitializeComponent();
            Title = _settings.LoyaltyName;
            Loaded += CardWindow_Loaded;
            Init();
        }
        private void CardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.BringToFront(this);
            Activate();
        }

        /// <summary>
        /// Set to Redeem by OK and to Close by Cancel; closing the window any other way leaves it
        /// unchanged.
        /// </summary>
        public StateType State { get; set; }
        /// <summary>
        /// Both panels are cleared first, so Init can run again after info changes without
        /// duplicating controls. An exception is logged and ends the rebuild where it happened.
        /// </summary>
        public void Init()
        {
            try
            {
                if (info == null) return;
                info.FillDisplayControls(member_fio, member_id, member_birthday, member_bonus, member_credit, member_state, member_tags);
                Gifts.Children.Clear();
                RedeemCodes.Children.Clear();
                if (info.assets != null && info.assets.Count > 0)
                {
                    // Only assets with status "Active" are listed, split into four sections by
                    // redeemable and by a "ps_" key prefix. Only the two redeemable sections get
                    // click handlers, so the other two are shown but cannot be toggled.
                    var assets = info.assets.Where(a => a.status == "Active").ToList();
                    AddAssetSection(strings.Vouchers_of_products_on_the_ticket, Brushes.White, assets.Where(a => a.redeemable && !a.key.StartsWith("ps_")), true);
                    AddAssetSection(strings.Exchange_points_for_vouchers_of_products_on_the_ticket, (Brush)converter.ConvertFromString("#d9e083"), assets.Where(a => a.redeemable && a.key.StartsWith("ps_")), true);
                    AddAssetSection(strings.Vouchers_of_products_NOT_on_the_ticket, Brushes.White, assets.Where(a => !a.redeemable && !a.key.StartsWith("ps_")), false);
                    AddAssetSection(strings.Exchange_points_for_vouchers_of_products_NOT_on_the_ticket, (Brush)converter.ConvertFromString("#d9e083"), assets.Where(a => !a.redeemable && a.key.StartsWith("ps_")), false);
                }
                // Replaying the stored codes makes the nth panel in RedeemCodes match the nth
                // entry of info.Codes, which RemoveCode depends on.
                foreach (var code in info.Codes)
                {
                    Redeem(code);
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return;
            }

            void AddAssetSection(string label, Brush color, IEnumerable<Asset> assets, bool isActive)
            {
                Gifts.Children.Add(GetTextBlock(label, color));
                foreach (var a in assets)
                {
                    var button = new AssetButton(a);
                    // Selection is restored from GiftCodes, so choices made earlier survive a
                    // rebuild.
                    button.IsSelected = info.GiftCodes.Contains(a.key);
                    if (isActive)
                    {
                        button.InnerButton.Click += (_, _) => GiftClick(button, a);
                    }
                    Gifts.Children.Add(button);
                }
            }
        }

        public TextBlock GetTextBlock(string text, Brush color)
        {
            return new TextBlock
            {
                Text = text,
                Margin = new Thickness(15),
                Foreground = color,
                FontSize = 16,
                TextWrapping = TextWrapping.Wrap
            };
        }

        private void Redeem(object sender, RoutedEventArgs e)
        {
            // The code is added to info.Codes before its panel, so both lists grow together and
            // keep the same index.
            info.Codes.Add(redeem_code.Text);
            Redeem(redeem_code.Text);
            redeem_code.Text = "";
        }

        /// <summary>
        /// Only builds the row: a read-only box with the code and an X button. info.Codes is not
        /// touched here.
        /// </summary>
        private void Redeem(string code)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var text = new TextBox { IsReadOnly = true, Text = code, Margin = new Thickness(5), Width = 290, Height = 60, Background = (Brush)converter.ConvertFromString("#e7dcd6") };
            panel.Children.Add(text);
            var remove = new Button { Margin = new Thickness(5), Width = 60, Content = "X", Height = 60 };
            remove.Click += RemoveCode;
            panel.Children.Add(remove);
            RedeemCodes.Children.Add(panel);
        }

        private void TextGotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            textBox.Foreground = Brushes.Black;
            PluginContext.Log.Info(textBox.Name);
            // Walks up to the nearest focusable ancestor, or null, and makes it the focused
            // element of the text box's focus scope, moving logical focus off the box.
            var parent = (FrameworkElement)textBox.Parent;
            while (parent != null && parent is IInputElement && !parent.Focusable)
            {
                parent = (FrameworkElement)parent.Parent;
            }

            System.Windows.Input.FocusManager.SetFocusedElement(System.Windows.Input.FocusManager.GetFocusScope(textBox), parent);
            if (textBox != null && !textBox.IsReadOnly)
            {
                var initValue = textBox.Text ?? "";
                // The on-screen keyboard opens with the current text; only a string result
                // replaces it, and any other result leaves the text as it was.
                var result = braratro.Keyboard.Engine.ShowKeyboard("Enter value", initValue, true, int.MaxValue, true);
                if (result is string str)
                {
                    textBox.Text = str;
                }
            }
        }

        private void RemoveCode(object sender, RoutedEventArgs e)
        {
            // The panel's position in RedeemCodes is used as the index into both lists. With codes
            // [A, B, C], pressing X on B's row gives index 1 and removes B from both.
            var panel = (StackPanel)((Button)sender).Parent;
            var index = RedeemCodes.Children.IndexOf(panel);
            info.Codes.RemoveAt(index);
            RedeemCodes.Children.RemoveAt(index);
        }
        private void GiftClick(AssetButton button, Asset gift)
        {
            try
            {
                // GiftCodes mirrors the buttons, so it always holds the keys of the selected
                // gifts.
                button.IsSelected = !button.IsSelected;
                if (button.IsSelected)
                {
                    info.GiftCodes.Add(gift.key);
                }
                else
                {
                    info.GiftCodes.Remove(gift.key);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return;
            }
        }
        private void GiftTabClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (SetActive(button))
            {
                gift_list.Visibility = Visibility.Visible;
                redeem_list.Visibility = Visibility.Hidden;
                // The other tab is painted back to the inactive colors only when this tab really
                // became active.
                SetInactive(redeem_tab_button);
            }
        }

        private bool SetActive(Button button)
        {
            var grid = button.Content as Grid;
            var color = (SolidColorBrush)converter.ConvertFromString("#d9e083");
            // Returns false when the tab is already active, so a repeated click does not swap the
            // visible list. The colors are compared, since the brush is a new object each time.
            if ((grid.Background as SolidColorBrush)?.Color == color.Color) return false;
            grid.Background = color;
            (grid.Children[0] as Label).Foreground = Brushes.Black;
            return true;
        }

        private void SetInactive(Button button)
        {
            var grid = button.Content as Grid;
            var color = (Brush)converter.ConvertFromString("#3d3d3d");
            grid.Background = color;
            (grid.Children[0] as Label).Foreground = Brushes.White;
        }

        private void RedeemTabClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            button.Focus();
            if (SetActive(button))
            {
                gift_list.Visibility = Visibility.Hidden;
                redeem_list.Visibility = Visibility.Visible;
                SetInactive(gift_tab_button);
            }
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            State = StateType.Redeem;
            Close();
        }

        private void CancelCLick(object sender, RoutedEventArgs e)
        {
            State = StateType.Close;
            Close();
        }

        private void AddMember(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null result keeps the current guest on screen.
                var result = _garvoliaOps.FindAndSelectNewMember(order);
                if (result != null)
                {
                    info = result;
                    Init();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        private void ChangeMember(object sender, RoutedEventArgs e)
        {
            // The dialog lists the clients stored for this order. Only ClientFound selects the
            // chosen guest by phone number and rebuilds the view.
            var window = new ChooseGuest(_settings, _storage.GetData(order.Id).clients);
            window.ShowDialog();
            if (window.State == StateType.ClientFound)
            {
                _garvoliaOps.SelectMember(order, window.Selected.phoneNumber);
                info = window.Selected;
                Init();
            }
        }

        private void redeem_code_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Plus is enabled only while the box holds at least one character.
            if (redeem_code.Text != null && redeem_code.Text.Length > 0)
            {
                Plus.IsEnabled = true;
                return;
            }
            Plus.IsEnabled = false;
        }

        private void DeleteGuest(object sender, RoutedEventArgs e)
        {
            // A non-null result is the remaining guest DeleteGuest made main, and the view is
            // rebuilt for it. Null closes the window.
            var remainingGuest = _garvoliaOps.DeleteGuest(order);
            if (remainingGuest != null)
            {
                info = remainingGuest;
                info.main = true;
                Init();
                return;
            }
            Close();
        }

        private void RefreshGifts(object sender, RoutedEventArgs e)
        {
            // Reloads the order's guests, then looks for the shown guest again by phone number,
            // falling back to the first guest. If there are no guests at all, the window closes.
            var garvoliaData = _garvoliaOps.UpdateData(order);
            infos = garvoliaData.clients;
            var sameGuest = infos?.FirstOrDefault(a => a.phoneNumber == info.phoneNumber) ?? infos?.FirstOrDefault();
            if (sameGuest == null)
            {
                Close();
                return;
            }
            // The guest found is flagged main and storage is updated for the order before the view
            // is rebuilt.
            sameGuest.main = true;
            _storage.UpdateMembershipData(order.Id);
            info = sameGuest;
            Init();
        }
    }
}
