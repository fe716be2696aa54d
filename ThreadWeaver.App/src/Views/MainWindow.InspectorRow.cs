/*
 * Builds one inspector row in code as a bordered card that stacks a sender and date header,
 * subject, coloured badge, reason text, a collapsible monospace evidence block and an action row.
 * The tree is created once, and every text, brush, visibility and command is bound by property
 * name to the card's DataContext, so the row's data object drives all later changes. The method is
 * static and keeps no state, so each call returns a new, independent card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one inspector row (an email and how it joined the conversation) from bindings only.
    /// Every path is resolved by name against the card's DataContext at runtime, so renaming a
    /// view-model property silently breaks the binding.
    /// </summary>
    private static Control BuildInspectorRow()
    {
        // Trimmed with an ellipsis so that a long sender gives way to the date. The "*,Auto"
        // header columns size the date first and leave the rest to the sender.
        var sender = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        sender.Classes.Add("label");
        sender.Bind(TextBlock.TextProperty, new Binding("Who"));

        var date = new TextBlock
        {
            FontSize = 11.5
        };
        // Column 1 is the Auto column, so the date sits at the right edge. The sender keeps the
        // default column 0.
        Grid.SetColumn(date, 1);
        date.Classes.Add("muted");
        date.Bind(TextBlock.TextProperty, new Binding("When"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        header.Children.Add(sender);
        header.Children.Add(date);

        var subject = new TextBlock
        {
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subject.Classes.Add("muted");
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));

        var badgeText = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 1, 7, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = badgeText
        };
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBrush"));

        var body = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 19
        };
        body.Bind(TextBlock.TextProperty, new Binding("Reason"));

        // A SelectableTextBlock lets the raw header text be selected and copied. The font string
        // lists families in order, so a later one is used when an earlier one is unavailable.
        var headers = new SelectableTextBlock
        {
            Margin = new Thickness(0, 4, 0, 2),
            FontFamily = new FontFamily("Cascadia Code,Consolas,monospace"),
            FontSize = 11,
            LineHeight = 16,
            TextWrapping = TextWrapping.Wrap
        };
        headers.Classes.Add("muted");
        headers.Bind(TextBlock.TextProperty, new Binding("Evidence"));
        // The block shows only while ShowEvidence is true. The toggle below takes its caption and
        // command from the same DataContext, so the view model has to keep those three members in
        // step.
        headers.Bind(Visual.IsVisibleProperty, new Binding("ShowEvidence"));

        var headersToggleText = new TextBlock();
        headersToggleText.Bind(TextBlock.TextProperty, new Binding("EvidenceLabel"));

        var headersToggle = new Button
        {
            Content = headersToggleText
        };
        headersToggle.Classes.Add("link");
        headersToggle.Bind(Button.CommandProperty, new Binding("ToggleEvidenceCommand"));
        ToolTip.SetTip(headersToggle, "The headers threading used: Message-ID, In-Reply-To, References, thread, folder");

        var splitIcon = new PathIcon
        {
            Width = 11,
            Height = 11
        };
        // The geometry comes from a resource observable rather than a one-time lookup. It resolves
        // once the icon is in a tree that provides "IconSplit", and it follows any later change to
        // that resource.
        splitIcon.Bind(PathIcon.DataProperty, splitIcon.GetResourceObservable("IconSplit"));

        var splitContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        splitContent.Children.Add(splitIcon);
        splitContent.Children.Add(new TextBlock { Text = "Split here" });

        var split = new Button
        {
            Margin = new Thickness(8, 0, 0, 0),
            Content = splitContent
        };
        // Column 2 of "Auto,*,Auto" pins this button to the far right. The toggle keeps column 0,
        // and the star column takes the spare width between them.
        Grid.SetColumn(split, 2);
        split.Classes.Add("link");
        split.Bind(Button.CommandProperty, new Binding("SplitCommand"));
        // When CanSplit is false the button is hidden entirely rather than shown disabled.
        split.Bind(Visual.IsVisibleProperty, new Binding("CanSplit"));
        ToolTip.SetTip(split, "This email and everything after it become a separate conversation");

        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        actions.Children.Add(headersToggle);
        actions.Children.Add(split);

        var content = new StackPanel
        {
            Spacing = 5
        };
        content.Children.Add(header);
        content.Children.Add(subject);
        content.Children.Add(badge);
        content.Children.Add(body);
        content.Children.Add(headers);
        content.Children.Add(actions);

        // The bottom margin of 8 spaces out consecutive cards. The left border is 3 wide against 1
        // on the other sides.
        var card = new Border
        {
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(3, 1, 1, 1),
            Child = content
        };
        card.Classes.Add("card");
        // The same BadgeBrush colours both the badge and this border. The 3-pixel left edge forms
        // the accent stripe.
        card.Bind(Border.BorderBrushProperty, new Binding("BadgeBrush"));
        return card;
    }
}
