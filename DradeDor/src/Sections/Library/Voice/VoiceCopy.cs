/*
 * Holds every piece of text the voice screens show: fixed labels, prompts and error messages as
 * constants, and static methods that build sentences around measured lengths, configured limits,
 * counts, names and dates. Each builder formats through the calling thread's current culture at
 * call time, so decimal separators, digit grouping and month abbreviations follow the user's
 * settings. The sentence builders share a few formatters. Seconds shows a measured length with one
 * decimal. Limit shows a configured bound with at most one decimal. Day formats dates, and
 * Capitalised fixes a name that opens a sentence. The class keeps no state, so members can be
 * called in any order.
 */
using System.Globalization;
using Calletec.Runtime;

namespace DradeDor.Sections.Library.Voice;

/// <summary>
/// The words every voice control in Calletec says, in one place. Fixed labels
/// are constants; sentences that carry a number or a name are built here with
/// the current culture.
/// </summary>
public static class VoiceCopy
{
    // ---- The recorder's controls and states -------------------------------

    public const string NotStarted = "Not started";
    public const string Preparing = "Preparing";
    public const string Ready = "Ready";
    public const string ReadASentence = "Read a sentence";
    public const string UseARecording = "Use a recording";
    public const string ReadAloudCaption = "Read this sentence aloud, at your normal pace";
    public const string AnotherSentence = "Another sentence";
    public const string TimeLabel = "Time";
    public const string LevelLabel = "Level";
    /// <summary>
    /// The three Recording constants match where a running take sits against the
    /// shortest-to-longest window that BeforeRecord describes: before the window, inside it, or
    /// past it.
    /// </summary>
    public const string RecordingBeforeMark = "Keep reading. Stop after the last word, inside the marked part.";
    public const string RecordingInsideMark = "Long enough. Finish the sentence, then press Stop.";
    public const string RecordingAfterMark = "Too long. Press Stop, then record again.";
    public const string LevelWhileRecording = "Keep the level inside the dashed marks. Speak from about an arm's length away.";
    public const string Record = "Record";
    public const string Stop = "Stop";
    public const string Recording = "Recording";
    public const string RecordAgain = "Record again";
    public const string UseThisSample = "Use this sample";
    public const string KeepTheCurrentVoice = "Keep the current voice";

    // ---- What goes wrong --------------------------------------------------

    public const string TooShortTitle = "This sample is too short.";
    public const string TooLongTitle = "This sample is too long.";
    public const string NoSpeechTitle = "Calletec heard no speech.";
    public const string NoSpeechMessage = "Check that the level moves when you speak, then record again.";
    public const string UnreadableTitle = "The recording could not be read.";
    public const string UnreadableMessage = "Record again.";
    public const string CannotPlayTitle = "Calletec could not play this.";

    public const string CannotPlayMessage =
        "This computer has no sound output to play on, or Windows' sound did not answer. Check your speakers or headphones, then try again.";

    public const string NotPreparedTitle = "The voice was not prepared.";
    public const string NoMicrophoneTitle = "Calletec finds no microphone.";
    public const string SpeakOpensWhenReady = "Speak opens when the voice is ready.";
    public const string WaitingForScene = "Waiting for the scene to finish";
    public const string Cancel = "Cancel";
    public const string ChangeTheSample = "Change the sample";

    // ---- "Speak a line" ---------------------------------------------------

    public const string TextToSpeak = "Text to speak";
    public const string LongTextCaption = "Long text is spoken sentence by sentence.";
    public const string CtrlEnter = "Ctrl+Enter";
    public const string Speak = "Speak";
    public const string Spoken = "Spoken";
    public const string LineBeingSpoken = "This line is being spoken.";
    public const string LineWaiting = "This line is waiting its turn.";
    public const string Speaking = "Speaking";
    public const string SaveACopy = "Save a copy";
    public const string Save = "Save";
    public const string UseThisTextAgain = "Use this text again";
    public const string ShowTheFile = "Show the file";
    public const string Delete = "Delete";

