namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>What the recorder needs of the page around it.</summary>
internal interface IWindowRecordingHost
{
    /// <summary>Refuses unless the conditions are agreed.</summary>
    bool RefuseUnlessAgreed();

    /// <summary>Leaves the recorder.</summary>
    void LeaveRecording();

    /// <summary>Adds the given frames to the library, or returns false when that could
    /// not be. <paramref name="otherPeople"/> is how many of the frames show another
    /// person; <paramref name="overlayOnPerson"/> is how many carry an overlay on a
    /// person.</summary>
    Task<bool> AddRecordedFramesAsync(
        IReadOnlyList<RecordedFrameToAdd> frames,
        int videos,
        int otherPeople,
        int overlayOnPerson);

    /// <summary>Says the recorder's list of recordings has changed.</summary>
    void RecordingsChanged();

    /// <summary>Offers the voice from the given sound; does nothing by default.</summary>
    void OfferVoiceFrom(string sound) { }
}
