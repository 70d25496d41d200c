/*
 * Declares the option enums the tools persist, a bit-flag enum of PDF permissions, and the kinds
 * of pipeline step. A property of one of these types with no initializer starts at its first
 * member, for example OutputMode.AddSuffix.
 */
namespace PdfBatchEditor.Models;

// Option enums shared by the tool view models, services and AppState. AppState persists them,
// so the member order is part of the saved settings.

public enum OutputMode { AddSuffix, SaveToFolder, Overwrite }

public enum TextFitting { Adaptive, PreserveWidth, FitToPage, None }

public enum SplitMode { Ranges, Individual, EveryN, Bookmarks }

public enum SplitSaveTo { SameFolder, ChooseFolder }

public enum SecurityPreset { PrintOnly, ViewOnly, NoEditing, FullAccess, Custom }

public enum SecurityMode { Encrypt, Decrypt }

public enum PdfAMode { Validate, Convert }

public enum PdfALevel { PdfA1b, PdfA2b, PdfA3b }

public enum WatermarkPlacement { Across, Top, Bottom, Center }

public enum BatesPosition { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }

public enum MetadataMode { Edit, Scrub }

public enum SignatureType { Invisible, Visible }

public enum OptimizeProfile { Balanced, Web, Print, Custom }

public enum FieldNameDisplay { SmartLabel, Combined }

public enum ImageFitMode { ScaleToFit, KeepReplacementSize }

public enum FormMode { Single, Batch }

public enum RedactStyle { BlackBox, ReplaceText }

public enum ImageItemKind { Raster, Vector }

/// <summary>
/// Each member is a distinct bit, so permissions combine with |: Print | CopyText is 5, and None
/// (0) grants nothing.
/// </summary>
[Flags]
public enum PdfPermissionFlags
{
    None = 0,
    Print = 1,
    ModifyContents = 2,
    CopyText = 4,
    AddAnnotations = 8,
    FillForms = 16,
    PrintHighQuality = 32
}

public enum ImpositionSheet { Letter, Legal, A4 }

/// <summary>
/// Values follow declaration order, from Rename 0 through Imposition 13; PipelineStepDto stores its
/// step as one of them.
/// </summary>
public enum PipelineStepType
{
    Rename, Merge, FindReplace, ImageReplace, Redact, Optimize, PdfA, Sign, Security, Bates,
    Metadata, Watermark, QrCodes, Imposition
}
