using Avalonia.Controls;
using System;

namespace DradeDor.Controls;

public partial class ImageViewerOverlay : UserControl, IDisposable
{
}
