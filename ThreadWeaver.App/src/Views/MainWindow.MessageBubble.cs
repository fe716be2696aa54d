/*
 * Builds, in code rather than markup, the controls that show one conversation message, with every
 * dynamic part bound by property name to whatever data context the finished tree receives. A
 * vertical stack holds the sender label, a dock panel pairing the attachment column with the text
 * bubble, a footer of status text and download or view-original links, and an error line. Theme
 * colours are read through resource observables so they keep following resource changes, while
 * icon geometries are looked up once at build time. The bubble's context menu mixes a bound split
 * command with two click handlers on the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    // Layout of a single message in the conversation: sender label, attachments,
    // the bubble with its context menu, the status line and any error text.
    private Control BuildMessageBubble()
    {
        // Alignment is bound on the root and again on each row, so the whole stack moves to one
        // side and each row also lines up on that side within the stack's width, which MaxWidth
        // caps at 660.
        var root = new StackPanel
        {
            [!Layoutable.HorizontalAlignmentProperty] = new Binding("Alignment"),
            MaxWidth = 660,
            Margin = new Thickness(0, 6, 0, 6),
        };

        var meLabel = new TextBlock
        {
            Classes = { "label" },
            [!TextBlock.TextProperty] = new Binding("Label"),
            [!Visual.IsVisibleProperty] = new Binding("IsMe"),
        };
        // GetResourceObservable pushes a new brush whenever the TwMeLabel resource changes, for
        // example on a theme switch, which a one-time lookup would not do.
        meLabel.Bind(TextBlock.ForegroundProperty, meLabel.GetResourceObservable("TwMeLabel"));

        // Both labels sit in one Panel and overlap; IsMe and IsOther decide which one shows. The
        // own-sender label takes its colour from a resource, the other from the per-message
        // LabelBrush.
        root.Children.Add(new Panel
        {
            [!Layoutable.HorizontalAlignmentProperty] = new Binding("Alignment"),
            Margin = new Thickness(4, 0, 4, 5),
            Children =
            {
                meLabel,
                new TextBlock
                {
                    Classes = { "label" },
                    [!TextBlock.TextProperty] = new Binding("Label"),
                    [!TextBlock.ForegroundProperty] = new Binding("LabelBrush"),
                    [!Visual.IsVisibleProperty] = new Binding("IsOther"),
                },
            },
        });

        // FindResource runs once, here; if the resource is missing or is not a Geometry, the as
        // cast gives null Data and the icon has no shape.
        var paperclip = new PathIcon
        {
            Data = this.FindResource("IconPaperclip") as Geometry,
            Width = 17,
            Height = 17,
            [!ToolTip.TipProperty] = new Binding("ClipTip"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Muted foreground tracks the TwTextMuted resource the same way the own-sender label does.
        paperclip.Bind(TemplatedControl.ForegroundProperty, paperclip.GetResourceObservable("TwTextMuted"));

        // ClipDock places the attachment column on either side of the bubble inside the
        // DockPanel below. MaxWidth 170 keeps long file names from squeezing the 660-wide message.
        var attachments = new StackPanel
        {
            [!DockPanel.DockProperty] = new Binding("ClipDock"),
            [!Visual.IsVisibleProperty] = new Binding("HasAttachments"),
            Margin = new Thickness(8, 4, 8, 4),
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Top,
            MaxWidth = 170,
            Children =
            {
                paperclip,
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Attachments"),
                    ItemTemplate = new FuncDataTemplate<AttachmentViewModel>((_, _) => BuildAttachmentItem()),
                },
            },
        };

        var copy = new MenuItem
        {
            Header = "Copy",
            InputGesture = KeyGesture.Parse("Ctrl+C"),
        };
        // Copy and Copy whole email use Click handlers instead of a bound command because Copy
        // needs the menu's bubble, to copy only the selected text when there is a selection. The
        // Ctrl+C gesture is only shown as a hint here; this code does not register a key binding.
        copy.Click += OnCopyBubbleClick;

        var copyAll = new MenuItem
        {
            Header = "Copy whole email",
        };
        copyAll.Click += OnCopyMessageClick;

        // IsEnabled is bound to CanSplit directly, so the item's enabled state follows that flag
        // rather than relying on the command alone.
        var split = new MenuItem
        {
            Header = "Start a new conversation from here",
            [!MenuItem.CommandProperty] = new Binding("SplitCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("CanSplit"),
            Icon = new PathIcon
            {
                Data = this.FindResource("IconSplit") as Geometry,
                Width = 14,
                Height = 14,
            },
        };
        // The tooltip text is fixed, unlike the bound tooltips on the paperclip and bubble.
        ToolTip.SetTip(split, "This email and everything after it become a separate conversation");

        // A new ContextMenu is created for each bubble, so its items belong to this message only.
        // The SelectableTextBlock lets the user select part of the text, which the Copy item can
        // then act on.
        var bubble = new Border
        {
            Classes = { "bubble" },
            [!ToolTip.TipProperty] = new Binding("RemovedTip"),
            ContextMenu = new ContextMenu
            {
                Items = { copy, copyAll, new Separator(), split },
            },
            Child = new SelectableTextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Text"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                LineHeight = 21,
            },
        };
        // BindClass adds the "me" style class while IsMe is true and removes it otherwise, so
        // styles can set own-message bubbles apart.
        bubble.BindClass("me", new Binding("IsMe"), null);

        // Attachments are added before the bubble; because a DockPanel fills the remaining space
        // with its last child by default, the bubble takes what is left and the attachments dock
        // to the ClipDock side.
        root.Children.Add(new DockPanel
        {
            [!Layoutable.HorizontalAlignmentProperty] = new Binding("Alignment"),
            Children = { attachments, bubble },
        });

        // Shown only once IsDownloaded is true; clicking runs OpenOriginalCommand.
        var viewOriginal = new Button
        {
            Classes = { "link" },
            [!Button.CommandProperty] = new Binding("OpenOriginalCommand"),
            [!Visual.IsVisibleProperty] = new Binding("IsDownloaded"),
            Content = new TextBlock { Text = "View original" },
        };
        ToolTip.SetTip(viewOriginal, "Open the full original email");

        // Download link, "Downloading…" text and View original each have their own visibility
        // binding; hidden children take no room in the horizontal stack, so the visible ones close
        // up beside the footer text.
        root.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            [!Layoutable.HorizontalAlignmentProperty] = new Binding("Alignment"),
            Margin = new Thickness(6, 4, 6, 0),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("FooterText"),
                    Classes = { "muted" },
                    FontSize = 11.5,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new Button
                {
                    Classes = { "link" },
                    [!Button.CommandProperty] = new Binding("DownloadCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("CanDownload"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 4,
                        Children =
                        {
                            new PathIcon
                            {
                                // Looked up once at build time like the other icons, so it does
                                // not follow later resource changes.
                                Data = this.FindResource("IconDownload") as Geometry,
                                Width = 11,
                                Height = 11,
                            },
                            new TextBlock { Text = "Download full message" },
                        },
                    },
                },
                new TextBlock
                {
                    Text = "Downloading…",
                    Classes = { "muted" },
                    FontSize = 11.5,
                    [!Visual.IsVisibleProperty] = new Binding("IsDownloading"),
                },
                viewOriginal,
            },
        });

        // The error colour is fixed, so unlike the labels it does not follow the theme.
        root.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ErrorText"),
            [!Visual.IsVisibleProperty] = new Binding("HasError"),
            Foreground = ErrorBrush,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            [!Layoutable.HorizontalAlignmentProperty] = new Binding("Alignment"),
            Margin = new Thickness(6, 2, 6, 0),
        });

        // No DataContext is set here; every binding in the tree resolves once the caller or the
        // item template supplies one.
        return root;
    }
}
