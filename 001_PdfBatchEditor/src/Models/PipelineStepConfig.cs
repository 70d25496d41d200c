/*
 * Plain settings classes, one per configurable pipeline step, each preset with the defaults shown.
 * Enum fields without an initializer take their enum's zero value, list fields start as empty
 * lists rather than null, and string fields start empty unless given a default. None of these
 * classes checks ranges or combinations of values, so any limits must come from the code that
 * reads them.
 */
namespace PdfBatchEditor.Models;

public class PipelineMergeConfig
{
    public IReadOnlyList<MergeFileItem> Files { get; set; } = [];
    public string OutputPath { get; set; } = string.Empty;
    public bool AddBookmarks { get; set; } = true;
}

public class PipelineImpositionConfig
{
    public string OutputPath { get; set; } = string.Empty;
    public ImpositionSettings Settings { get; set; } = new();
}

public class PipelineRedactConfig
{
    public IReadOnlyList<RedactPattern> Patterns { get; set; } = [];
    /// <summary>
    /// No initializer, so the style starts at the enum's zero value while the replacement text
    /// defaults to "[REDACTED]".
    /// </summary>
    public RedactStyle RedactStyle { get; set; }
    public string ReplacementText { get; set; } = "[REDACTED]";
}

public class PipelineOptimizeConfig
{
    public OptimizeProfile Profile { get; set; } = OptimizeProfile.Balanced;
    /// <summary>
    /// DPI and JPEG quality are plain integers with defaults 150 and 75; nothing here stops zero or
    /// negative values.
    /// </summary>
    public int ImageDpi { get; set; } = 150;
    public int JpegQuality { get; set; } = 75;
    public bool RemoveMetadata { get; set; }
    public bool CompressStreams { get; set; } = true;
}

public class PipelinePdfAConfig
{
    public PdfALevel Level { get; set; } = PdfALevel.PdfA2b;
}

public class PipelineRenameConfig
{
    public IReadOnlyList<RenamePattern> Patterns { get; set; } = [];
}

public class PipelineMetadataConfig
{
    public bool StripAuthor { get; set; } = true;
    public bool StripTitleSubjectKeywords { get; set; } = true;
    public bool StripCreatorProducer { get; set; } = true;
    public bool StripDates { get; set; } = true;
    public bool StripXmp { get; set; } = true;
}

public class PipelineWatermarkConfig
{
    public string Text { get; set; } = string.Empty;
    public WatermarkPlacement Placement { get; set; } = WatermarkPlacement.Across;
    public double FontSize { get; set; } = 48;
    public double Opacity { get; set; } = 0.30;
    /// <summary>
    /// The default color is given as a "#RRGGBB" hex string, here a light grey.
    /// </summary>
    public string ColorHex { get; set; } = "#C0C0C0";
    public string PageRange { get; set; } = string.Empty;
}

public class PipelineSignConfig
{
    public string CertificatePath { get; set; } = string.Empty;
    public string CertificatePassword { get; set; } = string.Empty;
    public SignatureType SignatureType { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
}

public class PipelineSecurityConfig
{
    /// <summary>
    /// Mode starts at the enum's zero value, and Permissions at zero, which sets no flag bits.
    /// </summary>
    public SecurityMode Mode { get; set; }
    public string UserPassword { get; set; } = string.Empty;
    public string OwnerPassword { get; set; } = string.Empty;
    public PdfPermissionFlags Permissions { get; set; }
    public string DecryptPassword { get; set; } = string.Empty;
}

public class PipelineBatesConfig
{
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    /// <summary>
    /// Numbering starts at 1 with Digits set to 6.
    /// </summary>
    public int StartNumber { get; set; } = 1;
    public int Digits { get; set; } = 6;
    public BatesPosition Position { get; set; } = BatesPosition.BottomRight;
    public int FontSize { get; set; } = 10;
    public double MarginInches { get; set; } = 0.5;
    public string ConfidentialityLabel { get; set; } = string.Empty;
    /// <summary>
    /// All boolean Bates options default to false, so the first page is stamped and signed input is
    /// not allowed unless set.
    /// </summary>
    public bool SkipFirstPage { get; set; }
    public bool CounterAdvancesOnSkippedPages { get; set; }
    public bool AllowSignedInput { get; set; }
    public bool AddQrCode { get; set; }
}
