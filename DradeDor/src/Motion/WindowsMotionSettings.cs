/*
 * The Windows reading of the motion preference: the "Show animations in Windows" setting, read
 * once through SystemParametersInfo(SPI_GETCLIENTAREAANIMATION). A failed read means motion is
 * allowed.
 */
using System.Runtime.InteropServices;

namespace DradeDor.Motion;

public sealed class WindowsMotionSettings : IMotionSettings
{
	private const uint SpiGetClientAreaAnimation = 0x1042;

	public WindowsMotionSettings()
	{
		ReducedMotion = OperatingSystem.IsWindows()
			&& SystemParametersInfo(SpiGetClientAreaAnimation, 0, out var animate, 0)
			&& !animate;
	}

	public bool ReducedMotion { get; }

	public double MotionScale => ReducedMotion ? 0d : 1d;

	[DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool SystemParametersInfo(uint action, uint param, [MarshalAs(UnmanagedType.Bool)] out bool value, uint winIni);
}
