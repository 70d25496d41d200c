/*
 * Picks a display template for each form field by its kind: batch mode overrides everything, then
 * checkbox, dropdown and signature are tried in that order, with text as the fallback.
 */
using Microsoft.Maui.Controls;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Views
{
    /// <summary>
    /// Selects the template for each form field based on its kind, or the batch template in batch mode.
    /// </summary>
    public class FormFieldTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? CheckBoxTemplate { get; set; }
        public DataTemplate? DropDownTemplate { get; set; }
        public DataTemplate? TextTemplate { get; set; }
        public DataTemplate? SignatureTemplate { get; set; }
        public DataTemplate? BatchTemplate { get; set; }
        /// <summary>
        /// Read on every selection, so changing it affects only templates chosen afterwards.
        /// </summary>
        public bool IsBatchMode { get; set; }

        protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
        {
            // If batch mode is on but no batch template is set, selection falls through to the
            // per-kind checks.
            if (IsBatchMode && BatchTemplate != null)
                return BatchTemplate;

            if (item is FormField field)
            {
                // A field flagged as several kinds gets the first match, so one that is both a
                // checkbox and a dropdown gets the checkbox template.
                if (field.IsCheckBox && CheckBoxTemplate != null)
                    return CheckBoxTemplate;
                if (field.IsDropDown && DropDownTemplate != null)
                    return DropDownTemplate;
                if (field.IsSignature && SignatureTemplate != null)
                    return SignatureTemplate;
                if (TextTemplate != null)
                    return TextTemplate;
            }

            // Reached for items that are not form fields or when no text template is set; the
            // empty template keeps the result non-null.
            return TextTemplate ?? new DataTemplate();
        }
    }
}
