/*
 * Checks two Core helpers on small hand-built inputs. VoiceTimeline takes a recording analysis,
 * keeps the chosen speaker's usable parts, allows word edits and leaving parts out, and builds a
 * prepare request of clips with joined transcripts and time spans. LookGrouper.Assign labels image
 * analyses by capture day, an undated bucket or the source video, plus a counter that changes
 * where colours move apart.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Evaluation;
using Calletec.Core.Speech;

namespace Calletec.Core.Tests;

public class VoiceTimelineTests
{
    // Two speakers; speaker A has one whole part of 10 s (words 0-2) and a part too short to use.
    private static RecordingAnalysis Analysis() => new(
        "talk.wav", "en", 30, "t",
        [new RecordingSpeaker("A", 12, 4), new RecordingSpeaker("B", 5, 1)],
        [
            new RecordingWord("Hello", 1.0, 2.0, "A"), new RecordingWord("there", 2.1, 6.0, "A"),
            new RecordingWord("friend", 6.1, 10.8, "A"), new RecordingWord("Hi", 12.0, 12.5, "B"),
            new RecordingWord("ok", 14.0, 14.5, "A"),
        ],
        [new RecordingPart("A", 0, 2, 0.9, 10.9), new RecordingPart("A", 4, 4, 13.9, 14.6), new RecordingPart("B", 3, 3, 11.9, 12.6)],
        8, 14);

    [Fact]
    public void Timeline_prepares_the_chosen_speakers_whole_parts()
    {
        var timeline = new VoiceTimeline(Analysis());
        Assert.Throws<InvalidOperationException>(() => timeline.BuildPrepare());

        timeline.ChooseSpeaker("A");
        // Only A's 0.9 to 10.9 s part survives; its 0.7 s part at 13.9 to 14.6 s is dropped as too
        // short.
        var part = Assert.Single(timeline.Parts);
        timeline.EditWord(1, " there, ");

        var request = timeline.BuildPrepare();
        var clip = Assert.Single(request.Clips);
        // The spaces around the edited word do not reach the transcript, which joins the words
        // with single spaces.
        Assert.Equal("Hello there, friend", clip.Transcript);
        Assert.Equal((part.Start, part.End), (clip.Start, clip.End));

        timeline.SetIncluded(0, false);
        Assert.Throws<InvalidOperationException>(() => timeline.BuildPrepare());
    }

    [Fact]
    public void Trim_refuses_a_part_left_too_short()
    {
        var timeline = new VoiceTimeline(Analysis());
        timeline.ChooseSpeaker("A");
        // Cutting part 0 down to word 0 leaves about one second, so Trim answers with a non-null
        // value, read here as its refusal.
        Assert.NotNull(timeline.Trim(0, 0, 0));
        Assert.Throws<ArgumentException>(() => timeline.ChooseSpeaker("C"));
    }

    [Fact]
    public void Part_bounds_pad_and_stop_halfway_to_the_neighbours()
    {
        var words = Analysis().Words;
        // Words 0 to 1 span 1.0 to 6.0 s. With no earlier word, the start pads by 0.15 to 0.85.
        // The end stops at 6.05, halfway to the next word at 6.1.
        Assert.Equal((0.85, 6.05), VoiceTimeline.PartBounds(words, 0, 1, 30));
    }
}

public class LookGrouperTests
{
    private static ImageAnalysis Photo(string path, DateTime? at, params double[] colours)
        => new() { Path = path, Ok = true, CapturedAt = at, LookColours = colours.Length == 0 ? null : colours };

    [Fact]
    public void Photographs_of_a_day_share_a_look_while_their_colours_stay_close()
    {
        var day = new DateTime(2026, 5, 1, 10, 0, 0);
        // a and b are an hour apart with close colours and share look 0. c's colours differ, so it
        // opens look 1. d has no date and falls to the undated group. e has no colours and gets no
        // look.
        var looks = LookGrouper.Assign([
            Photo("a", day, 0.5, 0.5),
            Photo("b", day.AddHours(1), 0.55, 0.45),
            Photo("c", day.AddHours(2), 1, 0),
            Photo("d", null, 0.5, 0.5),
            Photo("e", null),
        ]).Select(a => a.Look).ToArray();

        Assert.Equal(["day:2026-05-01#0", "day:2026-05-01#0", "day:2026-05-01#1", "undated#0", null], looks);
    }

    [Fact]
    public void Video_frames_start_a_new_scene_where_the_colours_part()
    {
        ImageAnalysis Frame(string name, long ms, params double[] c)
            => Photo(name, null, c) with { SourceVideo = "v.mp4", SourceAtMilliseconds = ms, SourceFrame = name };

        // The frames are given out of time order. f2 and f10 have close colours and share scene 0,
        // while f11's opposite colours begin scene 1, all keyed by the source video.
        var looks = LookGrouper.Assign([Frame("f10", 1000, 1, 0), Frame("f2", 200, 0.9, 0.1), Frame("f11", 1100, 0, 1)]);
        Assert.Equal(["video:v.mp4#0", "video:v.mp4#0", "video:v.mp4#1"], looks.Select(a => a.Look).ToArray());
    }
}
