using System;
using System.IO;

namespace Calletec.Worker.Voice;

// The Python voice runner's own configuration. It is a runtime dependency — it needs its OWN
// Python and its OWN copy of the scripts — and it shares nothing with Tier C: not the engine
// executable, not ComfyUI's environment, not the face-swap scripts. Those independences are
// BEHAVIOR reproducibility levers exactly as strong as the renderer's, and this module holds one
// of each on its own behalf.
//
// The runner is MODEL-BASED rather than donor-cloning: it synthesizes in the primary's voice and
// converts onto the selected model's timbre. So there is no donor registry to configure here, and
// deliberately none in the rendering pairing either.
public sealed record VoiceRunnerOptions
{
    // The Python that owns the voice runner's environment — the interpreter whose site-packages
    // carry TorchCodec, Transformers, and NeMo.
    public required string PythonExecutable { get; init; }

    // Where the four runner scripts live. The recipe's spawn descriptor names them by FILENAME
    // only, so where the directory actually is is this module's deployment fact, not the
    // descriptor's.
    public required string ScriptsDirectory { get; init; }

    // The root the model catalog grounds its paths in, resolved at load: every model's `path` and
    // the vocoder `script` resolve against it.
    public required string ModelRoot { get; init; }

    // The root under which each likeness keeps its materialized voice references and donor
    // manifest.
    public required string LikenessesRoot { get; init; }

    // Whether to place the fixed scripts into the scripts directory at load. ON only in this lab's
    // own full-loop proof. Off, the directory is treated as already holding 1.1.3's scripts.
    public bool PlaceScripts { get; init; } = true;

    // Prepare synthesizes and never waits on 2.A.1 — and an outer NeMo model list has been measured
    // at ≈27 minutes cold, most of it spent TRAINING a vocoder inside the NeMo adapter.
    // Seconds would deadline every cold first synthesis into a kill.
    public TimeSpan PrepareDeadline { get; init; } = TimeSpan.FromMinutes(45);

    // Synthesize + convert loads whichever engines the selected model names against a domain that
    // allows no network access, and the cost of any one of them is unknown on a machine that has
    // never held it.
    public TimeSpan SpeakDeadline { get; init; } = TimeSpan.FromMinutes(45);

    // Where a likeness's materialized voice references land. The process-local reference directory
    // is ephemeral, so this directory is what keeps them across processes — and it is the
    // directory prepare's completeness check reads.
    public string VoiceDirectory(string likenessId) =>
        Path.Combine(LikenessesRoot, likenessId, "voice");
}
