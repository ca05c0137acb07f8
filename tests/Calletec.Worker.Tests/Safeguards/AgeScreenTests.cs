/*
 * Tests the training age screen against a report in the backend's JSON shape: each photograph gets
 * a verdict from its faces' estimated ages, a photograph the report leaves out is held for
 * confirmation, and a refusal stops the decision from permitting.
 */
using Calletec.Core.Safeguards;
using Calletec.Worker.Safeguards;

namespace Calletec.Worker.Tests.Safeguards;

/// <summary>The age screen over the backend's report: each photograph judged by its youngest face, unanswered ones held.</summary>
public sealed class AgeScreenTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose removes with everything in
    /// it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("calletec-age-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Answers from a report in the backend's shape, as the estimator reads it.</summary>
    private sealed class Report(string json) : IPhotoAgeEstimator
    {
        /// <summary>
        /// Parses the fixed JSON with BackendPhotoAgeEstimator.Read for whatever paths are asked,
        /// so the real parsing runs without a backend process.
        /// </summary>
        public Task<PhotoAgeEstimate> EstimateAsync(IReadOnlyList<string> photographPaths, CancellationToken cancellationToken)
            => Task.FromResult(new PhotoAgeEstimate(BackendPhotoAgeEstimator.Read(json, photographPaths)));
    }

    [Fact]
    public async Task A_child_is_refused_an_adult_accepted_and_an_unanswered_photograph_held()
    {
        // Each file holds one different byte, so the three content hashes differ.
        string[] paths = [.. new[] { "child", "adult", "missing" }.Select((name, i) =>
        {
            var path = Path.Combine(_root, name + ".jpg");
            File.WriteAllBytes(path, [(byte)i]);
            return path;
        })];
        // The doubled dollar sign keeps the JSON braces literal; each path is serialised as a
        // quoted JSON string, and the third file is left out of the report.
        var json = $$"""
            {"images": [
              {"path": {{System.Text.Json.JsonSerializer.Serialize(paths[0])}}, "ok": true, "faces": [{"x": 0, "y": 0, "width": 120, "height": 120, "age": 12.5}]},
              {"path": {{System.Text.Json.JsonSerializer.Serialize(paths[1])}}, "ok": true, "faces": [{"x": 0, "y": 0, "width": 120, "height": 120, "age": 31}]}
            ]}
            """;

        var decision = await new TrainingAgeScreen(new Report(json)).JudgeAsync(paths, new HashSet<string>(), null, CancellationToken.None);

        // A face aged 12.5 is refused, one aged 31 accepted, and the unreported photograph is held
        // as Confirm with reason Unreadable.
        Assert.Equal(
            [AgeScreenVerdict.Refused, AgeScreenVerdict.Accepted, AgeScreenVerdict.Confirm],
            decision.Outcomes.Select(outcome => outcome.Verdict));
        Assert.Equal(AgeScreenReason.Unreadable, decision.Outcomes[2].Reason);
        // The outcome's hash is the lowercase hex SHA-256 of the file's bytes.
        Assert.Equal(
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(paths[0]))),
            decision.Outcomes[0].ContentSha256);
        Assert.False(decision.Permits);
    }
}