    // ---- "Make this voice from a recording" -------------------------------

    public const string AFileOnThisComputer = "A file on this computer";
    /// <summary>
    /// The 30-minute limit is written into this caption and into ListeningLevelCaption as plain
    /// text, not formatted through Limit, so changing it means editing both strings.
    /// </summary>
    public const string AFileCaption = "An audio or video file, up to 30 minutes. Calletec uses only its sound.";
    public const string ChooseAFile = "Choose a file";
    public const string WhatThisComputerPlays = "What this computer plays";
    public const string ListenCaption = "Play the video in any program. Calletec records the sound while it plays.";
    public const string Listen = "Listen";
    public const string SourcesCaption = "Calletec finds the words and the voices in the recording, then shows the parts it can learn from.";
    public const string ListeningBody = "Play the video now, in any program. Calletec records the sound while it plays. Press Stop when it ends.";
    public const string ListeningLevelCaption = "This is the sound the computer plays. A recording can be up to 30 minutes.";
    public const string Listening = "Listening";
    public const string ReadingTheRecording = "Reading the recording";
    public const string ReadingTheRecordingMessage = "Calletec finds the words and the voices, then shows the parts it can learn from.";
    public const string Change = "Change";
    public const string UseTheseParts = "Use these parts";
    public const string TickAPart = "Tick at least one part for the voice to learn from.";

    // ---- Trimming a part --------------------------------------------------

    public const string Trim = "Trim";
    public const string StartIn = "Start in";
    public const string StartOut = "Start out";
    public const string EndIn = "End in";
    public const string EndOut = "End out";

    // ---- A voice that is not open yet ------------------------------------

    /// The person's switch is off: Settings, under Features, turns Voice on.
    public const string VoiceOffTitle = "Voice is turned off.";
    public const string VoiceOffMessage =
        "Its models are not on this computer yet. Turn Voice on in Settings, under Features, and Calletec downloads them.";

    public const string VoiceFilesTitle = "Voice's models are not all here yet.";
    public const string VoiceFilesMessage = "Settings, under Features, shows how far they are.";
    public const string OpenFeatures = "Open Features";

    /// The pass grants no voice, so no action is offered.
    public const string NoPassTitle = "Your pass does not include Voice.";

    public const string NoGpuTitle = "This computer's graphics card cannot run Voice.";
    public const string NoGpuMessage = "Voice needs about 6 GB on the graphics card.";

    public const string WaitingForVoice = "Waiting for the voice to finish";

    public const string PicturesStartByThemselves = "Your pictures start by themselves.";

    // ---- Numbers and sentences -------------------------------------------

    /// A duration in seconds, one decimal place, in the current culture.
    public static string Seconds(double seconds) =>
        seconds.ToString("0.0", CultureInfo.CurrentCulture);

    /// A limit in seconds with as many decimals as it has ("30", "0.5").
    public static string Limit(double seconds) =>
        seconds.ToString("0.#", CultureInfo.CurrentCulture);

    /// mm:ss.s: how long a take is, large enough to read while recording.
    public static string Clock(TimeSpan elapsed)
    {
        // Rounds to tenths before splitting so the minute carry happens on the value shown: 59.96
        // s becomes 60.0, giving minutes 1 and seconds 0.0, so "01:00.0" instead of "00:60.0". A
        // negative elapsed time clamps to zero.
        var total = Math.Round(Math.Max(0d, elapsed.TotalSeconds), 1);
        // Total is never negative here, so the truncating cast acts as floor division into whole
        // minutes.
        var minutes = (int)(total / 60d);
        // The remainder lies in [0, 60). For 125.3 it is 2 minutes and about 5.3 seconds, and any
        // tiny floating-point error is absorbed by the one-decimal format.
        var seconds = total - minutes * 60d;

        // "00" pads minutes and "00.0" pads seconds, so 125.3 s reads "02:05.3". The decimal
        // separator follows the culture, and from 100 minutes up the minute field simply grows to
        // three digits.
        return string.Create(CultureInfo.CurrentCulture, $"{minutes:00}:{seconds:00.0}");
    }

