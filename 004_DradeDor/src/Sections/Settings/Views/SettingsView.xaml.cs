/*
 * Loads the settings page layout, then looks up each named control in the page's name scope and
 * stores it in a field, so the lookups only work after the load.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using DradeDor.Controls;
using DradeDor.Onboarding.Views;

namespace DradeDor.Sections.Settings.Views {
    public partial class SettingsView : UserControl {
        private static readonly string[] QualityHelpNames = [
            "PicturesFeatureRowQualityHelp",
            "VoiceFeatureRowQualityHelp",
        ];

        /// <summary>
        /// With loadXaml false, nothing is loaded first. If no name scope is found, every field is
        /// set to null, because the ! only silences warnings.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode(
            "Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator",
            "12.1.6.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true) {
        if (loadXaml) {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var scope = this.FindNameScope();
        SettingsSurface = scope?.Find<ScrollViewer>(SurfaceName)!;
        SettingsColumn = scope?.Find<PageColumn>("SettingsColumn")!;
        RootStack = scope?.Find<StackPanel>("RootStack")!;
        RunGateNotice = scope?.Find<MessageBar>("RunGateNotice")!;
        FeaturesGroup = scope?.Find<StackPanel>("FeaturesGroup")!;
        PicturesFeatureRow = scope?.Find<SettingsRow>("PicturesFeatureRow")!;
        PicturesFeatureRowQuality = scope?.Find<StackPanel>("PicturesFeatureRowQuality")!;
        PicturesFeatureRowQualityHelp = scope?.Find<HelpMarker>("PicturesFeatureRowQualityHelp")!;
        PicturesFeatureRowState = scope?.Find<TextBlock>("PicturesFeatureRowState")!;
        PicturesFeatureRowBar = scope?.Find<InstallBar>("PicturesFeatureRowBar")!;
        PicturesFeatureRowPause = scope?.Find<Button>("PicturesFeatureRowPause")!;
        PicturesFeatureRowResume = scope?.Find<Button>("PicturesFeatureRowResume")!;
        PicturesFeatureRowDownloadNow = scope?.Find<Button>("PicturesFeatureRowDownloadNow")!;
        PicturesFeatureRowSize = scope?.Find<StackPanel>("PicturesFeatureRowSize")!;
        PicturesFeatureRowSwitch = scope?.Find<ToggleSwitch>("PicturesFeatureRowSwitch")!;
        PicturesFeatureRowRefusal = scope?.Find<MessageBar>("PicturesFeatureRowRefusal")!;
        PicturesFeatureRowNotSaved = scope?.Find<MessageBar>("PicturesFeatureRowNotSaved")!;
        VoiceFeatureRow = scope?.Find<SettingsRow>("VoiceFeatureRow")!;
        VoiceFeatureRowQuality = scope?.Find<StackPanel>("VoiceFeatureRowQuality")!;
        VoiceFeatureRowQualityHelp = scope?.Find<HelpMarker>("VoiceFeatureRowQualityHelp")!;
        VoiceFeatureRowState = scope?.Find<TextBlock>("VoiceFeatureRowState")!;
        VoiceFeatureRowBar = scope?.Find<InstallBar>("VoiceFeatureRowBar")!;
        VoiceFeatureRowPause = scope?.Find<Button>("VoiceFeatureRowPause")!;
        VoiceFeatureRowResume = scope?.Find<Button>("VoiceFeatureRowResume")!;
        VoiceFeatureRowDownloadNow = scope?.Find<Button>("VoiceFeatureRowDownloadNow")!;
        VoiceFeatureRowSize = scope?.Find<StackPanel>("VoiceFeatureRowSize")!;
        VoiceFeatureRowSwitch = scope?.Find<ToggleSwitch>("VoiceFeatureRowSwitch")!;
        VoiceFeatureRowRefusal = scope?.Find<MessageBar>("VoiceFeatureRowRefusal")!;
        VoiceFeatureRowNotSaved = scope?.Find<MessageBar>("VoiceFeatureRowNotSaved")!;
        VideoFeatureRow = scope?.Find<SettingsRow>("VideoFeatureRow")!;
        VideoFeatureRowSoon = scope?.Find<TextBlock>("VideoFeatureRowSoon")!;
        TalkingFeatureRow = scope?.Find<SettingsRow>("TalkingFeatureRow")!;
        TalkingFeatureRowSoon = scope?.Find<TextBlock>("TalkingFeatureRowSoon")!;
        SoundFeatureRow = scope?.Find<SettingsRow>("SoundFeatureRow")!;
        SoundFeatureRowSoon = scope?.Find<TextBlock>("SoundFeatureRowSoon")!;
        WorkAndModelsGroup = scope?.Find<StackPanel>("WorkAndModelsGroup")!;
        ModelDownloadsSection = scope?.Find<StackPanel>("ModelDownloadsSection")!;
        WhereTheWorkRunsRow = scope?.Find<SettingsRow>("WhereTheWorkRunsRow")!;
        PART_WhereTheWorkRunsLine = scope?.Find<TextBlock>("PART_WhereTheWorkRunsLine")!;
        PART_DriverBar = scope?.Find<MessageBar>("PART_DriverBar")!;
        PART_MachineSetupCards = scope?.Find<WhereTheWorkRuns>("PART_MachineSetupCards")!;
        PART_CloudUnavailableReason = scope?.Find<TextBlock>("PART_CloudUnavailableReason")!;
        PART_CloudSignIn = scope?.Find<Panel>("PART_CloudSignIn")!;
        ModelDownloadsRow = scope?.Find<SettingsRow>("ModelDownloadsRow")!;
        ModelDownloadsAllInTick = scope?.Find<Path>("ModelDownloadsAllInTick")!;
        ModelDownloadsLine = scope?.Find<TextBlock>("ModelDownloadsLine")!;
        ModelDownloadDifferenceNote = scope?.Find<TextBlock>("ModelDownloadDifferenceNote")!;
        DownloadsBar = scope?.Find<ItemsControl>("DownloadsBar")!;
        PauseAll = scope?.Find<Button>("PauseAll")!;
        PART_ModelDownloadsRetry = scope?.Find<Button>("PART_ModelDownloadsRetry")!;
        DownloadNow = scope?.Find<Button>("DownloadNow")!;
        DownloadsRefusal = scope?.Find<MessageBar>("DownloadsRefusal")!;
        ImprovementsRow = scope?.Find<SettingsRow>("ImprovementsRow")!;
        ImprovementsCaption = scope?.Find<TextBlock>("ImprovementsCaption")!;
        ImprovementsLine = scope?.Find<TextBlock>("ImprovementsLine")!;
        ImprovementsBar = scope?.Find<InstallBar>("ImprovementsBar")!;
        PauseImprovements = scope?.Find<Button>("PauseImprovements")!;
        ResumeImprovements = scope?.Find<Button>("ResumeImprovements")!;
        DownloadImprovementNow = scope?.Find<Button>("DownloadImprovementNow")!;
        UpdateCalletec = scope?.Find<Button>("UpdateCalletec")!;
        ImprovementsSwitch = scope?.Find<ToggleSwitch>("ImprovementsSwitch")!;
        GraphicsCardSection = scope?.Find<StackPanel>("GraphicsCardSection")!;
        GraphicsCardPicker = scope?.Find<ComboBox>("GraphicsCardPicker")!;
        CalletecCloudRow = scope?.Find<SettingsRow>("CalletecCloudRow")!;
        HostingerOAuthGroup = scope?.Find<StackPanel>("HostingerOAuthGroup")!;
        StorageSection = scope?.Find<StackPanel>(StorageName)!;
        DataRootRow = scope?.Find<SettingsRow>("DataRootRow")!;
        ChangeDataRootButton = scope?.Find<Button>("ChangeDataRootButton")!;
        DataRootShutReason = scope?.Find<MessageBar>("DataRootShutReason")!;
        DataFolderNotPrivateLine = scope?.Find<MessageBar>("DataFolderNotPrivateLine")!;
        PrivacyAndDataSection = scope?.Find<StackPanel>("PrivacyAndDataSection")!;
        OutputMarkSection = scope?.Find<StackPanel>("OutputMarkSection")!;
        OutputMarkCountryRow = scope?.Find<SettingsRow>("OutputMarkCountryRow")!;
        OutputMarkCountryLine = scope?.Find<TextBlock>("OutputMarkCountryLine")!;
        OutputMarkCountryWhy = scope?.Find<TextBlock>("OutputMarkCountryWhy")!;
        OutputMarkCountry = scope?.Find<TypeToFindComboBox>("OutputMarkCountry")!;
        OutputMarkRow = scope?.Find<SettingsRow>("OutputMarkRow")!;
        OutputMarkHelper = scope?.Find<TextBlock>("OutputMarkHelper")!;
        OutputMarkRequired = scope?.Find<TextBlock>("OutputMarkRequired")!;
        OutputMarkToggle = scope?.Find<ToggleSwitch>("OutputMarkToggle")!;
        CrashReportsSection = scope?.Find<StackPanel>("CrashReportsSection")!;
        CrashReportsNote = scope?.Find<TextBlock>("CrashReportsNote")!;
        CrashReportsSwitch = scope?.Find<ToggleSwitch>("CrashReportsSwitch")!;
        CrashReportsSaveNote = scope?.Find<MessageBar>("CrashReportsSaveNote")!;
        MailSection = scope?.Find<StackPanel>("MailSection")!;
        RepairSection = scope?.Find<StackPanel>(UpkeepName)!;
        RepairReturnButton = scope?.Find<Button>("RepairReturnButton")!;
        RepairReturnUnavailable = scope?.Find<TextBlock>("RepairReturnUnavailable")!;
        StopRepairButton = scope?.Find<Button>("StopRepairButton")!;
        RepairButton = scope?.Find<Button>("RepairButton")!;
        FailureNotice = scope?.Find<MessageBar>("FailureNotice")!;
        TechnicalRecordSection = scope?.Find<StackPanel>("TechnicalRecordSection")!;
        ResetMachineSetupButton = scope?.Find<Button>("ResetMachineSetupButton")!;
        ReclaimSection = scope?.Find<StackPanel>("ReclaimSection")!;
        RemoveModelsButton = scope?.Find<Button>("RemoveModelsButton")!;
        RemoveRuntimeButton = scope?.Find<Button>("RemoveRuntimeButton")!;
        ModelsSection = scope?.Find<StackPanel>("ModelsSection")!;
        RemovePreviousModels = scope?.Find<Button>("RemovePreviousModels")!;
        RestorePreviousModels = scope?.Find<Button>("RestorePreviousModels")!;
        DiagnosticsSection = scope?.Find<StackPanel>("DiagnosticsSection")!;
        DiagnosticsRow = scope?.Find<SettingsRow>("DiagnosticsRow")!;
        LastExamineLead = scope?.Find<TextBlock>("LastExamineLead")!;
        InstallExamineButton = scope?.Find<Button>("InstallExamineButton")!;
        HonouredOverridesBlock = scope?.Find<StackPanel>("HonouredOverridesBlock")!;
        HonouredOverrides = scope?.Find<TextBlock>("HonouredOverrides")!;
        HonouredOverridesNote = scope?.Find<TextBlock>("HonouredOverridesNote")!;
        LastExamineReason = scope?.Find<TextBlock>("LastExamineReason")!;
        JournalLibrarySentence = scope?.Find<MessageBar>("JournalLibrarySentence")!;
        }
    }
}
