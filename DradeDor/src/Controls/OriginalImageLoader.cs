/*
 * Loads full-size originals for the viewer off the UI thread. Decoding runs on the thread pool.
 * When the in-app decoder's sniff names a format the bitmap decoder can't take, the loader asks
 * the optional IPhotographReader for a readable copy and decodes that; only if that fails does it
 * report the format back in OriginalImageRead. Failures to open or decode become a null image
 * rather than an exception, while cancellation still reaches the caller.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DradeDor.Wizard.FolderBrowsing;

namespace DradeDor.Controls;

/// <summary>The result of reading an original: either the decoded <c>Image</c>, or, when nothing
/// could be decoded, the format name the in-app decoder recognised in <c>FormatWithoutReader</c>.</summary>
public readonly record struct OriginalImageRead(IImage? Image, string? FormatWithoutReader);

/// <summary>Reads a photograph at full size for <see cref="ImageViewer"/>.</summary>
public interface IOriginalImageLoader
{
	/// <summary>Decodes the file at <paramref name="path"/>; <see langword="null" /> when it can't
	/// be decoded.</summary>
	System.Threading.Tasks.Task<IImage?> LoadAsync(string path, CancellationToken cancellationToken);

	/// <summary>Like <see cref="LoadAsync"/>, also naming the format when the file could not be
	/// decoded. By default no format is named.</summary>
	async System.Threading.Tasks.Task<OriginalImageRead> ReadAsync(string path, CancellationToken cancellationToken) =>
		new(await LoadAsync(path, cancellationToken).ConfigureAwait(false), null);
}

/// <summary>
/// Decodes with Avalonia's Bitmap from streams opened through the IFolderBrowseSource. Without a
/// reader, unsupported formats are only named, never decoded.
/// </summary>
public sealed class BitmapOriginalImageLoader : IOriginalImageLoader
{
	private readonly IFolderBrowseSource _files;
	private readonly IPhotographReader? _reader;

	public BitmapOriginalImageLoader(IFolderBrowseSource files) : this(files, null)
	{
	}

	/// <summary>With a <paramref name="reader"/>, a file the decoder doesn't support is decoded from
	/// the readable copy the reader makes of it.</summary>
	public BitmapOriginalImageLoader(IFolderBrowseSource files, IPhotographReader? reader)
	{
		ArgumentNullException.ThrowIfNull(files);
		_files = files;
		_reader = reader;
	}

	public Task<IImage?> LoadAsync(string path, CancellationToken cancellationToken)
	{
		// Checking here, outside the async method, throws at the call itself instead of inside the
		// returned task.
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		return LoadCoreAsync(path, cancellationToken);
	}

	public Task<OriginalImageRead> ReadAsync(string path, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		return ReadCoreAsync(path, cancellationToken);
	}

	/// <summary>
	/// LoadAsync takes the same route as ReadAsync and drops the format name.
	/// </summary>
	private async Task<IImage?> LoadCoreAsync(string path, CancellationToken cancellationToken) =>
		(await ReadCoreAsync(path, cancellationToken).ConfigureAwait(false)).Image;

	private async Task<OriginalImageRead> ReadCoreAsync(string path, CancellationToken cancellationToken)
	{
		// Decoding runs on the thread pool, never on the UI thread.
		(Avalonia.Media.IImage? image, string? format) = await Task.Run(() => Decode(path, cancellationToken), cancellationToken).ConfigureAwait(false);
		// No format means the sniff let the file through: image holds the bitmap, or null when
		// opening or decoding failed. Either way there is nothing to retry.
		if (format is null)
		{
			return new(image, null);
		}
		// The in-app decoder recognised a format the bitmap decoder doesn't take: ask the reader for
		// a readable copy and decode that instead.
		if (_reader is not null)
		{
			string? copy = await CopyOfAsync(_reader, path, cancellationToken).ConfigureAwait(false);
			if (copy is not null)
			{
				// Only the image from the copy's decode is kept. If the copy is itself sniffed as
				// unsupported or fails to decode, the original format is reported below.
				image = (await Task.Run(() => Decode(copy, cancellationToken), cancellationToken).ConfigureAwait(false)).Item1;
				if (image is not null)
				{
					return new(image, null);
				}
			}
		}
		return new(null, format);
	}

	private static async Task<string?> CopyOfAsync(IPhotographReader reader, string path, CancellationToken cancellationToken)
	{
		// Cancellation is let through, so an abandoned load stops instead of falling back.
		try
		{
			return await reader.ReadableCopyAsync(path, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception caught) when (caught is not OperationCanceledException)
		{
			// A reader failing only means there is no copy to decode.
			return null;
		}
	}

	/// <summary>Decodes the file at <paramref name="path"/>. Returns the picture, or the format name
	/// the in-app decoder recognised when the bitmap decoder can't take the file, or neither when the
	/// file can't be opened or decoded.</summary>
	private (IImage?, string?) Decode(string path, CancellationToken cancellationToken)
	{
		// Checked before anything is opened, since the work may start after the caller has already
		// given up.
		cancellationToken.ThrowIfCancellationRequested();
		try
		{
			using Stream? source = _files.OpenRead(path);
			// A source that can't open the path returns null, which counts as undecodable rather
			// than as a named format.
			if (source is null)
			{
				return (null, null);
			}
			string? format = InAppDecoder.Sniff(source, out Stream readable);
			if (format is not null)
			{
				return (null, format);
			}
			// Sniff may hand back a different stream to read from; that one is disposed here too.
			using Stream? replacement = ReferenceEquals(readable, source) ? null : readable;
			// Cancelling closes the stream under the decoder, so an abandoned decode ends early.
			using CancellationTokenRegistration registration = cancellationToken.Register(static state => ((Stream)state!).Dispose(), readable);
			// The bitmap is built while the streams are still open. The registration, declared
			// last, is released before the streams are disposed.
			return (new Bitmap(readable), null);
		}
		catch (Exception caught) when (caught is not OperationCanceledException)
		{
			// Any failure to read or decode, including the error raised by a stream closed on
			// cancellation, yields neither an image nor a format.
			return (null, null);
		}
	}
}