    /// The prompt above the timer before the first take.
    public static string BeforeRecord(double shortest, double longest) =>
        string.Create(CultureInfo.CurrentCulture,
            $"Press Record, read the whole sentence, then press Stop. The take must end inside the marked {Limit(shortest)} to {Limit(longest)} seconds.");

    /// What the finished take is when it is the right length.
    public static string TakePasses(double seconds) =>
        string.Create(CultureInfo.CurrentCulture,
            $"{Seconds(seconds)} seconds, one whole sentence. Calletec can learn from this sample.");

    /// What the level shows before a take, once the microphone is known.
    public static string LevelBeforeRecord(string microphone) =>
        string.Create(CultureInfo.CurrentCulture,
            $"Calletec hears {microphone}. Say a few words: the level should reach the dashed marks.");

    /// <summary>
    /// Seconds uses "0.0", so a measured length always shows a decimal (12 becomes "12.0"). Limit
    /// uses "0.#", so a whole bound drops it (30 becomes "30", 0.5 stays "0.5"). With bounds 5 and
    /// 30 and a 3.24 s take this reads "It is 3.2 seconds ... of 5 to 30 seconds."
    /// </summary>
    public static string TooShortMessage(double seconds, double shortest, double longest) =>
        string.Create(CultureInfo.CurrentCulture,
            $"It is {Seconds(seconds)} seconds, and it ends before the marked part. A sample is one whole sentence of {Limit(shortest)} to {Limit(longest)} seconds. Read to the last word at your normal pace, then press Stop.");

    /// <summary>
    /// Shares the range sentence with TooShortMessage; only the side of the mark and the final
    /// instruction differ, so a change to the range wording belongs in both.
    /// </summary>
    public static string TooLongMessage(double seconds, double shortest, double longest) =>
        string.Create(CultureInfo.CurrentCulture,
            $"It is {Seconds(seconds)} seconds, and it ends after the marked part. A sample is one whole sentence of {Limit(shortest)} to {Limit(longest)} seconds. Read only the sentence shown, then press Stop.");

    /// <summary>
    /// The name sits mid-sentence and is inserted as given, without Capitalised.
    /// </summary>
    public static string NoMicrophoneMessage(string name) =>
        string.Create(CultureInfo.CurrentCulture,
            $"Plug one in and it appears here by itself. Or use a recording of {name}'s voice: a file, or what this computer plays.");

    /// The title of the Preparing state.
    public static string PreparingTitle(string name) =>
        string.Create(CultureInfo.CurrentCulture, $"Preparing {name}'s voice");

    /// <summary>
    /// A null estimate drops the time sentence. A value goes through Minutes, so 5 gives "About 5
    /// minutes left on this computer." followed by the fixed second sentence.
    /// </summary>
    public static string PreparingMessage(int? minutesLeft) =>
        minutesLeft is int minutes
            ? string.Create(CultureInfo.CurrentCulture, $"About {Minutes(minutes)} left on this computer. You can type the first line now.")
            : "You can type the first line now.";

    /// <summary>
    /// A null or empty sceneLeft drops the first sentence, leaving only "{what} starts by itself."
    /// Here "what" opens a sentence and is not capitalised, so the caller passes it ready to lead.
    /// The name does open a sentence, so it goes through Capitalised.
    /// </summary>
    public static string WaitingForSceneMessage(string name, string sceneLeft, string what) =>
        string.IsNullOrEmpty(sceneLeft)
            ? string.Create(CultureInfo.CurrentCulture, $"{what} starts by itself.")
            : string.Create(CultureInfo.CurrentCulture, $"{Capitalised(name)}'s scene has {sceneLeft}. {what} starts by itself.");

    public static string NothingSpoken(string name) =>
        string.Create(CultureInfo.CurrentCulture,
            $"Nothing spoken yet. What {name}'s voice says is listed here.");

