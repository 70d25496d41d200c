/*
 * Renders a MenuPicker as a UIKit button whose tap opens a menu of the picker's items, with the
 * selected item checked and shown as the button title. The mapper sends item and selection changes
 * to RebuildMenu, text styling to UpdateTitle and background changes to UpdateBackground.
 * RebuildMenu always ends with UpdateTitle, so the title follows every menu rebuild.
 * ConnectHandler subscribes to the Items collection when it can report changes, and
 * DisconnectHandler unsubscribes and drops the menu. Height is measured against one static rounded
 * text field shared by every instance.
 */
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using PdfBatchEditor.Controls;
using UIKit;
using Size = Microsoft.Maui.Graphics.Size;

namespace PdfBatchEditor.Platforms.MacCatalyst;

// MenuPicker renderer using a UIButton that shows a UIMenu as its primary action,
// with an up/down chevron placed after the title.
public class MenuPickerHandler : ViewHandler<MenuPicker, UIButton>
{
    /// <summary>
    /// Each entry maps a property name to the handler method that updates the platform view when
    /// that property changes.
    /// </summary>
    public static readonly IPropertyMapper<MenuPicker, MenuPickerHandler> Mapper =
        new PropertyMapper<MenuPicker, MenuPickerHandler>(ViewHandler.ViewMapper)
        {
            // Item and selection changes rebuild the whole menu.
            [nameof(MenuPicker.Items)] = (h, _) => h.RebuildMenu(),
            [nameof(MenuPicker.ItemsSource)] = (h, _) => h.RebuildMenu(),
            [nameof(MenuPicker.SelectedIndex)] = (h, _) => h.RebuildMenu(),

            [nameof(MenuPicker.Title)] = (h, _) => h.UpdateTitle(),
            [nameof(MenuPicker.TextColor)] = (h, _) => h.UpdateTitle(),
            [nameof(Microsoft.Maui.ITextStyle.Font)] = (h, _) => h.UpdateTitle(),

            [nameof(MenuPicker.Background)] = (h, _) => h.UpdateBackground(),
        };

    /// <summary>
    /// Lets the control force a menu rebuild, for example through Handler.Invoke("Reload"), when
    /// the items change without a property change or collection event.
    /// </summary>
    public static readonly CommandMapper<MenuPicker, MenuPickerHandler> CommandMapper =
        new CommandMapper<MenuPicker, MenuPickerHandler>(ViewHandler.ViewCommandMapper)
        {
            ["Reload"] = (h, _, _) => h.RebuildMenu(),
        };

    public MenuPickerHandler() : base(Mapper, CommandMapper)
    {
    }

    // Without an explicit HeightRequest, the button is made at least as tall as a
    // rounded text field using the same font.
    public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
    {
        var size = base.GetDesiredSize(widthConstraint, heightConstraint);
        if (VirtualView is null || VirtualView.HeightRequest > 0)
        {
            return size;
        }

        // SizingField is static and shared, so its font is set before each read to reflect this
        // picker's font; for example, if the base measure gives 20 and the field reports 22, the
        // result height is 22.
        SizingField.Font = CurrentFont();
        var intrinsicHeight = SizingField.IntrinsicContentSize.Height;
        return new Size(size.Width, Math.Max(size.Height, intrinsicHeight));
    }

    /// <summary>
    /// Falls back to a 14-point system font when there is no MauiContext or no IFontManager; 14 is
    /// also the default size given to GetFont.
    /// </summary>
    private UIFont CurrentFont()
        => (MauiContext?.Services.GetService(typeof(Microsoft.Maui.IFontManager)) as Microsoft.Maui.IFontManager)
            ?.GetFont(((Microsoft.Maui.ITextStyle)VirtualView!).Font, 14) ?? UIFont.SystemFontOfSize(14);

    protected override UIButton CreatePlatformView()
    {
        // ShowsMenuAsPrimaryAction makes a tap open Menu directly, so no touch handler is needed;
        // Fill alignment lets the title sit at the leading edge and the chevron at the trailing
        // edge across the full width.
        var button = new UIButton(UIButtonType.System)
        {
            ShowsMenuAsPrimaryAction = true,
            HorizontalAlignment = UIControlContentHorizontalAlignment.Fill,
        };

        var configuration = UIButtonConfiguration.PlainButtonConfiguration;
        configuration.Image = UIImage.GetSystemImage("chevron.up.chevron.down");
        configuration.ImagePlacement = NSDirectionalRectEdge.Trailing;
        configuration.ImagePadding = 6;
        // Insets are top, leading, bottom and trailing, with a slightly smaller trailing inset
        // beside the chevron.
        configuration.ContentInsets = new NSDirectionalEdgeInsets(5, 10, 5, 8);
        configuration.TitleAlignment = UIButtonConfigurationTitleAlignment.Leading;
        configuration.Background.CornerRadius = 6;
        configuration.PreferredSymbolConfigurationForImage =
            UIImageSymbolConfiguration.Create(10, UIImageSymbolWeight.Semibold);
        button.Configuration = configuration;
        return button;
    }

