/*
 * A tip card registers ten string properties and one object property as Avalonia styled
 * properties. The constructor loads its markup, which binds each part to them by looking up the
 * ancestor ScenesTip, so setting a property from code or from a parent binding updates the card at
 * once. Each text part collapses when its string is null or empty, and the Extra presenter
 * collapses only when Extra is null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>Scenes tab правая колонка: карточка-подсказка по открытому диалогу.</summary>
public partial class ScenesTip : UserControl
{
    public static readonly StyledProperty<string?> HeadingProperty =
        AvaloniaProperty.Register<ScenesTip, string?>(nameof(Heading));

    /// <summary>
    /// Rendered as a second Run in the heading TextBlock, so it wraps together with Heading and has
    /// no visibility binding of its own.
    /// </summary>
    public static readonly StyledProperty<string?> HeadingSuffixProperty =
        AvaloniaProperty.Register<ScenesTip, string?>(nameof(HeadingSuffix));

    /// <summary>
    /// The whole key/value grid shows only when Key1 is non-empty, and Value1 shows whenever the
    /// grid does. Key2 and Value2 both follow Key2 alone, so a Value2 without a Key2 stays hidden,
    /// and a Key2 under an empty Key1 is never seen.
    /// </summary>
    public static readonly StyledProperty<string?> Key1Property = AvaloniaProperty.Register<ScenesTip, string?>(nameof(Key1));
    public static readonly StyledProperty<string?> Value1Property = AvaloniaProperty.Register<ScenesTip, string?>(nameof(Value1));
    public static readonly StyledProperty<string?> Key2Property = AvaloniaProperty.Register<ScenesTip, string?>(nameof(Key2));
    public static readonly StyledProperty<string?> Value2Property = AvaloniaProperty.Register<ScenesTip, string?>(nameof(Value2));
    public static readonly StyledProperty<string?> LineProperty = AvaloniaProperty.Register<ScenesTip, string?>(nameof(Line));
    public static readonly StyledProperty<string?> MonoProperty = AvaloniaProperty.Register<ScenesTip, string?>(nameof(Mono));
    public static readonly StyledProperty<string?> AdviceProperty = AvaloniaProperty.Register<ScenesTip, string?>(nameof(Advice));
    /// <summary>
    /// Its text block adds the caution class, whose style sets the Signal.Warn brush on top of the
    /// shared cardLine style.
    /// </summary>
    public static readonly StyledProperty<string?> CautionProperty = AvaloniaProperty.Register<ScenesTip, string?>(nameof(Caution));
    public static readonly StyledProperty<string?> QuietProperty = AvaloniaProperty.Register<ScenesTip, string?>(nameof(Quiet));
    /// <summary>
    /// Typed as object so that any content can be passed. The presenter hides only on null, so an
    /// empty string still takes a slot and the panel's 6-pixel spacing.
    /// </summary>
    public static readonly StyledProperty<object?> ExtraProperty = AvaloniaProperty.Register<ScenesTip, object?>(nameof(Extra));

    /// <summary>
    /// Builds the card's parts from the markup, so none of them exist before this call.
    /// </summary>
    public ScenesTip() { InitializeComponent(); }

    /// <summary>Заголовок карточки — имя действия.</summary>
    public string? Heading { get => GetValue(HeadingProperty); set => SetValue(HeadingProperty, value); }

    /// <summary>Хвост заголовка («⋯», при наличии черновика flow-секции) — Ink.Low, обычным начертанием.</summary>
    public string? HeadingSuffix { get => GetValue(HeadingSuffixProperty); set => SetValue(HeadingSuffixProperty, value); }

    public string? Key1 { get => GetValue(Key1Property); set => SetValue(Key1Property, value); }
    public string? Value1 { get => GetValue(Value1Property); set => SetValue(Value1Property, value); }
    public string? Key2 { get => GetValue(Key2Property); set => SetValue(Key2Property, value); }
    public string? Value2 { get => GetValue(Value2Property); set => SetValue(Value2Property, value); }

    /// <summary>Одна строка без подписей — Detail. Пусто → скрыта.</summary>
    public string? Line { get => GetValue(LineProperty); set => SetValue(LineProperty, value); }

    /// <summary>Строка монопространством (команда или превью текста).</summary>
    public string? Mono { get => GetValue(MonoProperty); set => SetValue(MonoProperty, value); }

    /// <summary>Предупреждение о неучтённом в тексте — только для thinking.</summary>
    public string? Advice { get => GetValue(AdviceProperty); set => SetValue(AdviceProperty, value); }

    /// <summary>Предостережение об опасном поведении — янтарное, только для bash.</summary>
    public string? Caution { get => GetValue(CautionProperty); set => SetValue(CautionProperty, value); }

    /// <summary>Подтверждение безопасного no-op — отдельная строка без пометок.</summary>
    public string? Quiet { get => GetValue(QuietProperty); set => SetValue(QuietProperty, value); }

    /// <summary>Экзотика параметров — свёрнутый <see cref="Expander"/> (сырой текст); null — скрыт.</summary>
    public object? Extra { get => GetValue(ExtraProperty); set => SetValue(ExtraProperty, value); }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
