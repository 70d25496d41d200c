/*
 * Drives a license activation screen that shows one of three states: loading, an activation form,
 * or license details. IsLoading, ShowActivationForm and ShowLicenseInfo are switched together, and
 * InitializeAsync, the Activate and Deactivate commands and the license service's
 * LicenseStatusChanged event all move between them. The constructor fills in the hardware ID and
 * subscribes to that event. IsActivating is shared between the Activate command and the event
 * handler. While it is set, the handler only refreshes the hardware ID and leaves the view switch
 * to the command. Closing is signalled through CloseRequested, for the hosting view to handle.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class ActivationViewModel : ObservableObject
{
    private readonly ILicenseClientService _licenseService;
    private readonly IMessageService _messageService;

    [ObservablePropertyAttribute]
    private bool _isLoading = true;

    [ObservablePropertyAttribute]
    private bool _showActivationForm;

    [ObservablePropertyAttribute]
    private bool _showLicenseInfo;

    [ObservablePropertyAttribute]
    private string _activationKey = string.Empty;

    [ObservablePropertyAttribute]
    private string _email = string.Empty;

    [ObservablePropertyAttribute]
    private string _confirmEmail = string.Empty;

    [ObservablePropertyAttribute]
    private string _hardwareId = string.Empty;

    [ObservablePropertyAttribute]
    private string _statusMessage = string.Empty;

    [ObservablePropertyAttribute]
    private bool _hasError;

    [ObservablePropertyAttribute]
    private bool _isActivating;

    [ObservablePropertyAttribute]
    private string _copyButtonText = "Copy";

    // License Info properties
    [ObservablePropertyAttribute]
    private string _licensedTo = string.Empty;

    [ObservablePropertyAttribute]
    private string _expirationDate = string.Empty;

    [ObservablePropertyAttribute]
    private string _licenseHardwareId = string.Empty;

    [ObservablePropertyAttribute]
    private bool _isLicenseActive;

    public event EventHandler? CloseRequested;

    private static readonly Regex EmailRegex = new (@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    public ActivationViewModel(ILicenseClientService licenseService, IMessageService messageService)
    {
        _licenseService = licenseService;
        _messageService = messageService;

        // Set hardware ID immediately
        RefreshHardwareId();

        // Subscribe to license status changes to update UI automatically
        _licenseService.LicenseStatusChanged += OnLicenseStatusChanged;
    }

    /// <summary>
    /// The service may raise the event off the UI thread. The handler marshals to the main thread
    /// because the work sets bound properties. The returned task is discarded.
    /// </summary>
    private void OnLicenseStatusChanged(object? sender, EventArgs e)
    {
        // Run on main thread - fire and forget
        if (MainThread.IsMainThread)
        {
            _ = OnLicenseStatusChangedAsync();
        }
        else
        {
            MainThread.BeginInvokeOnMainThread(() => _ = OnLicenseStatusChangedAsync());
        }
    }

    private async Task OnLicenseStatusChangedAsync()
    {
        // Runs before the IsActivating check so that the "Computing..." placeholder is replaced
        // once the service finishes initializing, even in the middle of an activation.
        RefreshHardwareId();

        // Don't interfere if we're in the middle of activating
        // The Activate command will handle the UI transition
        if (IsActivating)
            return;

        try
        {
            var isValid = await _licenseService.IsLicenseValidAsync();
            // If the license is invalid and the form is already visible, nothing happens. This
            // keeps ShowActivationFormView from clearing an error message the user is still
            // reading.
            if (isValid)
            {
                // License was activated/validated - show license info
                await ShowLicenseInfoAsync();
            }
            else if (!ShowActivationForm)
            {
                // License is invalid and we're not showing the form - show activation form
                ShowActivationFormView();
            }
        }
        catch
        {
        }
    }

    private void RefreshHardwareId()
    {
        // The placeholder text is never copied, because CopyHardwareId checks IsInitialized first.
        HardwareId = _licenseService.IsInitialized
            ? _licenseService.GetHardwareId()
            : "Computing...";
    }

    /// <summary>
    /// Resets to the loading state first. Any exception, whether from the validity check or from
    /// fetching details inside ShowLicenseInfoAsync, falls back to the activation form.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        ShowActivationForm = false;
        ShowLicenseInfo = false;
        // Note: HardwareId is already set in constructor, no need to show "Loading..."

        try
        {
            // Check if license is already valid
            if (await _licenseService.IsLicenseValidAsync())
            {
                await ShowLicenseInfoAsync();
                return;
            }

            ShowActivationFormView();
        }
        catch
        {
            ShowActivationFormView();
        }
    }

    private void ShowActivationFormView()
    {
        IsLoading = false;
        ShowActivationForm = true;
        ShowLicenseInfo = false;
        ClearStatus();
    }

    /// <summary>
    /// The flags are set before the await, so the info panel appears before the details arrive. If
    /// the details are null, the previously shown values stay. IsLicenseActive compares against
    /// local time.
    /// </summary>
    private async Task ShowLicenseInfoAsync()
    {
        IsLoading = false;
        ShowActivationForm = false;
        ShowLicenseInfo = true;

        var details = await _licenseService.GetLicenseDetailsAsync();
        if (details != null)
        {
            LicensedTo = details.Email;
            // Formats the date with the full month name, a two-digit day and a four-digit year.
            ExpirationDate = details.ExpirationDate.ToString("MMMM dd, yyyy");
            LicenseHardwareId = details.TruncatedHardwareId;
            IsLicenseActive = details.ExpirationDate > DateTime.Now;
        }
    }

    /// <summary>
    /// Shows "Copied!" on the button for 1.5 seconds, then restores "Copy".
    /// </summary>
    [RelayCommand]
    private async Task CopyHardwareId()
    {
        if (!_licenseService.IsInitialized || string.IsNullOrEmpty(HardwareId))
            return;

        await Clipboard.SetTextAsync(HardwareId);
        CopyButtonText = "Copied!";

        await Task.Delay(1500);
        CopyButtonText = "Copy";
    }

    [RelayCommand]
    private async Task Activate()
    {
        // Clears any earlier error so that each attempt reports only its own outcome.
        ClearStatus();

        // Check if service is initialized
        if (!_licenseService.IsInitialized)
        {
            ShowError("License service is still initializing. Please wait a moment and try again.");
            return;
        }

        // The trimmed values are used for validation and sent to the service. The bound properties
        // keep whatever the user typed.
        var key = ActivationKey.Trim();
        var email = Email.Trim();
        var confirmEmail = ConfirmEmail.Trim();

        // Validation
        if (string.IsNullOrEmpty(key))
        {
            ShowError("Please enter an activation key.");
            return;
        }

        if (string.IsNullOrEmpty(email))
        {
            ShowError("Please enter an email address.");
            return;
        }

        if (!EmailRegex.IsMatch(email))
        {
            ShowError("Please enter a valid email address.");
            return;
        }

        if (email != confirmEmail)
        {
            ShowError("Email addresses do not match.");
            return;
        }

        try
        {
            // While this is set, status-change events skip the view switch. The finally block
            // resets it even when the service throws.
            IsActivating = true;

            var result = await _licenseService.ActivateLicenseAsync(key, email);

            if (result.IsSuccess)
            {
                _messageService.AddInfo("License activated successfully!");
                await ShowLicenseInfoAsync();
            }
            else
            {
                // Falls back to a generic message when the service gives no error text.
                ShowError(result.ErrorMessage ?? "Activation failed. Please try again.");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Activation error: {ex.Message}");
        }
        finally
        {
            IsActivating = false;
        }
    }

    [RelayCommand]
    private async Task Deactivate()
    {
        // Asks for confirmation through an alert on the current main page. Its failures also
        // appear as alerts, not in StatusMessage.
        var confirm = await Microsoft.Maui.Controls.Application.Current!.MainPage!.DisplayAlert(
            "Confirm Deactivation",
            "Are you sure you want to deactivate this license? You will need to reactivate to continue using PDF Batch Editor.",
            "Deactivate",
            "Cancel");

        if (!confirm)
            return;

        try
        {
            var success = await _licenseService.DeactivateLicenseAsync();

            if (success)
            {
                _messageService.AddInfo("License deactivated successfully.");
                // Empties the key and both email fields so the next activation starts from a blank
                // form.
                ClearForm();
                ShowActivationFormView();
            }
            else
            {
                await Microsoft.Maui.Controls.Application.Current!.MainPage!.DisplayAlert(
                    "Error",
                    "Failed to deactivate license.",
                    "OK");
            }
        }
        catch (Exception ex)
        {
            await Microsoft.Maui.Controls.Application.Current!.MainPage!.DisplayAlert(
                "Error",
                $"Deactivation error: {ex.Message}",
                "OK");
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel and Close both raise the same event; the handler decides what closing means.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Close()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// StatusMessage and HasError are always set together here and cleared together in ClearStatus.
    /// </summary>
    private void ShowError(string message)
    {
        StatusMessage = message;
        HasError = true;
    }

    private void ClearStatus()
    {
        StatusMessage = string.Empty;
        HasError = false;
    }

    private void ClearForm()
    {
        ActivationKey = string.Empty;
        Email = string.Empty;
        ConfirmEmail = string.Empty;
        ClearStatus();
    }
}
