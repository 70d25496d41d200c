using System.IO.Compression;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PdfBatchEditor.Models;
using PdfBatchEditor.Utils;
using PdfBatchEditor.ViewModels;
using PdfBatchEditor.Services;

using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace PdfBatchEditor.Views
{
    public partial class BatesReorderView : ContentView
    {
        private BatesViewModel? _viewModel;

        public BatesReorderView()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            _viewModel = BindingContext as BatesViewModel;
        }

        private void HideReorderDropIndicator() => DropIndicator.IsVisible = false;

#if MACCATALYST
        private const double ReorderRowHeight = 36;

        private ReorderListAdapter ReorderAdapter => new(this);

        private static double EstimateReorderRowHeight() => ReorderRowHeight;

        private bool TryGetFilesSource(out IList<BatesFileItem>? items)
        {
            items = FilesView.ItemsSource as IList<BatesFileItem>;
            return items is not null;
        }

        private static int IndexOfId(IList<BatesFileItem> items, string id)
        {
            for (int i = 0; i < items.Count; i++)
                if (items[i].Id.ToString() == id)
                    return i;
            return -1;
        }

        private static BatesFileItem? GetReorderItemFromSender(object? sender) =>
            (sender as BindableObject)?.BindingContext as BatesFileItem;

        /// <summary>Shows the drop line at the top of row <paramref name="index"/>.</summary>
        private void ShowReorderDropIndicator(int index, bool overDragHandle)
        {
            DropIndicator.TranslationY = index * ReorderRowHeight;
            DropIndicator.IsVisible = true;
        }

        /// <summary>Maps a position in the list and a row id to row indexes, with rows of a fixed height.</summary>
        private sealed class ReorderListAdapter(BatesReorderView view)
        {
            public int GetDropIndexForY(double y) =>
                view.TryGetFilesSource(out var items) && items!.Count > 0
                    ? Math.Clamp((int)(y / ReorderRowHeight), 0, items.Count - 1)
                    : -1;

            public int GetIndexForId(string id) =>
                view.TryGetFilesSource(out var items) ? IndexOfId(items!, id) : -1;
        }
#endif

        private void OnReorderDragOver(object? sender, System.EventArgs e)
        {
            try
            {
#if MACCATALYST
                const double leftGutterWidth = 36;
                const double dragHandleWidth = 56;

                var dragArgs = e as DragEventArgs;
                var point = dragArgs?.GetPosition(FilesView);

                if (point is null)
                {
                    if (_viewModel is null
                        || string.IsNullOrWhiteSpace(_viewModel.DraggedReorderItemId)
                        || !TryGetFilesSource(out var items))
                    {
                        HideReorderDropIndicator();
                        return;
                    }

                    var draggedIndex = IndexOfId(items!, _viewModel.DraggedReorderItemId);
                    if (draggedIndex < 0)
                    {
                        HideReorderDropIndicator();
                        return;
                    }

                    var approxHeaderHeight = 0d;
                    var approxRowHeight = Math.Max(EstimateReorderRowHeight(), 1d);
                    var approxAtY = -1;

                    if (sender is SwipeView swipeView)
                    {
                        approxHeaderHeight = 44;
                        if (swipeView.FindByName<Grid>("BatesHeaderGrid") is { Height: > 0 and var measuredHeaderHeight })
                            approxHeaderHeight = measuredHeaderHeight;

                        approxRowHeight = Math.Max(Math.Max(EstimateReorderRowHeight(), swipeView.Height), 72);

                        var swipeViewTop = 0d;
                        var swipeViewLeft = 0d;
                        if (swipeView.TranslationToWindow() is { } swipeViewTranslation)
                        {
                            swipeViewTop = swipeViewTranslation.Y;
                            swipeViewLeft = swipeViewTranslation.X;
                        }

                        var draggedPoint = dragArgs?.GetPosition(null!);
                        if (draggedPoint is not null)
                        {
                            const double requiredLocalY = 6;
                            var requiredWindowY = swipeViewTop + requiredLocalY;
                            var requiredWindowLeft = swipeViewLeft + leftGutterWidth;
                            var requiredWindowRight = requiredWindowLeft + dragHandleWidth;

                            if (!(draggedPoint.Value.Y >= requiredWindowY
                                && draggedPoint.Value.X >= requiredWindowLeft
                                && draggedPoint.Value.X <= requiredWindowRight))
                            {
                                HideReorderDropIndicator();
                                return;
                            }

                            var swipeViewHeight = swipeView.Height;
                            if (swipeViewHeight <= 0)
                            {
                                HideReorderDropIndicator();
                                return;
                            }

                            var approxRowIndex = (int)Math.Floor((draggedPoint.Value.Y - swipeViewTop - approxHeaderHeight) / approxRowHeight);
                            approxAtY = approxRowIndex;
                        }
                    }

                    var fallbackIndex = approxAtY >= 0
                        ? Math.Clamp(approxAtY, 0, Math.Max(items!.Count - 1, 0))
                        : Math.Clamp(draggedIndex, 0, Math.Max(items!.Count - 1, 0));

                    ShowReorderDropIndicator(fallbackIndex, false);
                    return;
                }

                var hoverIndex = ReorderAdapter.GetDropIndexForY(point.Value.Y);
                if (hoverIndex < 0)
                {
                    HideReorderDropIndicator();
                    return;
                }

                const double xDeadBandWidth = leftGutterWidth + dragHandleWidth;
                ShowReorderDropIndicator(hoverIndex, point.Value.X <= xDeadBandWidth);
#else
                HideReorderDropIndicator();
#endif
            }
            catch
            {
            }
        }

        private void OnReorderLifted(object? sender, DragStartingEventArgs e)
        {
            try
            {
#if MACCATALYST
                var draggedItem = GetReorderItemFromSender(sender);

                if (_viewModel is null || draggedItem is null)
                {
                    HideReorderDropIndicator();
                    return;
                }

                if (sender is VisualElement sourceElement)
                    sourceElement.Opacity = 0.65;

                _viewModel.BeginReorderDrag(draggedItem.Id);
                HideReorderDropIndicator();
#endif
            }
            catch
            {
            }
        }

        private void OnReorderDrop(object? sender, DropEventArgs e)
        {
            try
            {
#if MACCATALYST
                var sourceItemId = _viewModel?.DraggedReorderItemId;
                var point = e.GetPosition(FilesView);
                var dropIndex = point is null
                    ? -1
                    : ReorderAdapter.GetDropIndexForY(point.Value.Y);

                if (_viewModel is not null
                    && !string.IsNullOrWhiteSpace(sourceItemId)
                    && dropIndex < 0)
                {
                    dropIndex = ReorderAdapter.GetIndexForId(sourceItemId);
                }

                _viewModel?.CompleteReorderDrag(sourceItemId, dropIndex);
#else
                _viewModel?.CompleteReorderDrag(null, -1);
#endif

                HideReorderDropIndicator();

                if (_viewModel is not null)
                    FilesView.ItemsSource = _viewModel.Files;
            }
            catch
            {
            }
        }

        private void OnReorderDragLeave(object? sender, System.EventArgs e)
        {
            HideReorderDropIndicator();
        }

        private void OnReorderDropCompleted(object? sender, DropCompletedEventArgs e)
        {
            try
            {
#if MACCATALYST
                ResetReorderDraggedItemAppearance(sender);

                if (_viewModel?.DraggedReorderItemId is not null)
                    _viewModel.CancelReorderDrag();

                HideReorderDropIndicator();

                if (_viewModel is not null)
                    FilesView.ItemsSource = _viewModel.Files;
#endif
            }
            catch
            {
            }
        }

        private void OnReorderDragCompleted(object? sender, DragCompletedEventArgs e)
        {
            try
            {
#if MACCATALYST
                ResetReorderDraggedItemAppearance(sender);

                if (_viewModel?.DraggedReorderItemId is not null)
                    _viewModel.CompleteReorderDrag(_viewModel.DraggedReorderItemId,
                        ReorderAdapter.GetIndexForId(_viewModel.DraggedReorderItemId));

                HideReorderDropIndicator();

                if (_viewModel is not null)
                    FilesView.ItemsSource = _viewModel.Files;
#endif
            }
            catch
            {
            }
        }

        private static void ResetReorderDraggedItemAppearance(object? sender)
        {
            if (sender is VisualElement element)
                element.Opacity = 1;
        }
    }
}
