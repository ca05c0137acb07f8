/*
 * Checks FileUploadAgreementStore, which keeps each likeness's cloud upload agreement in
 * likenesses/agreements.json under the app data root. Fresh store instances read back what an
 * earlier one recorded, and retiring removes the entry. An unreadable file is reported as unread
 * rather than as no agreement, and it is moved aside when a new agreement is recorded.
 */
using Calletec.Infrastructure.Journal;
using DradeDor.Sections.CloudRegion;
using DradeDor.Sections.NewLikeness;

namespace DradeDor.Tests.NewLikeness;

public sealed class UploadAgreementTests
{
    /// <summary>
    /// One fixed acceptance, reused so that Equal compares whole records.
    /// </summary>
    private static readonly CloudAgreementAcceptance Agreed = new("v3", new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero), "local");

    [Fact]
    public void An_agreement_is_kept_across_windows_until_the_likeness_is_retired()
    {
        using var root = new TempRoot();
        var paths = new AppDataPaths(root.Folder);

        Assert.True(new FileUploadAgreementStore(paths).Record("anna", Agreed));

        // A later window reads the same file.
        var again = new FileUploadAgreementStore(paths);
        Assert.Equal(Agreed, again.Find("anna"));
        Assert.True(File.Exists(Path.Combine(root.Folder, "likenesses", "agreements.json")));

        // Retiring takes a moment after the acceptance, here one day later. Afterwards a fresh
        // store finds nothing.
        Assert.True(again.Retire("anna", Agreed.AcceptedAt.AddDays(1)));
        Assert.Null(new FileUploadAgreementStore(paths).Find("anna"));
    }

    [Fact]
    public void An_unreadable_store_is_said_to_be_unread_then_set_aside_when_agreeing_afresh()
    {
        using var root = new TempRoot();
        var paths = new AppDataPaths(root.Folder);
        var folder = Directory.CreateDirectory(Path.Combine(root.Folder, "likenesses")).FullName;
        File.WriteAllText(Path.Combine(folder, "agreements.json"), "{ not json");
        var store = new FileUploadAgreementStore(paths);

        // Unread is not the same as "never agreed": the caller can tell.
        Assert.False(store.TryFind("anna", out var none));
        Assert.Null(none);

        Assert.True(store.Record("anna", Agreed));
        Assert.Equal(Agreed, store.Find("anna"));
        // Recording over the broken file keeps the old contents as one set-aside record whose name
        // carries the prefix.
        var setAside = Assert.Single(store.SetAsideRecords());
        Assert.StartsWith(FileUploadAgreementStore.SetAsidePrefix, setAside.Name, StringComparison.Ordinal);
    }
}
