/*
 * Dialog for changing the account's name and email in two steps. The validation attributes on the
 * fields control whether each command can run. SendVerificationCode asks the server to send a
 * code, keeps the hash it returns, shows the code field and locks the email for a minute. Continue
 * sends the email, code, stored hash and name for verification. On success it replaces the saved
 * auth token if a new one came back, sets ChangesApplied and closes the dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using LanriNia.Common;
using LanriNia.Models;
using LanriNia.Services;
using BeldaRo.Common;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using BeldaRo.Common.Client;
using Serilog;

namespace LanriNia.ViewModels;

internal partial class EditEmailDialogViewModel : BaseDialogViewModel
{
    public EditEmailDialogViewModel()
    {
        // Validating at construction makes both commands start disabled while the fields are
        // empty.
        ValidateAllProperties();
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    [Required]
    [Length(1, 300)]
    private string name;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendVerificationCodeCommand))]
    [Required]
    [Length(8, 300)]
    [EmailAddress]
    private string email;

    [ObservableProperty]
    [Required]
    [Length(6, 6)]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private string verificationCode;

    [ObservableProperty]
    private bool isVerificationCodeVisible;

    [ObservableProperty]
    private bool isEmailEditable = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string errorMessage;

    /// <summary>
    /// Set only by a successful send and passed back in Continue, so verifying without sending
    /// first passes null.
    /// </summary>
    private string _sendVerificationCodeHash; 

    /// <summary>
    /// Set only after verification succeeds, so the caller can check it once the dialog has closed.
    /// </summary>
    public bool ChangesApplied { get; set; }

    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);
    
    /// <summary>
    /// Revalidates Email on every CanExecute query, so the button follows the current text.
    /// </summary>
    private bool CanSendVerificationCode()
    {
        ValidateProperty(Email, nameof(Email));
        return !GetErrors(nameof(Email)).Any();
    }

    [RelayCommand(CanExecute = nameof(CanSendVerificationCode))]
    private async Task SendVerificationCode()
    {
        ErrorMessage = null;
        var remoteClient = Ioc.Default.GetService<RemoteClientService>();
        try
        {
            SendVerificationCodeResponse? result = await remoteClient.SendVerificationCode(Email, Name);
            // A null response and Success false are both failures; the message then shows whatever
            // Error holds, which may be empty.
            if (result?.Success != true)
            {
                ErrorMessage = "Error: " + result?.Error;
                return;
            }

            IsVerificationCodeVisible = true;
            IsEmailEditable = false;

            _sendVerificationCodeHash = result?.Result;

            // The email stays locked for one minute, and the toolkit's async command reports it
            // cannot execute while this task runs, so a resend is blocked for that minute too.
            await Task.Delay(TimeSpan.FromMinutes(1));
            IsEmailEditable = true;
            return;
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "SendVerificationCode error");
        }

        // Reached only after an exception is logged, because both handled paths return earlier.
        ErrorMessage = "Unexpected error";
    }

    public bool CanContinue()
    {
        // Validates every property, so Continue also needs a valid name and a six-character code.
        ValidateAllProperties();
        return !GetErrors().Any();
    }

    [RelayCommand(CanExecute = nameof (CanContinue))]
    private async Task Continue()
    {
        ErrorMessage = null;
        var remoteClient = Ioc.Default.GetService<RemoteClientService>();
        try
        {
            VerifyEmailCodeResponse? verifyCodeResult = await remoteClient.VerifyCode(Email, VerificationCode, _sendVerificationCodeHash, Name);
            if (verifyCodeResult?.Success != true)
            {
                ErrorMessage = "Verification code is invalid or expired. Please try again.";
                // Keeps the command busy for a second after a rejected code, which delays the next
                // attempt.
                await Task.Delay(1000);
                return;
            }

            StorageService storageService = Ioc.Default.GetService<StorageService>();
            // The cache and bearer are cleared before the new token is saved, so later requests
            // stop using the old credentials.
            if (!string.IsNullOrEmpty(verifyCodeResult.Newjwt))
            {
                await remoteClient.ClearCache();
                remoteClient.ClearBearer();
                await storageService.SaveObject(verifyCodeResult.Newjwt, StorageServiceKeys.AuthToken);
            }

            ChangesApplied = true;

            CloseDialog();
            return;
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "SendVerificationCode error");
        }

        ErrorMessage = "Unexpected error";
    }
}
