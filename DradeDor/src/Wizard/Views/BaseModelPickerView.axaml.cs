/*
 * Code-behind for the model picker; layout and bindings live in markup.
 */
using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Wizard.Views;

public partial class BaseModelPickerView : UserControl
{
    public BaseModelPickerView()
    {
        // Builds the markup's controls; without it the view stays empty.
        InitializeComponent();
    }
}
