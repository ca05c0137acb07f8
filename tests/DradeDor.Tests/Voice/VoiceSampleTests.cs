/*
 * Builds VoiceViewModel with an always-open gate, no jobs and file-based audio doubles, with a
 * temporary folder for each test, then checks two of its rules. Judge refuses a take shorter than
 * the sentence range and passes one inside it. ShowTimeline turns a recording analysis into parts
 * whose end can be trimmed word by word, and the trim stops short of the shortest allowed part.
 */
using Calletec.Core.Speech;
using Calletec.Infrastructure.Jobs;
using DradeDor.Navigation;
using DradeDor.Sections.Library.Voice;

namespace DradeDor.Tests.Voice;

public sealed class VoiceSampleTests
{
    private sealed class Open : IVoiceAvailability
    {
        public VoiceGateReading Read(string likenessId) => new(VoiceGate.Open);
    }

    private sealed class NoJobs : IVoiceJobs
    {
        /// <summary>
        /// Every job returns NoWorker, so nothing here needs a worker.
        /// </summary>
        public Task<VoiceJobResult> RunAsync(JobRequest request, IProgress<VoiceJobUpdate> progress, CancellationToken cancellationToken) =>
            Task.FromResult(VoiceJobResult.NoWorker);
    }

    /// <summary>
    /// Writes a 16 kHz mono take of the given length, with samples alternating between +level and
    /// -level. It always writes take.wav in the folder, so a later call overwrites the earlier
    /// file.
    /// </summary>
    private static string Wav(string folder, double seconds, short level)
    {
        var path = Path.Combine(folder, "take.wav");
        using var writer = new BinaryWriter(File.Create(path));
        // 5 seconds gives 80000 frames; 11 seconds gives 176000.
        var frames = (long)(seconds * 16000);
        PcmWave.WriteMonoHeader(writer, 16000, frames);
        for (var i = 0; i < frames; i++) writer.Write(i % 2 == 0 ? level : (short)-level);
        return path;
    }

    [Fact]
    public void A_take_shorter_than_the_sentence_is_refused_and_one_in_range_passes()
    {
        var folder = Directory.CreateTempSubdirectory("voice-sample-").FullName;
        try
        {
            var screen = new VoiceViewModel(new Open(), new NoJobs(), new WavFileMicrophone(() => null), new CopyingSoundPlayer(() => null),
                new LoopbackListen(() => null), NoVoiceFiles.Instance, new InlineUiDispatcher(), id => Path.Combine(folder, id, "voice"));

            // 5 seconds falls below the range given by 9 and 14, so the take is refused, and the
            // message is built from those three numbers.
            var shortTake = Wav(folder, 5, 12000);
            screen.Judge(new SoundTake(shortTake, WavShape.Seconds(shortTake), 0.4));
            Assert.Equal(TakeState.Refused, screen.TakeState);
            Assert.Equal("This sample is too short.", screen.RefusalTitle);
            Assert.Equal(VoiceCopy.TooShortMessage(5, 9, 14), screen.RefusalMessage);

            // 11 seconds lies between 9 and 14, so the take passes and the refusal title is
            // cleared.
            var goodTake = Wav(folder, 11, 12000);
            screen.Judge(new SoundTake(goodTake, WavShape.Seconds(goodTake), 0.4));
            Assert.Equal(TakeState.Passed, screen.TakeState);
            Assert.Null(screen.RefusalTitle);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void A_trim_moves_a_part_end_a_word_at_a_time_and_stops_at_the_shortest_length()
    {
        var folder = Directory.CreateTempSubdirectory("voice-trim-").FullName;
        try
        {
            var screen = new VoiceViewModel(new Open(), new NoJobs(), new WavFileMicrophone(() => null), new CopyingSoundPlayer(() => null),
                new LoopbackListen(() => null), NoVoiceFiles.Instance, new InlineUiDispatcher(), id => Path.Combine(folder, id, "voice"));
            // Ten words of 0.8 s, one a second, all of one voice, read as one 10-second part.
            var words = Enumerable.Range(0, 10).Select(i => new RecordingWord("w" + i, i + 0.1, i + 0.9, "A")).ToList();
            // The analysis closes with 9 and 14, and the caption checked below quotes 9 seconds as
            // the least a part may hold.
            screen.ShowTimeline(new RecordingAnalysis(Path.Combine(folder, "talk.wav"), "en", 10, "stand-in",
                [new RecordingSpeaker("A", 8, 10)], words, [new RecordingPart("A", 0, 9, 0, 10)], 9, 14));
            var part = Assert.Single(screen.Parts);

            // Moving the end in by one word takes the part from 10 to 9 seconds.
            part.EndInCommand.Execute(null);
            Assert.Equal(9.0, screen.Parts[0].Seconds, 3);

            // A second step would leave 8 seconds, under 9, so the part keeps 9 seconds and the
            // caption says why.
            screen.Parts[0].EndInCommand.Execute(null);
            Assert.Equal(9.0, screen.Parts[0].Seconds, 3);
            Assert.Equal("That leaves 8.0 seconds. A part needs at least 9 seconds.", screen.Parts[0].TrimCaption);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
