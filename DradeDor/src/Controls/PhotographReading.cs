namespace DradeDor.Controls;

/// <summary>How one check on a photograph read.</summary>
public enum PhotographReading
{
	Unread,
	Met,
	BelowIdeal,
	Refused,
}

/// <summary>Whether the viewer fits the whole photograph or shows it magnified.</summary>
public enum ImageViewerZoom
{
	Fit,
	Magnified,
}

/// <summary>The framing a shot-kind example draws.</summary>
public enum PhotographFramingShape
{
	HeadAndShoulders,
	WaistUp,
	WholeBody,
}

/// <summary>Where one photograph's sharpening attempt stands.</summary>
public enum PhotographSharpenState
{
	Offered,
	Sharpening,
	Ready,
	Failed,
}