    /// "312 of 2,000 characters": one line so it is never clipped.
    public static string Count(int count, int max) =>
        string.Create(CultureInfo.CurrentCulture, $"{count:N0} of {max:N0} characters");

    /// <summary>
    /// N0 groups digits by culture, so 2000 reads "2,000" under an English culture and uses the
    /// local separator elsewhere.
    /// </summary>
    public static string TooMuchText(int max) =>
        string.Create(CultureInfo.CurrentCulture,
            $"That text is longer than {max:N0} characters. Speak it in parts.");

    /// <summary>
    /// A total of zero or less drops the counter and leaves only the fixed sentence. The current
    /// sentence is not range-checked, so the caller keeps it between 1 and the total.
    /// </summary>
    public static string SpeakingMessage(int sentence, int sentences) =>
        sentences <= 0
            ? "The line plays here when it is ready."
            : string.Create(CultureInfo.CurrentCulture,
                $"Sentence {sentence} of {sentences}. The line plays here when it is ready.");

    /// One saved voice in its list: its kind, how long it is, and when.
    public static string SampleLine(string name, double seconds, DateTimeOffset prepared) =>
        string.Create(CultureInfo.CurrentCulture,
            $"{Capitalised(name)}'s sample: {Seconds(seconds)} s read aloud. Prepared {Day(prepared)}.");

    /// <summary>
    /// Same layout as SampleLine with a part count added and "from a recording" in place of "read
    /// aloud". The part count is an int written without grouping.
    /// </summary>
    public static string SampleLineFromParts(string name, int parts, double seconds,
        DateTimeOffset prepared) =>
        string.Create(CultureInfo.CurrentCulture,
            $"{Capitalised(name)}'s sample: {parts} parts, {Seconds(seconds)} s from a recording. Prepared {Day(prepared)}.");

    /// The reason a new voice is refused, by name.
    public static string NoConsentTitle(string name) =>
        string.Create(CultureInfo.CurrentCulture,
            $"{Capitalised(name)}'s consent record does not cover voice.");

    /// <summary>
    /// The name opens the second sentence, so it goes through Capitalised. The rest of the message
    /// is fixed.
    /// </summary>
    public static string NoConsentMessage(string name) =>
        string.Create(CultureInfo.CurrentCulture,
            $"Calletec records and speaks a voice only when the person's consent covers it. {Capitalised(name)}'s record covers pictures, so there is nothing to record or speak here.");

    /// <summary>
    /// The name is mid-sentence here and in WhichVoice, so both insert it unchanged.
    /// </summary>
    public static string NotOpenTitle(string name) =>
        string.Create(CultureInfo.CurrentCulture, $"Voice is not open for {name}.");

    public static string WhichVoice(string name) =>
        string.Create(CultureInfo.CurrentCulture, $"Which voice is {name}'s?");

    /// <summary>
    /// The index is written as given; VoiceLabel and PartLabel do not add one, so the caller
    /// decides whether numbering starts at 0 or 1.
    /// </summary>
    public static string VoiceLabel(int index) =>
        string.Create(CultureInfo.CurrentCulture, $"Voice {index}");

    public static string PartLabel(int index) =>
        string.Create(CultureInfo.CurrentCulture, $"Part {index}");

    public static string ChooseFirst(string name, double shortest, double longest) =>
        string.Create(CultureInfo.CurrentCulture,
            $"Choose {name}'s voice first. Calletec then keeps only that voice's parts. Each part is one whole sentence of {Limit(shortest)} to {Limit(longest)} seconds, with its words underneath.");

    public static string ChooseVoiceReason(string name) =>
        string.Create(CultureInfo.CurrentCulture, $"Choose which voice is {name}'s.");

