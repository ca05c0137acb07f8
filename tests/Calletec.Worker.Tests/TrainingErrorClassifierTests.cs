/*
 * Tests how a failed trainer's error tail becomes a kind, a reason and an owner-facing sentence,
 * which kind wins when several match, how the training place picks the sentence, and that
 * IsOwnerSentence accepts only the exact sentences the code writes.
 */
using Calletec.Core.Safeguards;
using Calletec.Core.Training;
using Calletec.Infrastructure.RunPod;
using Calletec.Worker.Training;

namespace Calletec.Worker.Tests;

/// <summary>What a failed trainer's stderr becomes for the owner, and which sentences pass as the owner's.</summary>
public sealed class TrainingErrorClassifierTests
{
    [Fact]
    public void Memory_outranks_a_full_disk_and_the_place_picks_the_disk_sentence()
    {
        // The disk line comes first yet out-of-memory still wins, so line order does not decide
        // the kind.
        var both = TrainingErrorClassifier.Classify(
            TrainingPhase.Train, 1, ["OSError: [Errno 28] No space left on device", "torch.cuda.OutOfMemoryError: CUDA out of memory."]);
        Assert.Equal(TrainingFailureKind.OutOfMemory, both.Kind);

        string[] tail = ["No space left on device", "x", "[Errno 28] write"];
        // The reason is the last disk line of the tail, and the drive letter given in lower case
        // appears as D: in the sentence.
        var local = TrainingErrorClassifier.Classify(TrainingPhase.Train, 1, tail, TrainingPlace.ThisMachine, 'd');
        Assert.Equal(TrainingFailureKind.DiskFull, local.Kind);
        Assert.Equal("[Errno 28] write", local.Reason);
        Assert.Equal(TrainingDiskCopy.DiskFullMessage(TrainingPhase.Train, 'd'), local.Message);
        Assert.Contains("drive D:", local.Message);

        // On a rented card the same full disk gets the rented stop sentence for the phase, with no
        // drive letter.
        var rented = TrainingErrorClassifier.Classify(TrainingPhase.CacheLatents, 1, tail, TrainingPlace.RentedCard);
        Assert.Equal(RentedStopCopy.Stopped(TrainingPhase.CacheLatents), rented.Message);

        // Exit code 0 with only a traceback still classes as Generic, and the text-encoder phase's
        // sentence mentions captions.
        var generic = TrainingErrorClassifier.Classify(TrainingPhase.CacheTextEncoder, 0, ["Traceback (most recent call last):"]);
        Assert.Equal(TrainingFailureKind.Generic, generic.Kind);
        Assert.Contains("reading your captions", generic.Message);
    }

    [Fact]
    public void Every_sentence_the_classifier_and_its_neighbours_write_is_the_owners_and_raw_text_is_not()
    {
        // Every phase and place pair is tried with a disk line and with an empty tail, so no
        // combination may fall back to raw text.
        foreach (var phase in Enum.GetValues<TrainingPhase>())
        {
            foreach (var place in Enum.GetValues<TrainingPlace>())
            {
                Assert.True(TrainingErrorClassifier.IsOwnerSentence(
                    TrainingErrorClassifier.Classify(phase, 1, ["No space left on device"], place, 'e').Message));
                Assert.True(TrainingErrorClassifier.IsOwnerSentence(
                    TrainingErrorClassifier.Classify(phase, 1, [], place).Message));
            }
        }
        Assert.True(TrainingErrorClassifier.IsOwnerSentence(AgeScreenGate.RefusedMessage(3)));
        Assert.True(TrainingErrorClassifier.IsOwnerSentence(new InsufficientBalanceException(1.5m, 12m).Message));
        Assert.True(TrainingErrorClassifier.IsOwnerSentence(RentedStopCopy.Stalled(TimeSpan.FromMinutes(35))));

        Assert.False(TrainingErrorClassifier.IsOwnerSentence("CUDA out of memory. Tried to allocate 2.00 GiB"));
        // A trailing space is enough to fail, so the match is exact; null is answered false rather
        // than thrown.
        Assert.False(TrainingErrorClassifier.IsOwnerSentence(AgeScreenGate.RefusedMessage(3) + " "));
        Assert.False(TrainingErrorClassifier.IsOwnerSentence(null!));
    }
}
