using CommunityToolkit.Maui;
using Seltevan.PdfEditor.Licensing;
using PdfBatchEditor.ViewModels;
using PdfBatchEditor.Views;

namespace PdfBatchEditor;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Every service and view model below is a singleton, so each page keeps its state for the
        // lifetime of the app rather than being rebuilt on navigation.
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            })
            // Use the native MenuPicker handler on Mac Catalyst.
            .ConfigureMauiHandlers(h =>
            {
                // Controls.MenuPicker is mapped to a Mac Catalyst handler; elsewhere it keeps the
                // Picker's own handler.
#if MACCATALYST
                h.AddHandler<Controls.MenuPicker, Platforms.MacCatalyst.MenuPickerHandler>();
#endif
            });

        // DI
        builder.Services.AddSingleton<PdfBatchEditor.Services.SettingsService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.FileService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.IMessageService, PdfBatchEditor.Services.MessageService>();

        // License + feature gating
        builder.Services.AddSingleton<PdfBatchEditor.Services.ILicenseClientService, PdfBatchEditor.Services.LicenseClientService>();
        // LicenseGuard is registered after ILicenseClientService, which it can be resolved
        // alongside for feature gating.
        builder.Services.AddSingleton<PdfBatchEditor.Services.LicenseGuard>();

        // Domain services for Edit + Protect op families
        builder.Services.AddSingleton<PdfBatchEditor.Services.FindReplaceService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.RedactService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.OptimizeService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.PdfAService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.SignService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.SecurityService>();

        // Organize + Pages + Annotate
        builder.Services.AddSingleton<PdfBatchEditor.Services.MergeService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.ImpositionService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.SplitService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.FormFillService>();

        // Runtime Engines
        builder.Services.AddSingleton<PdfBatchEditor.Services.RenameService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.BatesService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.WatermarkService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.MetadataService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.PipelineService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.BackupService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.PdfInspectorService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.MakeSearchableService>();
        builder.Services.AddSingleton<PdfBatchEditor.Services.OperationLogService>();
        // The folder picker is registered behind an interface so the view models depend on the
        // abstraction rather than the platform implementation.
        builder.Services.AddSingleton<PdfBatchEditor.Services.IFolderPickerService, PdfBatchEditor.Services.FolderPickerService>();

        // Update check
        builder.Services.AddSingleton<PdfBatchEditor.Services.UpdateCheckService>();

        // Rename templates
        builder.Services.AddSingleton<TemplateManager>();
        builder.Services.AddSingleton<AppRuntimeManager>();
        builder.Services.AddSingleton<PromptAnalyzer>();

        // ViewModels
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<DashboardViewModel>();
        builder.Services.AddSingleton<FindReplaceViewModel>();
        builder.Services.AddSingleton<RedactViewModel>();
        builder.Services.AddSingleton<OptimizeViewModel>();
        builder.Services.AddSingleton<PdfAViewModel>();
        builder.Services.AddSingleton<SignViewModel>();
        builder.Services.AddSingleton<SecurityViewModel>();
        builder.Services.AddSingleton<MergeViewModel>();
        builder.Services.AddSingleton<ImpositionViewModel>();
        builder.Services.AddSingleton<SplitViewModel>();
        builder.Services.AddSingleton<FormFillViewModel>();
        builder.Services.AddSingleton<BatesViewModel>();
        builder.Services.AddSingleton<WatermarkViewModel>();
        builder.Services.AddSingleton<MetadataViewModel>();
        builder.Services.AddSingleton<PipelineViewModel>();
        builder.Services.AddSingleton<LogCenterViewModel>();
        builder.Services.AddSingleton<SettingsViewModel>();

        // MainPage is a singleton because App.CreateWindow resolves it from the container; the
        // window shows an empty page if this registration is removed.
        builder.Services.AddSingleton<MainPage>();

        // Building the app freezes the service collection, so all registrations must come before
        // this call.
        return builder.Build();
    }
}