    /// <summary>
    /// The two counts are plain ints without grouping. The total length goes through Seconds, e.g.
    /// "3 of 7 parts ticked, 41.5 seconds".
    /// </summary>
    public static string PartsTicked(int ticked, int parts, double seconds) =>
        string.Create(CultureInfo.CurrentCulture,
            $"{ticked} of {parts} parts ticked, {Seconds(seconds)} seconds");

    public static string NoUsablePart(double shortest, double longest) =>
        string.Create(CultureInfo.CurrentCulture,
            $"Calletec found no whole sentence of {Limit(shortest)} to {Limit(longest)} seconds in this voice. Try a longer recording, or read a sentence.");

    /// <summary>
    /// The four control names in the first sentence repeat the StartIn, StartOut, EndIn and EndOut
    /// labels as literal text, so renaming a control means editing this sentence too.
    /// </summary>
    public static string TrimCaption(double seconds, double shortest, double longest) =>
        string.Create(CultureInfo.CurrentCulture,
            $"Start in, Start out, End in and End out move an end one word at a time. This part is now {Seconds(seconds)} seconds. A part needs {Limit(shortest)} to {Limit(longest)} seconds, so an end stops there.");

    /// <summary>
    /// The heard text goes between quotation marks as given; any quotes inside it are not escaped.
    /// </summary>
    public static string FixCaption(string heard) =>
        string.Create(CultureInfo.CurrentCulture,
            $"Calletec heard \"{heard}\". Type what was said, then press Enter. The voice learns from the sound and the words together.");

    public static string FixedTip(string heard) =>
        string.Create(CultureInfo.CurrentCulture, $"You fixed this word. Calletec heard: {heard}");

    public static string TakeName(double seconds, double shortest, double longest) =>
        string.Create(CultureInfo.CurrentCulture,
            $"{Seconds(seconds)} seconds recorded; a sample is {Limit(shortest)} to {Limit(longest)} seconds");

    /// A length in whole seconds, with minutes once it reaches one.
    public static string Length(double seconds)
    {
        // Math.Round's default rounds halves to even, so 2.5 gives 2 and 59.5 gives 60, which
        // reads "1 min 0 s". 125.4 gives "2 min 5 s". There is no hour unit, so 3725 reads "62 min
        // 5 s".
        var total = (int)Math.Round(Math.Max(0d, seconds));
        return total < 60
            ? string.Create(CultureInfo.CurrentCulture, $"{total} s")
            : string.Create(CultureInfo.CurrentCulture, $"{total / 60} min {total % 60} s");
    }

    /// "Today", "Yesterday", or the date.
    public static string RelativeDay(DateTimeOffset @when, DateTimeOffset now)
    {
        // Both instants convert to local time before Date is taken, so the comparison uses the
        // user's calendar day, whatever offsets the two values carry.
        var day = @when.ToLocalTime().Date;
        var today = now.ToLocalTime().Date;
        if (day == today)
        {
            return "Today";
        }

        // Only the single local day before today counts as "Yesterday". Every other day, including
        // days after today, falls through to the Day format.
        return day == today.AddDays(-1d) ? "Yesterday" : Day(@when);
    }

    /// <summary>
    /// The fixed "d MMM yyyy" pattern keeps day-month-year order in every culture; only the month
    /// abbreviation comes from the culture. The time of day is dropped.
    /// </summary>
    public static string Day(DateTimeOffset @when) =>
        @when.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Null or empty names come back unchanged. Otherwise only the first character is upper-cased,
    /// using the current culture's case rules, and the rest is left untouched.
    /// </summary>
    public static string Capitalised(string name) =>
        string.IsNullOrEmpty(name)
            ? name
            : char.ToUpper(name[0], CultureInfo.CurrentCulture) + name.Substring(1);

    /// <summary>
    /// Anything below 2, including 0, reads as the singular "1 minute", so a zero estimate still
    /// gives "About 1 minute left".
    /// </summary>
    private static string Minutes(int minutes) =>
        minutes > 1
            ? string.Create(CultureInfo.CurrentCulture, $"{minutes} minutes")
            : "1 minute";
}
