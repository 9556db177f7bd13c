/*
 * Shows one gift as a wrapped-text button inside a border whose colour follows the selection flag.
 * Callers handle clicks through InnerButton.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Resto.Front.Api.LanleRa.Model;

namespace Resto.Front.Api.LanleRa
{
    /// <summary>
    /// Кнопка подарка; выбранная обведена рамкой.
    /// </summary>
    internal class AssetButton : Border
    {
        private bool _isSelected;

        public Button InnerButton { get; }

        public AssetButton(Asset asset)
        {
            // When a nonRedeemableCause is present, its message goes on a second line under the
            // name.
            InnerButton = new Button
            {
                Content = new TextBlock { Text = asset.name + (asset.nonRedeemableCause == null ? "" : "\n" + asset.nonRedeemableCause.message), TextWrapping = TextWrapping.Wrap },
                ToolTip = asset.description,
                MinHeight = 60
            };
            Child = InnerButton;
            Margin = new Thickness(5);
            // The 3-pixel width stays fixed, so selection only changes the colour and the layout
            // does not shift.
            BorderThickness = new Thickness(3);
            // Set through the setter, so the transparent brush is applied from the start.
            IsSelected = false;
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                BorderBrush = value ? Brushes.LimeGreen : Brushes.Transparent;
            }
        }
    }
}
