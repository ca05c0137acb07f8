using System.Text.Json.Serialization;

namespace Calletec.Core.Cloud;

/// <summary>
/// What a render job is, sealed where the job is sent: the inline contract it carries, the knobs its
/// picture count is figured from, and the filing that works out where the pictures belong and what
/// account of themselves they carry. Everything here is a constant of this build or a fact of the
/// likeness — the same in every run, and deliberately not a madam's to re-type.
/// </summary>
/// <param name="Prompt">The picture to be made, as the madam will see it written back at her: her own sentence, and the words behind every <c>{insert}</c> used for it, assured to make the prompt she typed back word for word and nothing else sewn onto it.</param>
/// <param name="LikenessId">The code the service has in its catalogue.</param>
/// <param name="LikenessName">The madam's own name for it — the bare code where she had not given one; what a likeness is filed under once the catalogue has been read.</param>
/// <param name="Checkpoint">The alpha of the likeness's LoRA checkpoint the pictures are rendered with — ".950" at the first useful-interpretation likeness, left verbatim because a shorter rendering names a different alpha and a different checkpoint.</param>
/// <param name="RunMadeOn">The day the same prompt, likeness and checkpoint are sent, as the catalogue keeps it: American month, day, year. Together with the other three it names a batch — the folder of pictures〈n〉 and of materials becomes artifacts/Mon_DD_YYYY/terms.file_code/picture_batch_〈n〉/〈shape〉/〈size〉 — so two different prompts, likenesses or checkpoints can never both claim the same day's folder again, and the catalogue serialises the same day's job after the same day's job.</param>
/// <param name="Subject">The named subject in the first place—the person the madam has gathered photographs of, folder 00; the counter inside the party's szFolderID.</param>
/// <param name="Scene">The materials themselves, folder 01 — the worksheets and the named photographs she uploaded in the same hour; the counter outside the party's szFolderID, which is what lets one subject own as many runs as they have runs of materials.</param>
/// <param name="Shape">The shapes section the batch falls into — portrait, landscape or square. Constant for today's run; named from the answer rather than the literal so that deciding it per render later is not a word hunt.</param>
/// <param name="Size">The (title) size folder — 512x768 for today's run; a cloud render under this build produces this size and no other, so a run decided differently later answers to one name here, not three literals.</param>
public sealed record CalletecCloudRenderFiling(
    string Prompt,
    string LikenessId,
    string LikenessName,
    string Checkpoint,
    string RunMadeOn,
    string Subject,
    string Scene,
    string Shape,
    string Size);
