namespace PdfBatchEditor.Models;

/// <summary>
/// Progress snapshot of a batch tool, shaped like MergeProgress: current file position, total
/// files and status text; the services that name the file being worked on also set CurrentFileName.
/// </summary>
public class ToolProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class MetadataProgress : ToolProgress;

public class FormProgress : ToolProgress;

public class PdfAProgress : ToolProgress;

public class SplitProgress : ToolProgress;

public class SignProgress : ToolProgress;

public class OptimizeProgress : ToolProgress;

public class WatermarkProgress : ToolProgress;

public class QrCodeProgress : ToolProgress;

public class SecurityProgress : ToolProgress;

public class RenameProgress : ToolProgress;

public class BatesProgress : ToolProgress;
