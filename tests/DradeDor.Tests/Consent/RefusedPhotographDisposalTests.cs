/*
 * Builds a project on disk, then hands RefusedPhotographDisposal an age refusal and checks what
 * remains. The project holds original photographs, a crop copy at the path JobCropCopyService
 * gives, a dataset with image and caption files, a staged list and a saved project document. Each
 * refusal carries the lowercase SHA-256 hex of the refused file's bytes. The first test refuses
 * the original and expects it gone from the draft, the document, the crop and the dataset and
 * staged list, while the original file and the adult photograph stay. The second refuses the crop
 * path and expects the matching original to leave the document.
 */
using System.Security.Cryptography;
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Project;
using Calletec.Core.Safeguards;
using Calletec.Core.Training;
using DradeDor.Sections.Consent;
using DradeDor.Tests.Start;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;

namespace DradeDor.Tests.Consent;

/// <summary>A photograph the age screen refused leaves the draft, the document, its close-up copy and the dataset.</summary>
public sealed class RefusedPhotographDisposalTests : IDisposable
{
    private readonly TempProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    /// <summary>
    /// A successful single-face front reading, evaluated for a person at 1024, so the draft and the
    /// document each hold an entry per photograph.
    /// </summary>
    private static DraftImage Photograph(string path)
    {
        var reading = new ImageAnalysis
        {
            Path = path, Ok = true, Width = 2000, Height = 3000, ShortSide = 2000, Format = "JPEG", Sharpness = 60,
            FaceCount = 1, FaceW = 120, FaceH = 120, FaceX = 900, FaceY = 600, FaceDirection = "front",
        };
        return new DraftImage(reading, ImageEvaluator.Evaluate(reading, SubjectClass.Person, 1024));
    }

    private static string Write(string path, byte[] bytes)
    {
        // Creates the parent folders first, so nested project and dataset paths can be written in
        // one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task The_refused_photograph_goes_from_the_draft_document_crops_and_dataset_and_the_original_stays()
    {
        string projects = Path.Combine(_profile.Root, "Projects");
        string child = Write(Path.Combine(_profile.Root, "photos", "child.jpg"), [1, 1, 1]);
        string adult = Write(Path.Combine(_profile.Root, "photos", "adult.jpg"), [2, 2, 2]);
        // The crop path comes from the service itself, with the platform's case folding, so the
        // disposal and the test agree on where the copy lives.
        string crop = Write(JobCropCopyService.CropPathFor(projects, child, BackendPhotographReader.PlatformFoldsCase), [3, 3, 3]);
        string likeness = Path.Combine(projects, "ada");
        string dataset = Path.Combine(likeness, "_calletec", "dataset");
        // The dataset names entries by the original's file stem, with a .png image and a .txt
        // caption. Both files for the child must go.
        Write(Path.Combine(dataset, "child.png"), [3, 3, 3]);
        File.WriteAllText(Path.Combine(dataset, "child.txt"), "ohwx");
        Write(Path.Combine(dataset, "adult.png"), [2, 2, 2]);
        string list = Path.Combine(likeness, "_calletec", "dataset.staged.list");
        // The staged list keeps its comment line; only the child's entry should drop out.
        File.WriteAllText(list, "# staged\nchild.png\nadult.png\n");
        var draft = new WizardProjectDraft(new Krea2Profile()) { LikenessId = "ada" };
        draft.AddImage(Photograph(child));
        draft.AddImage(Photograph(adult));
        string document = Path.Combine(likeness, "project.calletec.json");
        File.WriteAllText(document, new LikenessProject
        {
            Id = "ada",
            Name = "Ada",
            Images = [.. draft.Images.Select(image => image.Evaluation)],
        }.ToJson());
        // Age 12, with the hash taken from the original's current bytes.
        var refused = new AgeScreenOutcome(child, AgeScreenVerdict.Refused, AgeScreenReason.UnderTheRefusalLine, 1, 12,
            Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(child))));

        // The returned text is only checked for naming the refused file.
        string said = await new RefusedPhotographDisposal(draft).RemoveRefusedAsync(document, [refused], CancellationToken.None);

        Assert.Contains("child.jpg", said);
        Assert.Equal([adult], draft.Images.Select(image => image.Analysis.Path));
        Assert.Equal([adult], LikenessProject.FromJson(File.ReadAllText(document)).Images.Select(image => image.Path));
        Assert.False(File.Exists(crop));
        Assert.False(File.Exists(Path.Combine(dataset, "child.png")) || File.Exists(Path.Combine(dataset, "child.txt")));
        Assert.True(File.Exists(Path.Combine(dataset, "adult.png")));
        Assert.Equal(["# staged", "adult.png"], File.ReadAllLines(list));
        // The source photograph itself is left on disk.
        Assert.True(File.Exists(child));
    }

    [Fact]
    public async Task A_photograph_refused_under_its_crop_copy_also_leaves_the_document()
    {
        string projects = Path.Combine(_profile.Root, "Projects");
        string child = Write(Path.Combine(_profile.Root, "photos", "child.jpg"), [1, 1, 1]);
        string adult = Write(Path.Combine(_profile.Root, "photos", "adult.jpg"), [2, 2, 2]);
        string crop = Write(JobCropCopyService.CropPathFor(projects, child, BackendPhotographReader.PlatformFoldsCase), [3, 3, 3]);
        var draft = new WizardProjectDraft(new Krea2Profile()) { LikenessId = "ada" };
        draft.AddImage(Photograph(child));
        draft.AddImage(Photograph(adult));
        string document = Path.Combine(projects, "ada", "project.calletec.json");
        Directory.CreateDirectory(Path.GetDirectoryName(document)!);
        File.WriteAllText(document, new LikenessProject { Id = "ada", Name = "Ada", Images = [.. draft.Images.Select(image => image.Evaluation)] }.ToJson());
        // Here the refusal names the crop copy and hashes the crop's bytes rather than the
        // original's.
        var refused = new AgeScreenOutcome(crop, AgeScreenVerdict.Refused, AgeScreenReason.UnderTheRefusalLine, 1, 12,
            Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(crop))));

        await new RefusedPhotographDisposal(draft).RemoveRefusedAsync(document, [refused], CancellationToken.None);

        // The document still loses the child entry, so a refusal under the crop path is traced
        // back to its original.
        Assert.Equal([adult], LikenessProject.FromJson(File.ReadAllText(document)).Images.Select(image => image.Path));
    }
}
