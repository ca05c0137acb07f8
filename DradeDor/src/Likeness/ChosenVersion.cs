/*
 * The chosen-versions history kept on disk: one JSON line per chosen checkpoint under
 * <root>/likenesses/chosen-versions.jsonl. ChosenVersion reads the lines once, appends each new
 * choice, and keeps a choice whose line could not be written so RetryUnwritten can try it again;
 * an unwritten choice is already part of History, so the screens see it at once. Lines that do
 * not read are skipped, never rewritten.
 */
using System.Text.Json;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Likeness;

/// <summary>Where chosen-version records are kept.</summary>
public interface IChosenVersionJournal
{
	/// <summary>Every record that reads, oldest first.</summary>
	IReadOnlyList<ChosenVersionRecord> ReadAll();

	/// <summary>Adds one record; false when it could not be written.</summary>
	bool TryAppend(ChosenVersionRecord record);
}

public sealed class JsonLinesChosenVersionJournal : IChosenVersionJournal
{
	private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
	private readonly string _path;
	private readonly Lock _gate = new();

	public JsonLinesChosenVersionJournal(IAppDataPaths paths)
		: this(Path.Combine((paths ?? throw new ArgumentNullException(nameof(paths))).Root, "likenesses", "chosen-versions.jsonl"))
	{
	}

	public JsonLinesChosenVersionJournal(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		_path = path;
	}

	public IReadOnlyList<ChosenVersionRecord> ReadAll()
	{
		lock (_gate)
		{
			if (!File.Exists(_path))
			{
				return [];
			}
			var records = new List<ChosenVersionRecord>();
			foreach (var line in File.ReadLines(_path))
			{
				if (string.IsNullOrWhiteSpace(line))
				{
					continue;
				}
				try
				{
					if (JsonSerializer.Deserialize<ChosenVersionRecord>(line, Options) is { CheckpointPath.Length: > 0 } record)
					{
						records.Add(record);
					}
				}
				catch (JsonException)
				{
					// A torn or foreign line is skipped; the rest of the history still reads.
				}
			}
			return records;
		}
	}

	public bool TryAppend(ChosenVersionRecord record)
	{
		ArgumentNullException.ThrowIfNull(record);
		lock (_gate)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
				File.AppendAllText(_path, JsonSerializer.Serialize(record, Options) + "\n");
				return true;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				return false;
			}
		}
	}
}

public sealed class ChosenVersion : IChosenVersion
{
	private readonly IChosenVersionJournal _journal;
	private readonly TimeProvider _clock;
	private readonly Lock _gate = new();
	private readonly List<ChosenVersionRecord> _history;
	private readonly List<ChosenVersionRecord> _unwritten = [];

	public ChosenVersion(IChosenVersionJournal journal, TimeProvider? clock = null)
	{
		ArgumentNullException.ThrowIfNull(journal);
		_journal = journal;
		_clock = clock ?? TimeProvider.System;
		_history = [.. journal.ReadAll()];
	}

	public IReadOnlyList<ChosenVersionRecord> History
	{
		get
		{
			lock (_gate)
			{
				return _history.ToArray();
			}
		}
	}

	public bool HistoryIsWhole
	{
		get
		{
			lock (_gate)
			{
				return _unwritten.Count == 0;
			}
		}
	}

	public ChosenVersionRecord? Current
	{
		get
		{
			lock (_gate)
			{
				return _history.Count > 0 ? _history[^1] : null;
			}
		}
	}

	public event EventHandler? Changed;

	public void Choose(string likenessName, string checkpointPath, string? trigger, IReadOnlyList<string> candidates,
		bool ownerPicked, IReadOnlyList<string> artifactPaths, string? descriptor, string? baseModelKey, string? modelRecipeKey)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(checkpointPath);
		var record = new ChosenVersionRecord
		{
			ChosenUtc = _clock.GetUtcNow(),
			CheckpointPath = checkpointPath,
			LikenessName = likenessName,
			Trigger = trigger,
			OwnerPicked = ownerPicked,
			Descriptor = descriptor,
			BaseModelKey = baseModelKey,
			ModelRecipeKey = modelRecipeKey,
			Candidates = [.. candidates ?? []],
			ArtifactPaths = [.. artifactPaths ?? []],
		};
		lock (_gate)
		{
			_history.Add(record);
			if (!_journal.TryAppend(record))
			{
				_unwritten.Add(record);
			}
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public void RetryUnwritten()
	{
		lock (_gate)
		{
			_unwritten.RemoveAll(_journal.TryAppend);
		}
	}
}
