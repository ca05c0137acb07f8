/*
 * Defines the pinned runtime description and a built-in default for it. A RuntimeManifest holds
 * the Python and uv versions plus one ComponentManifest per RuntimeComponent, and callers fetch a
 * component with GetComponent, which throws when it is absent. CreateDefault builds all four
 * components in one pass, sharing one CUDA PackageIndex, one TorchPolicy and one osx-arm64 skip
 * list between the torch-based environments. TrainingCudaIndexUrl is computed from the training
 * component on each read and is kept out of JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calletec.Runtime.Manifest;

/// <summary>
/// As a sealed record, equality compares member values, but Components is compared by list
/// reference, so two CreateDefault results are never equal.
/// </summary>
public sealed record RuntimeManifest
{
    /// <summary>
    /// Repository from which the trainer wheel pinned below by training and inference is forked.
    /// </summary>
    public const string MusubiTunerRepository = "https://github.com/kohya-ss/musubi-tuner";
    /// <summary>
    /// Minimum macOS for osx-arm64, kept as a string; as a const its value is compiled into every
    /// caller.
    /// </summary>
    public const string OsxArm64MinimumMacOS = "14.0";

    /// <summary>
    /// Names treated as the torch family; being static, System.Text.Json neither writes nor reads
    /// it, so JSON cannot change it.
    /// </summary>
    public static IReadOnlyList<string> TorchFamily { get; } = ["torch", "torchvision", "torchaudio"];

    /// <summary>
    /// Required, so an object initializer must set it and System.Text.Json rejects JSON that omits
    /// it; the default uses major.minor form.
    /// </summary>
    public required string PythonVersion { get; init; }

    /// <summary>
    /// uv version, required in the same way as PythonVersion.
    /// </summary>
    public required string UvVersion { get; init; }

    /// <summary>
    /// Defaults to empty, so JSON without components still loads, but every GetComponent call then
    /// throws.
    /// </summary>
    public IReadOnlyList<ComponentManifest> Components { get; init; } = [];

    /// <summary>
    /// Excluded from JSON because it is derived and its getter can throw. It throws
    /// KeyNotFoundException when Training is missing and InvalidOperationException when Torch or
    /// its CudaIndexUrl is null. In the default it returns the pytorch-cu130 URL, which inference
    /// and voice share through the same TorchPolicy.
    /// </summary>
    [JsonIgnore]
    public Uri TrainingCudaIndexUrl =>
        GetComponent(RuntimeComponent.Training).Torch?.CudaIndexUrl
        ?? throw new InvalidOperationException("The training manifest does not name a CUDA wheel index.");

    /// <summary>
    /// Linear scan in list order; with duplicate entries for one component the first wins and later
    /// ones are never returned.
    /// </summary>
    public ComponentManifest GetComponent(RuntimeComponent component)
    {
        foreach (var candidate in Components)
        {
            if (candidate.Component == component)
            {
                return candidate;
            }
        }

        // Also reached for an empty list; the interpolated enum uses ToString, so it reads
        // 'Voice', not the JSON name 'voice'.
        throw new KeyNotFoundException($"The runtime manifest has no '{component}' component.");
    }

    /// <summary>
    /// Builds new objects on every call with nothing cached; sharing happens only inside one
    /// returned manifest.
    /// </summary>
    public static RuntimeManifest CreateDefault()
    {
        // One PackageIndex placed in the Indexes of training, inference and voice; backend does
        // not list it.
        var cuda = new PackageIndex(
            "pytorch-cu130",
            new Uri("https://download.pytorch.org/whl/cu130"));

        // Reused as the Torch policy of training, inference and voice, so all three take torch
        // from the same CUDA index.
        var trainingTorch = new TorchPolicy(cuda.Url);

        // Replacement source for skipped torch packages on osx-arm64; the backend's CpuTorchIndex
        // is a separate Uri with the same address.
        var cpu = new Uri("https://download.pytorch.org/whl/cpu");
        // Each entry replaces a CUDA package on OsxArm64 with the CPU index and records why.
        // Training and inference take both entries, while voice takes only element 0, the torch
        // entry, because it pins no torchvision, so reordering this list changes what voice gets.
        IReadOnlyList<PlatformSkip> osxArm64TorchSkips =
        [
            new PlatformSkip(
                "torch",
                RuntimePlatform.OsxArm64,
                cpu,
                "download.pytorch.org/whl/cu130 serves torch 2.13.0+cu130 for " +
                "manylinux_2_28_aarch64, manylinux_2_28_x86_64 and win_amd64 only"),
            new PlatformSkip(
                "torchvision",
                RuntimePlatform.OsxArm64,
                cpu,
                "download.pytorch.org/whl/cu130 serves torchvision 0.28.0+cu130 for " +
                "manylinux_2_28_aarch64, manylinux_2_28_x86_64 and win_amd64 only")
        ];

        // Every package uses an exact == pin; direct downloads also carry a SHA-256 digest and a
        // source commit that matches the commit segment of their URL.
        return new RuntimeManifest
        {
            PythonVersion = "3.12",
            UvVersion = "0.9.7",
            Components =
            [
                new ComponentManifest
                {
                    // Backend is the only component that sets byte sizes and a CpuTorchIndex, and
                    // it sets no Indexes, Torch, Excludes or skips. Peak exceeds installed by
                    // 2,519,288,520 − 2,300,000,000 = 219,288,520 bytes, while resting is below
                    // both.
                    Component = RuntimeComponent.Backend,
                    LockId = "backend.lock",
                    InstalledBytes = 2_300_000_000,
                    // The research run's measured ceiling and the floor it
                    // settled to once the whole lock was installed.
                    PeakBytes = 2_519_288_520,
                    RestingBytes = 1_380_480_829,
                    CpuTorchIndex = new Uri("https://download.pytorch.org/whl/cpu"),
                    Packages =
                    [
                        new PythonPackage("pillow", "==13.0.0"),
                        new PythonPackage("pillow-heif", "==1.3.0"),
                        new PythonPackage("numpy", "==2.1.3"),
                        new PythonPackage("opencv-python-headless", "==4.11.0.86"),
                        new PythonPackage("certifi", "==2026.10.19"),

                        new PythonPackage("c2pa-python", "==0.38.0"),

                        // trustmark's inference path uses ONNX Runtime only for its
                        // semantic false-positive guard. Its official 1.31.0 wheels cover
                        // the shipped CPython 3.12 matrix across CPU/macOS, Linux x86/ARM
                        // and Windows x64. A missing CoreMLExecutionProvider falls back
                        // to CPU while preserving trustmark's CUDAExecutionProvider
                        // preference where provided.
                        new PythonPackage("onnxruntime", "==1.31.0"),

                        new PythonPackage("ai-edge-litert", "==2.4.1"),
                        new PythonPackage("ml-dtypes", "==0.5.4"),
                        new PythonPackage("torch", "==2.13.0"),
                        new PythonPackage("torchvision", "==0.28.0"),
                        new PythonPackage(
                            "trustmark",
                            "==0.9.2",
                            DirectUrl: new Uri(
                                "https://downloads.example/runtime/trustmark/" +
                                "4a1a3ce97b3f81bb00b73bed4512038171508f87/" +
                                "trustmark-0.9.2-py3-none-any.whl"),
                            ContentHash:
                                "b0534ee69591a305f51bfbff52348d075d35e1bc3ec3c97dadabf8cac535c27f",
                            SourceRevision:
                                "4a1a3ce97b3f81bb00b73bed4512038171508f87")
                    ]
                },
                new ComponentManifest
                {
                    Component = RuntimeComponent.Training,
                    LockId = "training.lock",
                    Indexes = [cuda],
                    Torch = trainingTorch,
                    Packages =
                    [
                        new PythonPackage("torch", "==2.13.0"),
                        new PythonPackage("torchvision", "==0.28.0"),
                        new PythonPackage("accelerate", "==1.6.0"),
                        new PythonPackage("opencv-python-headless", "==4.11.0.86"),
                        new PythonPackage("pillow", "==13.0.0"),
                        new PythonPackage("certifi", "==2026.10.19"),
                        // Calletec's fork of kohya-ss/musubi-tuner.
                        new PythonPackage(
                            "musubi-tuner",
                            "==0.3.4",
                            DirectUrl: new Uri(
                                "https://downloads.example/runtime/musubi-tuner/" +
                                "8934cfbbb4b9bcfa8071ce209129f0c5eb5df2e6/no-hunyuan/" +
                                "musubi_tuner-0.3.4-py3-none-any.whl"),
                            ContentHash:
                                "a081017aceea3e38478cb5e0250316e1ea0a094766c4126fd75677835025f695",
                            SourceRevision:
                                "8934cfbbb4b9bcfa8071ce209129f0c5eb5df2e6")
                    ],
                    Excludes = ["opencv-python"],
                    PlatformSkips = osxArm64TorchSkips
                },
                new ComponentManifest
                {
                    Component = RuntimeComponent.Inference,
                    LockId = "inference.lock",
                    Indexes = [cuda],
                    Torch = trainingTorch,
                    Packages =
                    [
                        new PythonPackage("torch", "==2.13.0"),
                        new PythonPackage("torchvision", "==0.28.0"),
                        new PythonPackage("safetensors", "==0.4.5"),
                        new PythonPackage("accelerate", "==1.6.0"),
                        new PythonPackage("einops", "==0.7.0"),
                        new PythonPackage("transformers", "==4.57.6"),
                        new PythonPackage("diffusers", "==0.32.1"),

                        new PythonPackage("opencv-python-headless", "==4.11.0.86"),
                        new PythonPackage("av", "==14.0.1"),
                        new PythonPackage("pillow", "==13.0.0"),
                        new PythonPackage("pillow-heif", "==1.3.0"),
                        new PythonPackage("certifi", "==2026.10.19"),
                        new PythonPackage("numpy", "==2.1.3"),
                        // Same fork pin as the training environment.
                        new PythonPackage(
                            "musubi-tuner",
                            "==0.3.4",
                            DirectUrl: new Uri(
                                "https://downloads.example/runtime/musubi-tuner/" +
                                "8934cfbbb4b9bcfa8071ce209129f0c5eb5df2e6/no-hunyuan/" +
                                "musubi_tuner-0.3.4-py3-none-any.whl"),
                            ContentHash:
                                "a081017aceea3e38478cb5e0250316e1ea0a094766c4126fd75677835025f695",
                            SourceRevision:
                                "8934cfbbb4b9bcfa8071ce209129f0c5eb5df2e6")
                    ],
                    Excludes = ["opencv-python"],
                    PlatformSkips = osxArm64TorchSkips
                },
                new ComponentManifest
                {
                    Component = RuntimeComponent.Voice,
                    LockId = "voice.lock",
                    Indexes = [cuda],
                    Torch = trainingTorch,
                    Packages =
                    [
                        new PythonPackage("torch", "==2.13.0"),
                        new PythonPackage(
                            "qwen-tts",
                            "==0.1.1",
                            DirectUrl: new Uri(
                                "https://downloads.example/runtime/qwen-tts/" +
                                "6cafe5582caea83df269c36b1ce62d953a9cc66b/" +
                                "transformers5/qwen_tts-0.1.1-py3-none-any.whl"),
                            ContentHash:
                                "7b16eead8bd5c7ae5ee40eeb0e18eaba74ccd28c1dda2ece905ec92597287626",
                            SourceRevision:
                                "6cafe5582caea83df269c36b1ce62d953a9cc66b"),
                        new PythonPackage("transformers", "==5.23.0"),
                        new PythonPackage("accelerate", "==1.16.0"),
                        new PythonPackage("soundfile", "==0.14.0"),
                        new PythonPackage("av", "==19.0.2"),
                        new PythonPackage("certifi", "==2026.10.19"),
                        new PythonPackage("pillow", "==13.0.0")
                    ],
                    Excludes = ["gradio", "torchaudio", "sox", "onnxruntime"],
                    PlatformSkips = [osxArm64TorchSkips[0]]
                }
            ]
        };
    }
}