    protected override void ConnectHandler(UIButton platformView)
    {
        base.ConnectHandler(platformView);
        // Subscribing before the first rebuild means any later collection change also rebuilds the
        // menu.
        ObserveItems();
        RebuildMenu();
        UpdateBackground();
    }

    protected override void DisconnectHandler(UIButton platformView)
    {
        if (_observedItems is not null)
        {
            _observedItems.CollectionChanged -= OnItemsChanged;
            _observedItems = null;
        }

        // Clearing Menu releases the UIActions, whose handlers capture this handler.
        platformView.Menu = null;
        base.DisconnectHandler(platformView);
    }

    /// <summary>
    /// Kept so that the exact collection subscribed to can be unsubscribed later.
    /// </summary>
    private System.Collections.Specialized.INotifyCollectionChanged? _observedItems;

    private void ObserveItems()
    {
        // Unsubscribes the previous collection first, so repeated calls never leave two
        // subscriptions.
        if (_observedItems is not null)
        {
            _observedItems.CollectionChanged -= OnItemsChanged;
        }

        // If Items does not implement INotifyCollectionChanged, only mapper and command calls
        // rebuild the menu.
        _observedItems = VirtualView.Items as System.Collections.Specialized.INotifyCollectionChanged;
        if (_observedItems is not null)
        {
            _observedItems.CollectionChanged += OnItemsChanged;
        }
    }

    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => RebuildMenu();

    private void RebuildMenu()
    {
        // Mapper calls can arrive before the platform view exists or after disconnect.
        if (PlatformView is null || VirtualView is null)
        {
            return;
        }

        var items = VirtualView.Items;
        var selected = VirtualView.SelectedIndex;
        var actions = new UIAction[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            // Copies the loop variable so each action's closure keeps its own row number rather
            // than the final value of i.
            var index = i;
            // A null item becomes an action with an empty title.
            var action = UIAction.Create(items[index] ?? string.Empty, null, null, _ =>
            {
                if (VirtualView is null)
                {
                    return;
                }

                if (VirtualView.SelectedIndex != index)
                {
                    // The Mapper rebuild on the SelectedIndex change checkmarks the new row.
                    VirtualView.SelectedIndex = index;
                }
                else
                {
                    // Re-selecting the current row: redraw from VirtualView.SelectedIndex so
                    // only the selected row stays checked.
                    RebuildMenu();
                }
            });
            // Only the row equal to SelectedIndex is checked; a SelectedIndex of -1 leaves every
            // row unchecked.
            action.State = index == selected
                ? UIMenuElementState.On
                : UIMenuElementState.Off;
            actions[index] = action;
        }

        PlatformView.Menu = UIMenu.Create(actions);
        UpdateTitle();
    }

    private void UpdateTitle()
    {
        if (PlatformView is null || VirtualView is null)
        {
            return;
        }

        var selected = VirtualView.SelectedIndex;
        var items = VirtualView.Items;
        // An out-of-range selection shows the placeholder Title instead; for example, with 3 items
        // and SelectedIndex 3 or -1, useText is false.
        var useText = selected >= 0 && selected < items.Count;
        var title = useText ? items[selected] ?? string.Empty : VirtualView.Title ?? string.Empty;
        var font = CurrentFont();
        // The selected item uses TextColor and the placeholder uses TitleColor; either falls back
        // to TextColor, then to the system label colour.
        var titleColor = useText ? VirtualView.TextColor : VirtualView.TitleColor;
        var titleUIColor = titleColor?.ToPlatform()
            ?? VirtualView.TextColor?.ToPlatform()
            ?? UIColor.Label;

        // The configuration is edited and then assigned back, which applies the new title to the
        // button.
        var configuration = PlatformView.Configuration ?? UIButtonConfiguration.PlainButtonConfiguration;
        configuration.AttributedTitle = new Foundation.NSAttributedString(title, new UIStringAttributes
        {
            Font = font,
            ForegroundColor = titleUIColor,
        });
        // BaseForegroundColor also tints the chevron to match the title.
        configuration.BaseForegroundColor = titleUIColor;
        PlatformView.Configuration = configuration;
    }

    // Uses BackgroundColor, or else the colour of a solid Background brush; anything else
    // leaves the button background clear.
    private void UpdateBackground()
    {
        if (PlatformView is null || VirtualView is null)
        {
            return;
        }

        var configuration = PlatformView.Configuration ?? UIButtonConfiguration.PlainButtonConfiguration;
        var color = VirtualView.BackgroundColor
            ?? (VirtualView.Background as Microsoft.Maui.Controls.SolidColorBrush)?.Color;
        // Gradient or other non-solid brushes end up here as a clear background.
        configuration.Background.BackgroundColor = color?.ToPlatform() ?? UIColor.Clear;
        PlatformView.Configuration = configuration;
    }

    // Measurement template for GetDesiredSize.
    private static readonly UITextField SizingField = new UITextField
    {
        BorderStyle = UITextBorderStyle.RoundedRect,
    };
}
