/*
 * A path's display form: a zero-width space after each separator, so a long path wraps at its
 * folders instead of mid-name. Strip takes the marks out again, for copying.
 */
namespace DradeDor.Controls;

public static class PathSoftBreaks
{
	/// <summary>The soft-break mark.</summary>
	public const char Mark = '\u200B';

	public static bool IsMark(char c) => c == Mark;

	public static string DisplayForm(string path)
	{
		ArgumentNullException.ThrowIfNull(path);
		var text = new System.Text.StringBuilder(path.Length + 16);
		foreach (var c in path)
		{
			text.Append(c);
			if (c is '/' or '\\')
			{
				text.Append(Mark);
			}
		}
		return text.ToString();
	}

	public static string Strip(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		return text.Replace(Mark.ToString(), string.Empty, StringComparison.Ordinal);
	}
}
