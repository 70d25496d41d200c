namespace PdfBatchEditor.Models;

// Progress snapshots of the batch tools, shaped like MergeProgress: current file position, total
// files and status text; the services that name the file being worked on also set CurrentFileName.

public class MetadataProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class FormProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class PdfAProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class SplitProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class SignProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class OptimizeProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class WatermarkProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class QrCodeProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class SecurityProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class RenameProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class BatesProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}
