/*
 * Builds in code the layout used to pick a difficulty tier: a grid with even spacing, plus a card
 * template whose data context is a DifficultyTierItem. The card does not handle selection itself.
 * Its radio marker only reflects whether the ListBoxItem around it is selected, so clicking
 * anywhere on the card selects the tier. The count line shows only when TotalLabel has text. The
 * fit button shows only when IsOutsideBand is true, and it runs the item's TightenToBandCommand.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Shell.Infrastructure;
using DradeDor.Shell.Navigation;
using DradeDor.Sections.NewLikeness.Services;
using DradeDor.Sections.NewLikeness.ViewModels;
using Calletec.Core.Models;
using Calletec.Worker.FilePicker;
using Calletec.Worker.Pipeline;
using static DradeDor.Sections.NewLikeness.Services.NewLikenessStrings;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessView : UserControl, IDisposable
{
    /// <summary>
    /// 單選卡片的容器：UniformGrid，行列間距皆為 8。
    /// </summary>
    private static Control BuildBandSpread() => new UniformGrid
    {
        Classes = { "radioCards" },
        ColumnSpacing = 8,
        RowSpacing = 8
    };

    /// <summary>
    /// 單選「卡片」模板：RadioButton 本體 HitTest 關掉（整張卡片被選）；
    /// 名稱 + 數字行；未就緒時名稱套上 unready。
    /// </summary>
    private static Control BuildSelectChoiceCard()
    {
        // The name sits in the stretching middle column, so long tier names take the width left
        // over by the marker and the button.
        var nameText = new TextBlock
        {
            [Grid.ColumnProperty] = 1, Classes = { "cardName" }, VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding(nameof(DifficultyTierItem.DisplayName))
        };
        // Turns on the "unready" style class while IsUnready is true and removes it when it
        // becomes false.
        nameText.BindClass("unready", new Binding(nameof(DifficultyTierItem.IsUnready)), null!);

        // The columns are the marker, the text and the button. The rows are the name and the count
        // line. The button spans both rows, so it stays centred against the whole card even when
        // the count line is hidden.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children =
            {
                new RadioButton
                {
                    // The marker cannot take focus or clicks, so input goes to the ListBoxItem.
                    // IsChecked follows that item's IsSelected, so the marker and the list
                    // selection never disagree.
                    [Grid.ColumnProperty] = 0, Focusable = false, IsHitTestVisible = false,
                    MinWidth = 0, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top,
                    [!InputElement.IsEnabledProperty] = new Binding(nameof(DifficultyTierItem.IsSelectable)),
                    [!ToggleButton.IsCheckedProperty] = new Binding(nameof(ListBoxItem.IsSelected))
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
                    }
                },
                nameText,
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1, [Grid.RowProperty] = 1, Classes = { "cardLine" }, Margin = new Thickness(0, 2, 0, 0),
                    [!TextBlock.TextProperty] = new Binding(nameof(DifficultyTierItem.TotalLabel)),
                    [!Visual.IsVisibleProperty] = new Binding(nameof(DifficultyTierItem.TotalLabel))
                    {
                        Converter = StringConverters.IsNotNullOrEmpty
                    }
                },
                new Button
                {
                    [Grid.RowProperty] = 0, [Grid.RowSpanProperty] = 2, [Grid.ColumnProperty] = 2, Margin = new Thickness(BandFitGutter, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    [!ContentControl.ContentProperty] = new Binding(nameof(DifficultyTierItem.FitLabel)),
                    [!Button.CommandProperty] = new Binding(nameof(DifficultyTierItem.TightenToBandCommand)),
                    [!Visual.IsVisibleProperty] = new Binding(nameof(DifficultyTierItem.IsOutsideBand)),
                    [!AutomationProperties.HelpTextProperty] = new Binding(nameof(DifficultyTierItem.FittingTip))
                }
            }
        };
    }
}
