/*
 * Builds the screen's static templates: three button-content templates from one factory, plus a
 * panel template that creates a VirtualizingWrapPanel. Each content template makes a horizontal
 * row holding a named Path and a named TextBlock, and registers both in the template's name scope.
 * The caption is bound to the data context, and the path's geometry follows a resource key.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using DradeDor.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessView : UserControl, IDisposable
{
    // 「写真を追加」ボタンの中身
    internal static readonly IDataTemplate AddPhotographsContentTemplate =
        CreateGlyphAndWordTemplate("AddPhotographsGlyph", "AddPhotographsWord", "Icon.Add");

    // 「フォルダーを選ぶ」ボタンの中身
    internal static readonly IDataTemplate ChooseFolderContentTemplate =
        CreateGlyphAndWordTemplate("ChooseFolderGlyph", "ChooseFolderWord", "Icon.Folder");

    // 「ウィンドウを録画」ボタンの中身
    internal static readonly IDataTemplate RecordAWindowContentTemplate =
        CreateGlyphAndWordTemplate("RecordAWindowGlyph", "RecordAWindowWord", "Icon.Video");

    // タイル一覧の並べ方
    internal static readonly ITemplate<Panel?> TileItemsPanelTemplate =
        new FuncTemplate<Panel?>(() => new VirtualizingWrapPanel());

    // 横並びのアイコンと文言。アイコンの塗りは文言の前景色に合わせる。
    private static FuncDataTemplate<object?> CreateGlyphAndWordTemplate(string glyphName, string wordName, string iconKey) =>
        new((_, scope) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d,
            };

            var glyph = new Path
            {
                Name = glyphName,
                Width = 16d,
                Height = 16d,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Registering the glyph makes it findable by this name inside each instantiated
            // template.
            scope.Register(glyphName, glyph);
            // The resource observable resolves iconKey through the glyph's own lookup, so Data
            // updates when the glyph joins the tree and whenever that resource changes.
            glyph.Bind(Path.DataProperty, glyph.GetResourceObservable(iconKey));

            // An empty Binding binds Text to the DataContext itself, so the content object becomes
            // the caption.
            var word = new TextBlock
            {
                Name = wordName,
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding(),
            };
            scope.Register(wordName, word);

            // Foreground is inherited, so the word's value follows the button's state, and the
            // fill tracks it.
            glyph.Bind(Shape.FillProperty, word.GetObservable(TextBlock.ForegroundProperty));

            // The glyph is added first, so it sits left of the caption.
            panel.Children.Add(glyph);
            panel.Children.Add(word);
            return panel;
        });
}
