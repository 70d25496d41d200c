using Seltevan.PdfEditor;

namespace PdfBatchEditor.Models;

/// <summary>
/// Everything the app restores at the next start: the loaded files, each tool's options and the
/// last dialog folders. SettingsService stores it as JSON; the defaults match a first launch.
/// </summary>
public class AppState
{
    public bool BackupOnOverwrite { get; set; } = true;
    public string BackupRootFolder { get; set; } = string.Empty;
    public bool GettingStartedDismissed { get; set; }
    public string LastActiveView { get; set; } = "dashboard";
    public bool SidebarCollapsed { get; set; }
    public bool IncludeSubfolders { get; set; } = true;
    public List<string> LoadedFilePaths { get; set; } = [];
    public List<string> LoadedFolderPaths { get; set; } = [];
    public List<string> DeselectedFilePaths { get; set; } = [];
    public TextFitting DefaultTextFitting { get; set; }
    public bool DefaultCaseSensitive { get; set; } = true;
    public bool DefaultWholeWord { get; set; }
    public string NoMatchesPopupLastShownDate { get; set; } = string.Empty;
    public OutputMode FindReplaceOutputMode { get; set; }
    public string FindReplaceOutputSuffix { get; set; } = "_replaced";
    public string FindReplaceOutputFolder { get; set; } = string.Empty;
    public bool FindReplacePreserveSubfolders { get; set; } = true;
    public bool ImageScanIncludeVectorGraphics { get; set; } = true;
    public bool FindReplaceIncludeOutlinedText { get; set; }
    public bool ImageScanLogosOnlyVectorGraphics { get; set; }
    public List<FindReplacePairDto> TextPairs { get; set; } = [];
    public string FindReplaceMergeDataPath { get; set; } = string.Empty;
    public string FindReplaceMergeNameColumn { get; set; } = "(row number)";
    public string FindReplaceMergeFileNamePattern { get; set; } = string.Empty;
    public List<FindReplacePairDto> FindReplaceMergePairs { get; set; } = [];
    public RedactStyle RedactStyle { get; set; }
    public string RedactReplacementText { get; set; } = "[REDACTED]";
    public OutputMode RedactOutputMode { get; set; }
    public string RedactOutputSuffix { get; set; } = "_redacted";
    public string RedactOutputFolder { get; set; } = string.Empty;
    public bool RedactPreserveSubfolders { get; set; } = true;
    public List<RedactPatternDto> RedactPatterns { get; set; } = [];
    public OptimizeProfile OptimizeProfile { get; set; }
    public int OptimizeImageDpi { get; set; } = 150;
    public int OptimizeJpegQuality { get; set; } = 75;
    public bool OptimizeCompressStreams { get; set; } = true;
    public bool OptimizeRemoveMetadata { get; set; }
    public OutputMode OptimizeOutputMode { get; set; }
    public string OptimizeOutputSuffix { get; set; } = "_optimized";
    public string OptimizeOutputFolder { get; set; } = string.Empty;
    public bool OptimizePreserveSubfolders { get; set; } = true;
    public PdfAMode PdfAMode { get; set; }
    public PdfALevel PdfALevel { get; set; } = PdfALevel.PdfA2b;
    public OutputMode PdfAOutputMode { get; set; }
    public string PdfAOutputSuffix { get; set; } = "_pdfa";
    public string PdfAOutputFolder { get; set; } = string.Empty;
    public bool PdfAPreserveSubfolders { get; set; } = true;
    public string SignCertificatePath { get; set; } = string.Empty;
    public SignatureType SignSignatureType { get; set; }
    public string SignReason { get; set; } = string.Empty;
    public string SignLocation { get; set; } = string.Empty;
    public OutputMode SignOutputMode { get; set; }
    public string SignOutputSuffix { get; set; } = "_signed";
    public string SignOutputFolder { get; set; } = string.Empty;
    public bool SignPreserveSubfolders { get; set; } = true;
    public SecurityMode SecurityMode { get; set; }
    public string SecurityUserPassword { get; set; } = string.Empty;
    public string SecurityOwnerPassword { get; set; } = string.Empty;
    public SecurityPreset SecurityPreset { get; set; } = SecurityPreset.PrintOnly;
    public PdfPermissionFlags SecurityPermissions { get; set; } = PdfPermissionFlags.Print;
    public string SecurityDecryptPassword { get; set; } = string.Empty;
    public OutputMode SecurityOutputMode { get; set; }
    public string SecurityOutputSuffix { get; set; } = "_secured";
    public string SecurityOutputFolder { get; set; } = string.Empty;
    public bool SecurityPreserveSubfolders { get; set; } = true;
    public bool MergeAddBookmarks { get; set; } = true;
    public string MergeOutputFileName { get; set; } = "merged.pdf";
    public string MergeOutputFolder { get; set; } = string.Empty;
    public int ImpositionRows { get; set; } = 2;
    public int ImpositionColumns { get; set; } = 1;
    public int ImpositionSheetIndex { get; set; }
    public bool ImpositionLandscape { get; set; }
    public bool ImpositionDrawCutLines { get; set; } = true;
    public double ImpositionMarginPoints { get; set; } = 18;
    public double ImpositionGutterPoints { get; set; } = 12;
    public bool ImpositionIncludeInPipeline { get; set; }
    public string ImpositionOutputFileName { get; set; } = "imposed.pdf";
    public string ImpositionOutputFolder { get; set; } = string.Empty;
    public SplitMode SplitMode { get; set; }
    public int SplitEveryNPages { get; set; } = 1;
    public string SplitNamingPattern { get; set; } = "{name}_part{n}";
    public SplitSaveTo SplitSaveTo { get; set; }
    public string SplitSaveToFolder { get; set; } = string.Empty;
    public FormMode FormFillMode { get; set; }
    public FieldNameDisplay FormFillFieldNameDisplay { get; set; }
    public bool FormFillFlatten { get; set; }
    public bool FormFillSplitDuplicateWidgets { get; set; }
    public PdfFormFieldAlignment FormFillTextAlignment { get; set; } = PdfFormFieldAlignment.Left;
    public string FormFillDataSourcePath { get; set; } = string.Empty;
    public string FormFillFileNameColumn { get; set; } = "(row number)";
    public string FormFillFileNamePattern { get; set; } = string.Empty;
    public bool FormFillShowRenameOptions { get; set; }
    public OutputMode FormFillOutputMode { get; set; }
    public string FormFillOutputSuffix { get; set; } = "_filled";
    public string FormFillOutputFolder { get; set; } = string.Empty;
    public bool FormFillPreserveSubfolders { get; set; } = true;
    public List<RenamePatternDto> RenamePatterns { get; set; } = [];
    public OutputMode RenameOutputMode { get; set; } = OutputMode.SaveToFolder;
    public string RenameOutputFolder { get; set; } = string.Empty;
    public bool RenamePreserveSubfolders { get; set; } = true;
    public string BatesPrefix { get; set; } = string.Empty;
    public string BatesSuffix { get; set; } = string.Empty;
    public int BatesStartNumber { get; set; } = 1;
    public int BatesDigits { get; set; } = 6;
    public BatesPosition BatesPosition { get; set; } = BatesPosition.BottomRight;
    public int BatesFontSize { get; set; } = 10;
    public double BatesMarginInches { get; set; } = 0.5;
    public string BatesConfidentialityLabel { get; set; } = string.Empty;
    public bool BatesSkipFirstPage { get; set; }
    public bool BatesCounterAdvancesOnSkippedPages { get; set; }
    public bool BatesAllowSignedInput { get; set; }
    public bool BatesIncludeInPipeline { get; set; }
    public OutputMode BatesOutputMode { get; set; }
    public string BatesOutputSuffix { get; set; } = "_bates";
    public string BatesOutputFolder { get; set; } = string.Empty;
    public bool BatesPreserveSubfolders { get; set; } = true;
    public string WatermarkText { get; set; } = "CONFIDENTIAL";
    public WatermarkPlacement WatermarkPlacement { get; set; }
    public double WatermarkFontSize { get; set; } = 48;
    public double WatermarkOpacity { get; set; } = 0.3;
    public string WatermarkColorHex { get; set; } = "#C0C0C0";
    public string WatermarkPageRange { get; set; } = string.Empty;
    public bool WatermarkIncludeInPipeline { get; set; }
    public OutputMode WatermarkOutputMode { get; set; }
    public string WatermarkOutputSuffix { get; set; } = "_watermarked";
    public string WatermarkOutputFolder { get; set; } = string.Empty;
    public bool WatermarkPreserveSubfolders { get; set; } = true;
    public string QrCodesContent { get; set; } = "{FileNameNoExt}";
    public BarcodeType QrCodesBarcodeType { get; set; } = BarcodeType.QRCode;
    public QrPosition QrCodesPosition { get; set; } = QrPosition.TopRight;
    public double QrCodesSizePoints { get; set; } = 72;
    public double QrCodesMarginInches { get; set; } = 0.5;
    public QrErrorCorrection QrCodesErrorCorrection { get; set; } = QrErrorCorrection.Medium;
    public QrPageSelection QrCodesPages { get; set; } = QrPageSelection.AllPages;
    public string QrCodesPageRange { get; set; } = string.Empty;
    public string QrCodesCaption { get; set; } = string.Empty;
    public bool QrCodesIncludeInPipeline { get; set; }
    public OutputMode QrCodesOutputMode { get; set; }
    public string QrCodesOutputSuffix { get; set; } = "_qr";
    public string QrCodesOutputFolder { get; set; } = string.Empty;
    public bool QrCodesPreserveSubfolders { get; set; } = true;
    public bool BatesAddQrCode { get; set; }
    public MetadataMode MetadataMode { get; set; }
    public bool MetadataSyncXmp { get; set; } = true;
    public bool MetadataStripAuthor { get; set; } = true;
    public bool MetadataStripTitleSubjectKeywords { get; set; } = true;
    public bool MetadataStripCreatorProducer { get; set; } = true;
    public bool MetadataStripDates { get; set; } = true;
    public bool MetadataStripXmp { get; set; } = true;
    public bool MetadataIncludeInPipeline { get; set; }
    public OutputMode MetadataOutputMode { get; set; }
    public string MetadataOutputSuffix { get; set; } = "_scrubbed";
    public string MetadataOutputFolder { get; set; } = string.Empty;
    public bool MetadataPreserveSubfolders { get; set; } = true;
    public List<PipelineStepDto> PipelineSteps { get; set; } = [];
    public OutputMode PipelineOutputMode { get; set; }
    public string PipelineOutputSuffix { get; set; } = "_pipeline";
    public string PipelineOutputFolder { get; set; } = string.Empty;
    public bool PipelinePreserveSubfolders { get; set; } = true;
    public string ImageScanFileHash { get; set; } = string.Empty;
    public List<ImageFindItemDto> ImageScanResults { get; set; } = [];
    public Dictionary<string, string> LastDialogDirectories { get; set; } = [];
}
