/*
 * Builds a window whose size, styling and content all come from its paired XAML markup, loaded
 * during construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Views;

/// <summary>
/// Default Avalonia Window with a standard title bar; hosts the brand lab view.
/// </summary>
public class BrandLabWindow : Window
{
	public BrandLabWindow()
	{
		InitializeComponent();
	}

	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}
}
