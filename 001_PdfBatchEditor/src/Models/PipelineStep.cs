/*
 * Observable model of one pipeline step for the UI, holding its name, type, flags, order, summary
 * text and a hex color.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

public partial class PipelineStep : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private PipelineStepType _stepType;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _isDetected;
    [ObservableProperty] private int _order;
    [ObservableProperty] private string _configSummary = string.Empty;
    [ObservableProperty] private string _stepColor = "#3498db";

    /// <summary>
    /// Every step except Rename can be reordered.
    /// </summary>
    public bool CanReorder => StepType != PipelineStepType.Rename;

    /// <summary>
    /// CanReorder is computed from StepType and raises no notification of its own, so this hook
    /// raises it; without it a bound view keeps the old reorder state.
    /// </summary>
    partial void OnStepTypeChanged(PipelineStepType value) =>
        OnPropertyChanged(nameof(CanReorder));
}
