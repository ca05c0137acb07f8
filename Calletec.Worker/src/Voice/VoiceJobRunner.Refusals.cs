using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Calletec.Core.ModelChoice;
using Calletec.Core.Outputs;
using Calletec.Core.Pipelines;
using Calletec.Core.Speech;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.Outputs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;
using Calletec.Worker.Render;

namespace Calletec.Worker.Voice;

public sealed partial class VoiceJobRunner
{
/// <summary>
/// The sentence a reader sees for a known refusal code, spelling the
/// reference range given so a clip is told the range that is actually asked
/// of it.
/// </summary>
public static string RefusalSentence(string code, double shortest, double longest) => code switch
{
    "clip-unreadable" =>
        "Calletec could not read that clip. Give a WAV, FLAC or MP3 file of one spoken sentence.",
    "clip-too-short"
        => string.Create(CultureInfo.InvariantCulture,
            $"That clip is shorter than {shortest:0.#} seconds. Give one whole spoken sentence of {shortest:0.#} to {longest:0.#} seconds."),
    "clip-too-long"
        => string.Create(CultureInfo.InvariantCulture,
            $"That clip is longer than {longest:0.#} seconds. Give one whole spoken sentence of {shortest:0.#} to {longest:0.#} seconds. Do not cut it."),
    "clip-no-speech"
        => string.Create(CultureInfo.InvariantCulture,
            $"Calletec heard no words in that clip. Give one whole spoken sentence of {shortest:0.#} to {longest:0.#} seconds."),
    "voice-not-prepared" => "This likeness has no voice yet. Prepare its voice first.",
    "text-empty" => "There is no text to speak.",
    "text-too-long"
        => string.Create(CultureInfo.InvariantCulture,
            $"That text is longer than {2000} characters. Speak it in parts."),
    "runaway" =>
        "The voice did not stop at the end of a sentence, so Calletec ended it. Try again, or change the words.",
    // The one recipe can change with a catalogue update after a voice was made,
    // so a stored voice speaks only the model that made it.
    "voice-other-model" =>
        "This voice was made with another voice model. Prepare the voice again for this one.",
    "recording-language" => RecordingLanguageSentence,
    "recording-too-long" => RecordingTooLongSentence,
    "recording-no-sound" => RecordingNoSoundSentence,
    "parts-unreadable" => PartsUnreadableSentence,
    "unmarkable" => "Calletec could not put its mark in that speech, so it kept none of it. Try again.",
    _ => "Calletec could not make that voice. Nothing was changed, and nothing left this computer.",
};
}
