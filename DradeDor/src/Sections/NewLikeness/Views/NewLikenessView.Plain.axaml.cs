/*
 * Loads the plain New likeness markup (NewLikenessView.Plain.axaml); its behaviour comes from its
 * bindings to NewLikenessViewModel, plus the two roads in that markup can't bind: a drop of files
 * (or a picture, a promised file, an address) on the screen, and Ctrl+V, handed to the view model
 * the way the designed view's code-behind (NewLikenessView.LayoutAndInput) hands them.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using DradeDor.Wizard;

namespace DradeDor.Sections.NewLikeness.Views;

/// <summary>The New likeness screen.</summary>
public partial class NewLikenessView : UserControl
{
    public NewLikenessView()
    {
        InitializeComponent();
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => SetDragOver(false));
        AddHandler(DragDrop.DropEvent, OnDrop);
        KeyDown += OnKeyDown;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    void OnDragOver(object? sender, DragEventArgs e)
    {
        var accepts = DataContext is NewLikenessViewModel viewModel
            && viewModel.CanAcceptPhotographs
            && DroppedPayload.Offers(e.DataTransfer, viewModel.DroppedFilePromise);
        e.DragEffects = accepts ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        SetDragOver(accepts);
    }

    void SetDragOver(bool over)
    {
        if (DataContext is NewLikenessViewModel viewModel)
            viewModel.IsDragOver = over;
    }

    async void OnDrop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        SetDragOver(false);
        if (DataContext is not NewLikenessViewModel viewModel || viewModel.IsImporting || viewModel.RefuseUnlessAgreed())
            return;

        if (DroppedPayload.Read(e.DataTransfer, viewModel.DroppedFilePromise) is not { } payload)
            viewModel.NoteDropCameToNothing();
        else if (payload.Files is { Count: > 0 } files)
            await viewModel.AbsorbFilesAsync(files);
        else if (payload.Promised is { } promised)
            await viewModel.AbsorbPromisedAsync(promised);
        else if (payload.Bytes.Length > 0)
            await viewModel.AbsorbBytesAsync(payload.Bytes, payload.Extension, payload.Stem);
        else if (payload.Drawn is { } drawn)
        {
            using (drawn)
                await viewModel.AbsorbDrawnAsync(drawn, payload.Extension, payload.Stem);
        }
        else if (payload.Fetch is { } url)
            await viewModel.AbsorbFetchedAsync(url, payload.Referer);
        else
            viewModel.NoteDropCameToNothing();
    }

    async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || !e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
            DataContext is not NewLikenessViewModel pasting ||
            TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            return;

        e.Handled = true;
        await pasting.PasteCommand.ExecuteAsync(clipboard);
    }
}
