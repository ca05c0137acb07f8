/*
 * Attached motion settings the theme's styles read: Live (inherited, set on the window) says that
 * motion may play in this tree, and Role names what part an element plays so a style can pick its
 * timing. Tokens() reads the app's motion tokens from the running application, or null when the
 * theme does not carry them.
 */
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Motion;

/// <summary>The part an element plays in the app's motion.</summary>
public enum ThemeMotionRole
{
	None,
	Card,
	Fill,
	Reading,
	Flyout,
}

public sealed class ThemeMotion : AvaloniaObject
{
	public static readonly AttachedProperty<bool> LiveProperty =
		AvaloniaProperty.RegisterAttached<ThemeMotion, Visual, bool>("Live", inherits: true);

	public static readonly AttachedProperty<ThemeMotionRole> RoleProperty =
		AvaloniaProperty.RegisterAttached<ThemeMotion, Visual, ThemeMotionRole>("Role");

	private ThemeMotion()
	{
	}

	public static bool GetLive(Visual visual) => visual.GetValue(LiveProperty);

	public static void SetLive(Visual visual, bool value) => visual.SetValue(LiveProperty, value);

	public static ThemeMotionRole GetRole(Visual visual) => visual.GetValue(RoleProperty);

	public static void SetRole(Visual visual, ThemeMotionRole value) => visual.SetValue(RoleProperty, value);

	/// <summary>The app's motion tokens, or null without an application or with tokens missing.</summary>
	public static AppMotionTokens? Tokens()
	{
		if (Application.Current is not { } app)
		{
			return null;
		}
		try
		{
			return AppMotionTokens.ReadFrom(app);
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}
}
