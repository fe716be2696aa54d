/*
 * Builds the whole main window in code: window settings, then a two-column grid with a fixed
 * sidebar on the left and a detail pane on the right. The sidebar docks a header, a search row and
 * a status line around a list whose rows get a template chosen by row type. The detail pane stacks
 * a hint, a welcome card and the conversation view in one cell, and the view model's flags decide
 * which is visible. String binding paths resolve against whatever DataContext a control inherits,
 * and that changes twice below: the window's view model, then SelectedConversation, then its
 * Inspector. Colours follow the theme through resource observables, while icon shapes are looked
 * up once when built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Used both for the window icon and for the cropped logo images, so one asset feeds all three.
    /// </summary>
    private const string LogoUri = "avares://ThreadWeaver/Assets/logo.webp";

    /// <summary>
    /// A fixed brush for error text, and the only colour here that does not come from a theme
    /// resource, so it stays the same in dark and light.
    /// </summary>
    private static readonly IBrush ErrorBrush = new ImmutableSolidColorBrush(0xFFE5484D);

    /// <summary>
    /// Sets up the window and fills Content. It must run before the window is shown. Resources for
    /// the icon keys must already be reachable from the window, because CreateIcon looks them up
    /// only once, here.
    /// </summary>
    private void BuildLayout()
    {
        Title = "ThreadWeaver";
        Icon = new WindowIcon(AssetLoader.Open(new Uri(LogoUri)));
        Width = 1280;
        Height = 820;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Bound rather than assigned, so the background changes along with the theme resource.
        BindResource(this, BackgroundProperty, "TwWindowBackground");

        // Column 0 is fixed at 350 px and column 1 takes the rest. With MinWidth 900, the detail
        // pane never gets less than 550 px.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("350,*") };
        Content = root;

        // BuildSidebar places itself in column 0 and BuildDetail places itself in column 1, so the
        // order they are added in does not decide where they sit.
        root.Children.Add(BuildSidebar());
        root.Children.Add(BuildDetail());
    }

    /// <summary>
    /// Returns the left column. Its DockPanel relies on the order children are added: header and
    /// search row dock to the top in that order, the status line docks to the bottom, and the list,
    /// added last, fills whatever space is left.
    /// </summary>
    private Border BuildSidebar()
    {
        // A right-edge border of 1 px draws the divider between the sidebar and the detail pane.
        var sidebar = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(sidebar, 0);
        BindResource(sidebar, Border.BackgroundProperty, "TwSidebarBackground");
        BindResource(sidebar, Border.BorderBrushProperty, "TwDivider");

        var dock = new DockPanel();
        sidebar.Child = dock;

        // Header: logo, wordmark and tagline, theme and settings buttons.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16, 16, 12, 12)
        };
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        // The white frame stays white in both themes, so the logo always has a light background
        // behind it.
        var logoFrame = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Image { Height = 28, Width = 56, Stretch = Stretch.Uniform, Source = LoadLogoMark() }
        };
        Grid.SetColumn(logoFrame, 0);
        header.Children.Add(logoFrame);

        var titleStack = new StackPanel
        {
            Margin = new Thickness(10, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleStack, 1);
        header.Children.Add(titleStack);

        // Two Runs in one TextBlock let "Thread" and "Weaver" take different theme brushes while
        // wrapping and measuring as one word.
        var wordmark = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold, LineHeight = 23 };
        var threadRun = new Run { Text = "Thread" };
        BindResource(threadRun, TextElement.ForegroundProperty, "TwWordmarkThread");
        wordmark.Inlines!.Add(threadRun);
        var weaverRun = new Run { Text = "Weaver" };
        BindResource(weaverRun, TextElement.ForegroundProperty, "TwWordmarkWeaver");
        wordmark.Inlines!.Add(weaverRun);
        titleStack.Children.Add(wordmark);

        var tagline = new TextBlock
        {
            FontSize = 11,
            Text = "Your email history, untangled.",
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        tagline.Classes.Add("muted");
        titleStack.Children.Add(tagline);

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(toolbar, 2);
        header.Children.Add(toolbar);

        // Uses the view model's command, while the settings button next to it uses a Click handler
        // on the window.
        var themeButton = new Button();
        themeButton.Classes.Add("ghost");
        themeButton.Classes.Add("icon");
        BindTo(themeButton, Button.CommandProperty, "ToggleThemeCommand");
        ToolTip.SetTip(themeButton, "Switch between dark and light");
        // Both icons overlap in one Panel and each is shown by its own flag. The sun shows while
        // IsDark and the moon while IsLight, so exactly one is visible only if the view model
        // keeps those flags opposite.
        var themeIcons = new Panel();
        var sunIcon = CreateIcon("IconSun", 16);
        BindTo(sunIcon, IsVisibleProperty, "IsDark");
        themeIcons.Children.Add(sunIcon);
        var moonIcon = CreateIcon("IconMoon", 15);
        BindTo(moonIcon, IsVisibleProperty, "IsLight");
        themeIcons.Children.Add(moonIcon);
        themeButton.Content = themeIcons;
        toolbar.Children.Add(themeButton);

        var settingsButton = new Button();
        settingsButton.Classes.Add("ghost");
        settingsButton.Classes.Add("icon");
        settingsButton.Click += OnSettingsClick;
        ToolTip.SetTip(settingsButton, "Settings");
        settingsButton.Content = CreateIcon("IconCog", 17);
        toolbar.Children.Add(settingsButton);

        // Search box and new conversation button.
        var searchRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(16, 0, 16, 10)
        };
        DockPanel.SetDock(searchRow, Dock.Top);
        dock.Children.Add(searchRow);

        // TextBox.Text binds two-way by default, so each edit is pushed into SearchText.
        var searchBox = new TextBox { PlaceholderText = "Search people and conversations…" };
        searchBox.Classes.Add("search");
        BindTo(searchBox, TextBox.TextProperty, "SearchText");
        var searchIcon = CreateIcon("IconSearch", 15);
        searchIcon.Margin = new Thickness(11, 0, 0, 0);
        BindResource(searchIcon, TemplatedControl.ForegroundProperty, "TwTextMuted");
        // InnerLeftContent puts the magnifier inside the text box border, to the left of the typed
        // text.
        searchBox.InnerLeftContent = searchIcon;
        searchRow.Children.Add(searchBox);

        // The square 40×40 size with zero padding and centred content keeps the pencil icon
        // centred at any theme padding.
        var newConversationButton = new Button
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = CreateIcon("IconPencil", 16)
        };
        Grid.SetColumn(newConversationButton, 1);
        newConversationButton.Classes.Add("accent");
        newConversationButton.Click += OnNewConversationClick;
        ToolTip.SetTip(newConversationButton, "New conversation");
        searchRow.Children.Add(newConversationButton);

        // Status line at the bottom of the sidebar.
        var statusBar = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(18, 8, 18, 8)
        };
        DockPanel.SetDock(statusBar, Dock.Bottom);
        BindResource(statusBar, Border.BorderBrushProperty, "TwDivider");
        var statusText = new TextBlock { FontSize = 11.5 };
        statusText.Classes.Add("muted");
        // Status text comes from the window's view model, because the sidebar never changes its
        // DataContext.
        BindTo(statusText, TextBlock.TextProperty, "StatusText");
        statusBar.Child = statusText;
        dock.Children.Add(statusBar);

        // The selected item is bound so the view model learns which row is picked. The detail pane
        // reacts through flags such as HasConversation.
        var list = new ListBox();
        list.Classes.Add("sidebar");
        BindTo(list, ItemsControl.ItemsSourceProperty, "SidebarItems");
        BindTo(list, SelectingItemsControl.SelectedItemProperty, "SelectedSidebarItem");
        // Each FuncDataTemplate is chosen by the runtime type of the item. The lambda ignores the
        // item because the built row gets it as DataContext and binds to it itself. A new row view
        // model type needs its own template here.
        list.DataTemplates.Add(new FuncDataTemplate<AccountRowViewModel>((_, _) => BuildAccountRow()));
        list.DataTemplates.Add(new FuncDataTemplate<NewsletterRowViewModel>((_, _) => BuildNewsletterRow()));
        list.DataTemplates.Add(new FuncDataTemplate<PersonRowViewModel>((_, _) => BuildPersonRow()));
        list.DataTemplates.Add(new FuncDataTemplate<ConversationRowViewModel>((_, _) => BuildConversationRow()));
        dock.Children.Add(list);

        return sidebar;
    }

    /// <summary>
    /// Returns the right column. Its three overlapping children bind their visibility to flags on
    /// the window's view model.
    /// </summary>
    private Panel BuildDetail()
    {
        // All three children share the same cell and rely on the view model's visibility flags.
        // For the layout to work, at most one of ShowPickOne, ShowWelcome or
        // HasConversation should be true at a time.
        var detail = new Panel();
        // Column 1 of the root grid, the "*" column.
        Grid.SetColumn(detail, 1);

        var hint = new TextBlock
        {
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Choose a conversation on the left."
        };
        BindTo(hint, IsVisibleProperty, "ShowPickOne");
        hint.Classes.Add("muted");
        detail.Children.Add(hint);

        detail.Children.Add(BuildWelcomeCard());
        detail.Children.Add(BuildConversationView());

        return detail;
    }

    /// <summary>
    /// Builds the card shown when ShowWelcome is true. Its buttons either call window handlers or
    /// the view model's sample command.
    /// </summary>
    private Border BuildWelcomeCard()
    {
        // MaxWidth 560 with centre alignment keeps the card a fixed reading width in the middle of
        // the pane, however wide the window is.
        var card = new Border
        {
            MaxWidth = 560,
            Padding = new Thickness(36, 32, 36, 32),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindTo(card, IsVisibleProperty, "ShowWelcome");
        card.Classes.Add("card");

        var stack = new StackPanel { Spacing = 14 };
        card.Child = stack;

        // Same crop as the sidebar logo, drawn at twice the size: 112×56 against 56×28.
        stack.Children.Add(new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 8, 10, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Image { Height = 56, Width = 112, Stretch = Stretch.Uniform, Source = LoadLogoMark() }
        });

        stack.Children.Add(new TextBlock
        {
            FontSize = 26,
            FontWeight = FontWeight.Bold,
            Text = "Your email history, untangled.",
            TextWrapping = TextWrapping.Wrap
        });

        var intro = new TextBlock
        {
            FontSize = 14,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap,
            Text = "ThreadWeaver reads your mail and shows it by person, then by conversation. Start by importing some saved email. Or connect a mailbox (Microsoft 365, Outlook.com, IMAP or POP3) with the cog ▸ Accounts."
        };
        intro.Classes.Add("muted");
        stack.Children.Add(intro);

        var actions = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        stack.Children.Add(actions);

        // The folder and file imports use Click handlers on the window, while the sample import
        // goes through ImportSampleCommand.
        var importFolderButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = CreateIconLabel("IconFolder", 15, 9, new TextBlock { Text = "Import a folder of .eml files…" })
        };
        importFolderButton.Classes.Add("ghost");
        importFolderButton.Click += OnImportFolderClick;
        // While work is running (CanImport false), all three import and sample buttons are disabled.
        // This keeps two loads from starting together.
        BindTo(importFolderButton, IsEnabledProperty, "CanImport");
        actions.Children.Add(importFolderButton);

        var importFileButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = CreateIconLabel("IconDownload", 15, 9, new TextBlock { Text = "Import a file: Outlook .pst, mbox or .eml…" })
        };
        importFileButton.Classes.Add("ghost");
        importFileButton.Click += OnImportFileClick;
        BindTo(importFileButton, IsEnabledProperty, "CanImport");
        actions.Children.Add(importFileButton);

        var sampleButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = CreateIconLabel("IconSparkle", 15, 9, new TextBlock { Text = "Try it with sample mail" })
        };
        sampleButton.Classes.Add("ghost");
        // This button has both Command and IsEnabled bound, so it is enabled only when CanImport
        // is true and the command can execute.
        BindTo(sampleButton, Button.CommandProperty, "ImportSampleCommand");
        BindTo(sampleButton, IsEnabledProperty, "CanImport");
        actions.Children.Add(sampleButton);

        var footnote = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = "Gmail exports mbox through Google Takeout; Thunderbird and Apple Mail can export mbox too. Your files are only read, never changed."
        };
        footnote.Classes.Add("muted");
        stack.Children.Add(footnote);

        return card;
    }

    /// <summary>
    /// Returns the conversation view. The host's visibility binds against the window's view model,
    /// because the host's DataContext is still inherited from the window.
    /// </summary>
    private Panel BuildConversationView()
    {
        var host = new Panel();
        BindTo(host, IsVisibleProperty, "HasConversation");

        // A 3×2 grid: header, messages and reply bar fill rows 0 to 2 of column 0, and the
        // inspector spans all three rows in column 1. Column 1 is Auto, so when the inspector is
        // hidden it takes no width and the messages get it all.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        // Everything below this grid binds against the selected conversation, not the window's
        // view model. That is why paths such as Topic, Items and CanCompose resolve there.
        BindTo(grid, DataContextProperty, "SelectedConversation");
        host.Children.Add(grid);

        // Each builder sets its own row or column, so the order of these four adds only affects
        // z-order, not placement.
        grid.Children.Add(BuildConversationHeader());
        grid.Children.Add(BuildMessageList());
        grid.Children.Add(BuildReplyBar());
        grid.Children.Add(BuildInspector());

        return host;
    }

    /// <summary>
    /// Builds the title block and action buttons above the messages. Every path binds against the
    /// selected conversation.
    /// </summary>
    private Border BuildConversationHeader()
    {
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(32, 20, 28, 16)
        };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BorderBrushProperty, "TwDivider");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Child = grid;

        var info = new StackPanel { Spacing = 6 };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var title = new TextBlock { FontSize = 26, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        BindTo(title, TextBlock.TextProperty, "Topic");
        // The title's tooltip shows CodeText, which differs from the Topic shown as the title.
        BindTo(title, ToolTip.TipProperty, "CodeText");
        info.Children.Add(title);

        // A WrapPanel lets participants, attachments and labels move onto further lines when the
        // header is narrow, instead of being clipped.
        var facts = new WrapPanel { Orientation = Orientation.Horizontal };
        info.Children.Add(facts);

        var participants = new TextBlock
        {
            FontSize = 13.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 4)
        };
        BindTo(participants, TextBlock.TextProperty, "MetaText");
        participants.Classes.Add("muted");
        facts.Children.Add(participants);

        var attachments = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        BindTo(attachments, IsVisibleProperty, "HasAttachments");
        var paperclip = CreateIcon("IconPaperclip", 13);
        BindResource(paperclip, TemplatedControl.ForegroundProperty, "TwTextMuted");
        attachments.Children.Add(paperclip);
        var attachmentsText = new TextBlock { FontSize = 13.5 };
        BindTo(attachmentsText, TextBlock.TextProperty, "AttachmentText");
        attachmentsText.Classes.Add("muted");
        attachments.Children.Add(attachmentsText);
        facts.Children.Add(attachments);

        // Each string in Folders becomes a chip from BuildLabelChip, laid out in the panel from
        // BuildLabelsPanel. An empty list leaves nothing visible.
        var labels = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildLabelsPanel()),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildLabelChip())
        };
        BindTo(labels, ItemsControl.ItemsSourceProperty, "Folders");
        facts.Children.Add(labels);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        // IsChecked binds two-way by default, so pressing the toggle flips IsInspecting. That same
        // flag shows the inspector, and the inspector's Close button also changes it, through
        // ToggleInspectorCommand.
        var inspectorToggle = new ToggleButton
        {
            Padding = new Thickness(9, 7, 9, 7),
            Content = CreateIcon("IconInfo", 15)
        };
        inspectorToggle.Classes.Add("ghost");
        BindTo(inspectorToggle, ToggleButton.IsCheckedProperty, "IsInspecting");
        ToolTip.SetTip(inspectorToggle, "Why are these emails together? Opens the conversation inspector");
        actions.Children.Add(inspectorToggle);

        // The label text is bound, so the view model can change the button's wording without
        // rebuilding the button.
        var summarizeLabel = new TextBlock();
        BindTo(summarizeLabel, TextBlock.TextProperty, "SummariseLabel");
        var summarizeButton = new Button { Content = CreateIconLabel("IconSparkle", 13, 7, summarizeLabel) };
        summarizeButton.Classes.Add("ghost");
        BindTo(summarizeButton, Button.CommandProperty, "SummariseCommand");
        // When IsEnabled is bound directly as well as the Command, the button is enabled only if
        // CanSummarise is true and the command can execute.
        BindTo(summarizeButton, IsEnabledProperty, "CanSummarise");
        ToolTip.SetTip(summarizeButton, "Summarise this conversation with Claude (sends its cleaned text, never attachments)");
        actions.Children.Add(summarizeButton);

        return header;
    }

    /// <summary>
    /// Builds the scrolling column with the summary card on top and the message items below.
    /// Horizontal scrolling is turned off, so wrapped text is measured against the viewport width
    /// instead of growing sideways without limit.
    /// </summary>
    private ScrollViewer BuildMessageList()
    {
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(scroller, 1);

        // With MaxWidth 940 and the default stretch alignment, wide windows keep a 940 px column
        // centred in the pane.
        var stack = new StackPanel
        {
            Margin = new Thickness(32, 18, 32, 28),
            MaxWidth = 940,
            Spacing = 4
        };
        scroller.Content = stack;

        // The whole card shows only while ShowSummaryCard is true. Inside it, each part has its
        // own flag, so a running summary, an old summary, a stale notice and an error can appear
        // together.
        var summary = new Border { Margin = new Thickness(0, 0, 0, 8) };
        summary.Classes.Add("summary");
        BindTo(summary, IsVisibleProperty, "ShowSummaryCard");
        stack.Children.Add(summary);

        var summaryStack = new StackPanel { Spacing = 6 };
        summary.Child = summaryStack;

        var summaryHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        summaryStack.Children.Add(summaryHeader);

        var summaryIcon = CreateIcon("IconSparkle", 12);
        BindResource(summaryIcon, TemplatedControl.ForegroundProperty, "TwSummaryLabel");
        summaryHeader.Children.Add(summaryIcon);

        var summaryLabel = new TextBlock { Text = "SUMMARY" };
        summaryLabel.Classes.Add("label");
        BindResource(summaryLabel, TextBlock.ForegroundProperty, "TwSummaryLabel");
        summaryHeader.Children.Add(summaryLabel);

        var summaryMeta = new TextBlock { FontSize = 11 };
        summaryMeta.Classes.Add("muted");
        BindTo(summaryMeta, TextBlock.TextProperty, "SummaryMeta");
        // The meta text shares HasSummary with the summary body, so it appears only alongside an
        // actual summary.
        BindTo(summaryMeta, IsVisibleProperty, "HasSummary");
        summaryHeader.Children.Add(summaryMeta);

        var reading = new TextBlock { Text = "Reading the conversation…", FontSize = 13.5 };
        reading.Classes.Add("muted");
        BindTo(reading, IsVisibleProperty, "IsSummarising");
        summaryStack.Children.Add(reading);

        // Selectable, so the summary can be copied. It is bound through TextBlock.TextProperty,
        // which SelectableTextBlock inherits.
        var summaryText = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 21
        };
        BindTo(summaryText, TextBlock.TextProperty, "Summary");
        BindTo(summaryText, IsVisibleProperty, "HasSummary");
        summaryStack.Children.Add(summaryText);

        var stale = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        BindTo(stale, IsVisibleProperty, "IsOutOfDate");
        summaryStack.Children.Add(stale);

        var staleText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        BindTo(staleText, TextBlock.TextProperty, "OutOfDateText");
        staleText.Classes.Add("muted");
        stale.Children.Add(staleText);

        // Runs the same SummariseCommand as the header button and is gated by the same
        // CanSummarise flag, so both stay in step.
        var updateButton = new Button { Content = new TextBlock { Text = "Update summary" } };
        updateButton.Classes.Add("link");
        BindTo(updateButton, Button.CommandProperty, "SummariseCommand");
        BindTo(updateButton, IsEnabledProperty, "CanSummarise");
        stale.Children.Add(updateButton);

        var summaryError = new TextBlock
        {
            Foreground = ErrorBrush,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap
        };
        BindTo(summaryError, TextBlock.TextProperty, "SummaryError");
        BindTo(summaryError, IsVisibleProperty, "HasSummaryError");
        summaryStack.Children.Add(summaryError);

        // Items mixes two item types, and each gets its template by runtime type: date separators
        // and message bubbles.
        var messages = new ItemsControl();
        BindTo(messages, ItemsControl.ItemsSourceProperty, "Items");
        messages.DataTemplates.Add(new FuncDataTemplate<DateSeparatorViewModel>((_, _) => BuildDateSeparator()));
        messages.DataTemplates.Add(new FuncDataTemplate<MessageBubbleViewModel>((_, _) => BuildMessageBubble()));
        stack.Children.Add(messages);

        return scroller;
    }

    /// <summary>
    /// Builds the composer, the hint line and the send status under the messages in row 2.
    /// </summary>
    private Border BuildReplyBar()
    {
        var bar = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(32, 12, 32, 16)
        };
        Grid.SetRow(bar, 2);
        BindResource(bar, Border.BorderBrushProperty, "TwDivider");

        var stack = new StackPanel { MaxWidth = 940, Spacing = 6 };
        bar.Child = stack;

        // Only the composer row hides when CanCompose is false. The hint and status lines below it
        // keep their own visibility.
        var composer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        BindTo(composer, IsVisibleProperty, "CanCompose");
        stack.Children.Add(composer);

        // AcceptsReturn makes a plain Enter insert a new line, so sending needs Ctrl+Enter. The
        // box grows from 44 to 180 px before it scrolls.
        var replyBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 44,
            MaxHeight = 180,
            PlaceholderText = "Write a reply…  (Ctrl+Enter to send)",
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 11, 14, 11),
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(replyBox, 0);
        BindTo(replyBox, TextBox.TextProperty, "DraftText");
        BindResource(replyBox, TemplatedControl.BackgroundProperty, "TwInput");
        BindResource(replyBox, TemplatedControl.BorderBrushProperty, "TwCardBorder");
        // A KeyBinding is not part of the visual tree and inherits no DataContext. Its binding
        // therefore uses the reply box as Source and reads DataContext.SendCommand through it,
        // which reaches the selected conversation.
        var sendKey = new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+Enter") };
        sendKey.Bind(KeyBinding.CommandProperty, new Binding("DataContext.SendCommand") { Source = replyBox });
        replyBox.KeyBindings.Add(sendKey);
        composer.Children.Add(replyBox);

        var sendIcon = CreateIcon("IconSend", 18);
        sendIcon.Margin = new Thickness(3, 0, 0, 0);
        // At 44 px it matches the reply box's MinHeight. Bottom alignment keeps it level with the
        // last line as the box grows.
        var sendButton = new Button
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = sendIcon
        };
        Grid.SetColumn(sendButton, 1);
        sendButton.Classes.Add("accent");
        BindTo(sendButton, Button.CommandProperty, "SendCommand");
        ToolTip.SetTip(sendButton, "Send (Ctrl+Enter)");
        composer.Children.Add(sendButton);

        var composeHint = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0, 6, 0)
        };
        BindTo(composeHint, TextBlock.TextProperty, "ComposeHint");
        composeHint.Classes.Add("muted");
        stack.Children.Add(composeHint);

        // Both text blocks below show the same SendStatus. Opposite flags, SendStatusIsError and
        // its negation "!SendStatusIsError", decide whether it shows as muted info or as wrapped
        // red error text. Exactly one shows while HasSendStatus is true.
        var sendStatus = new Panel { Margin = new Thickness(6, 0, 6, 0) };
        BindTo(sendStatus, IsVisibleProperty, "HasSendStatus");
        stack.Children.Add(sendStatus);

        var statusInfo = new TextBlock { FontSize = 12 };
        BindTo(statusInfo, TextBlock.TextProperty, "SendStatus");
        statusInfo.Classes.Add("muted");
        BindTo(statusInfo, IsVisibleProperty, "!SendStatusIsError");
        sendStatus.Children.Add(statusInfo);

        var statusError = new TextBlock
        {
            Foreground = ErrorBrush,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        BindTo(statusError, TextBlock.TextProperty, "SendStatus");
        BindTo(statusError, IsVisibleProperty, "SendStatusIsError");
        sendStatus.Children.Add(statusError);

        return bar;
    }

    /// <summary>
    /// Builds the 400 px side panel that explains why the emails were grouped. It is visible while
    /// IsInspecting is true, in column 1 across all three rows.
    /// </summary>
    private Border BuildInspector()
    {
        var inspector = new Border
        {
            Width = 400,
            BorderThickness = new Thickness(1, 0, 0, 0)
        };
        Grid.SetColumn(inspector, 1);
        Grid.SetRowSpan(inspector, 3);
        BindTo(inspector, IsVisibleProperty, "IsInspecting");
        BindResource(inspector, Border.BackgroundProperty, "TwSidebarBackground");
        BindResource(inspector, Border.BorderBrushProperty, "TwDivider");

        // Header docks to the top and the scroller, added last, fills the rest.
        var dock = new DockPanel();
        inspector.Child = dock;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(20, 18, 12, 10)
        };
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        var heading = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        var infoIcon = CreateIcon("IconInfo", 16);
        BindResource(infoIcon, TemplatedControl.ForegroundProperty, "TwAccent");
        heading.Children.Add(infoIcon);
        heading.Children.Add(new TextBlock
        {
            Text = "Why these emails are together",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        });
        header.Children.Add(heading);

        var closeButton = new Button { Content = new TextBlock { Text = "Close" } };
        Grid.SetColumn(closeButton, 1);
        closeButton.Classes.Add("link");
        // Bound to the conversation's own command, because this button sits outside the stack that
        // switches to the Inspector context below.
        BindTo(closeButton, Button.CommandProperty, "ToggleInspectorCommand");
        ToolTip.SetTip(closeButton, "Close the inspector");
        header.Children.Add(closeButton);

        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        dock.Children.Add(scroller);

        var stack = new StackPanel { Margin = new Thickness(20, 0, 20, 24), Spacing = 12 };
        // This second DataContext switch scopes the inspector cards to the conversation's
        // Inspector object. The close button above it stays on the conversation and so reaches
        // ToggleInspectorCommand.
        BindTo(stack, DataContextProperty, "Inspector");
        scroller.Content = stack;

        var listCard = new Border { Padding = new Thickness(14, 12, 14, 12) };
        listCard.Classes.Add("card");
        var listStack = new StackPanel { Spacing = 6 };
        listCard.Child = listStack;
        var listLabel = new TextBlock { Text = "IN THE LIST" };
        listLabel.Classes.Add("label");
        BindResource(listLabel, TextBlock.ForegroundProperty, "TwTextMuted");
        listStack.Children.Add(listLabel);
        var listExplanation = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 19
        };
        BindTo(listExplanation, TextBlock.TextProperty, "Placement");
        listStack.Children.Add(listExplanation);
        stack.Children.Add(listCard);

        // Each string in Notes becomes a row from BuildReasonRow. The whole list hides when
        // HasNotes is false.
        var reasons = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildReasonRow())
        };
        BindTo(reasons, ItemsControl.ItemsSourceProperty, "Notes");
        BindTo(reasons, IsVisibleProperty, "HasNotes");
        stack.Children.Add(reasons);

        var rowsHeader = new StackPanel { Spacing = 4 };
        var rowsLabel = new TextBlock { Text = "EACH EMAIL" };
        rowsLabel.Classes.Add("label");
        BindResource(rowsLabel, TextBlock.ForegroundProperty, "TwTextMuted");
        rowsHeader.Children.Add(rowsLabel);
        var rowsSummary = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        BindTo(rowsSummary, TextBlock.TextProperty, "Tally");
        rowsSummary.Classes.Add("muted");
        rowsHeader.Children.Add(rowsSummary);
        // Shown only while HasWeakLinks is true. The text describes the per-row split action built
        // by BuildInspectorRow.
        var concernsHint = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = "Amber and red are the ones to check. If one doesn't belong, Split here moves it (and everything after it) into its own conversation."
        };
        BindTo(concernsHint, IsVisibleProperty, "HasWeakLinks");
        concernsHint.Classes.Add("muted");
        rowsHeader.Children.Add(concernsHint);
        stack.Children.Add(rowsHeader);

        // One templated row per InspectorRowViewModel in Rows.
        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<InspectorRowViewModel>((_, _) => BuildInspectorRow())
        };
        BindTo(rows, ItemsControl.ItemsSourceProperty, "Rows");
        stack.Children.Add(rows);

        // Uses a Click handler on the window, not a binding, so the Inspector DataContext around
        // it does not affect it.
        var mergeButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = CreateIconLabel("IconMerge", 13, 7, new TextBlock { Text = "Merge into another conversation…" })
        };
        mergeButton.Classes.Add("ghost");
        mergeButton.Click += OnInspectorMergeClick;
        ToolTip.SetTip(mergeButton, "Move every email of this conversation into another one");
        stack.Children.Add(mergeButton);

        return inspector;
    }

    /// <summary>
    /// Looks up the key from the window's resource scope and follows it as an observable. When a
    /// resource changes, for example on a theme switch, the bound property updates without
    /// rebuilding the control.
    /// </summary>
    private void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, this.GetResourceObservable(key));

    /// <summary>
    /// A plain path binding resolved against the target's inherited DataContext. The binding mode
    /// is each property's default, which is two-way for properties such as TextBox.Text,
    /// SelectedItem and IsChecked.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// Reads the geometry once at creation, with no live update. If the key is missing or is not a
    /// Geometry, the cast gives null and the icon draws nothing. Colour still comes from
    /// Foreground, which callers may bind separately.
    /// </summary>
    private PathIcon CreateIcon(string key, double size) =>
        new() { Data = this.FindResource(key) as Geometry, Width = size, Height = size };

    /// <summary>
    /// Lays out an icon and a caller-supplied label side by side. The label can be any control,
    /// such as a bound TextBlock.
    /// </summary>
    private StackPanel CreateIconLabel(string iconKey, double iconSize, double spacing, Control label)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        panel.Children.Add(CreateIcon(iconKey, iconSize));
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// Opens and decodes the logo asset again on each call, so the sidebar and welcome card get
    /// separate bitmaps. PixelRect takes x, y, width and height, so the crop starts at pixel (100,
    /// 215) and is 1095×550. That is close to 2:1, which the 56×28 and 112×56 Uniform image boxes
    /// match with little empty margin.
    /// </summary>
    private static CroppedBitmap LoadLogoMark() =>
        new(new Bitmap(AssetLoader.Open(new Uri(LogoUri))), new PixelRect(100, 215, 1095, 550));
}
