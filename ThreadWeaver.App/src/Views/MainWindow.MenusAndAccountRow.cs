/*
 * Event handlers and a code-built row for the main window's conversation list and account rows.
 * The copy handlers work on a bubble's MessageBubbleViewModel. The merge handler opens a modal
 * MergeWindow and applies the chosen target through Vm.Merge. BuildAccountRow returns a card whose
 * content binds by property name to whatever DataContext it is given, so one builder serves every
 * account row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views {
    public partial class MainWindow : Window {
        
        private async void OnCopyMessageClick(object? sender, RoutedEventArgs e) {
            await CopyText((sender as Control)?.DataContext as MessageBubbleViewModel);
        }
        
        /// <summary>
        /// A text selection inside the bubble wins: only the selected part is copied, and the whole
        /// message is copied only when nothing is selected.
        /// </summary>
        private async void OnCopyBubbleClick(object? sender, RoutedEventArgs e) {
            var text = BubbleText(sender);
            if (text != null && text.SelectionEnd != text.SelectionStart) {
                text.Copy();
                return;
            }
            await CopyText((sender as Control)?.DataContext as MessageBubbleViewModel);
        }
        
        private async void OnMergeClick(object? sender, RoutedEventArgs e) {
            // Invoked on anything other than a conversation row, the handler does nothing.
            if ((sender as Control)?.DataContext is not ConversationRowViewModel row) {
                return;
            }
            var dialog = new MergeWindow {
                DataContext = new MergeViewModel(Vm.Mail, row.Header, Vm.PeopleNow())
            };
            // ShowDialog gives default(long), which is 0, when the window closes without a result,
            // so 0 means no target was chosen.
            long target = await dialog.ShowDialog<long>(this);
            if (target != 0L) {
                Vm.Merge(row.Id, target);
            }
        }
        
        private Control BuildAccountRow() {
            var card = new Border {
                Margin = new Thickness(0, 10, 0, 4),
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1)
            };
            // Resource observables rather than one-off lookups, so the card follows a theme change
            // while it is shown.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("TwPill"));
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("TwCardBorder"));
            
            // Three columns: the stripe and the chevrons take their natural width, and the texts
            // take the rest.
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            card.Child = grid;
            
            var stripe = new Border {
                Width = 5,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 1, 10, 1)
            };
            Grid.SetColumn(stripe, 0);
            // This binding and the ones below name properties on the row's DataContext, not on the
            // window.
            stripe.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
            grid.Children.Add(stripe);
            
            var texts = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            
            // Long names are cut with an ellipsis rather than widening the card.
            var title = new TextBlock {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.Bind(TextBlock.ForegroundProperty, new Binding("AccentBrush"));
            texts.Children.Add(title);
            
            var subtitle = new TextBlock {
                FontSize = 11.5
            };
            subtitle.Classes.Add("muted");
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            texts.Children.Add(subtitle);
            
            // A plain Panel overlays both chevrons in one cell; their opposite IsVisible bindings
            // keep exactly one showing.
            var chevrons = new Panel {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(chevrons, 2);
            grid.Children.Add(chevrons);
            
            var chevronDown = new PathIcon {
                Data = this.FindResource("IconChevronDown") as Geometry,
                Width = 14,
                Height = 14
            };
            chevronDown.Bind(PathIcon.ForegroundProperty, chevronDown.GetResourceObservable("TwTextMuted"));
            chevronDown.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            chevrons.Children.Add(chevronDown);
            
            var chevronRight = new PathIcon {
                Data = this.FindResource("IconChevronRight") as Geometry,
                Width = 14,
                Height = 14
            };
            chevronRight.Bind(PathIcon.ForegroundProperty, chevronRight.GetResourceObservable("TwTextMuted"));
            // The leading "!" makes Avalonia bind the negation of IsExpanded.
            chevronRight.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
            chevrons.Children.Add(chevronRight);
            
            return card;
        }
    }
}
