/*
 * Drives a two-step email login on one page: SendCodeAsync requests a code for the trimmed
 * address, moves Step to Code and starts a 60-second resend countdown, then VerifyAsync exchanges
 * address and code for a token raised through Verified. PrimaryEnabled depends on Step, IsWorking
 * and whichever input the current step shows, so each of those setters also notifies
 * PrimaryEnabled. OnPrimaryAsync routes the single button by step. Failures never escape: login
 * errors show their own message, anything else shows a generic one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Remote;
using DaldeVia.Core.Data.Repository;

namespace DaldeVia.Core.UI;

/// <summary>
/// Email + OTP login, ported from <c>EmailAuthViewModel</c>. Two steps sharing
/// one page: step 1 takes the email and sends a code; step 2 takes that code and
/// verifies it for a session bearer token (reported via <see cref="Verified"/>).
/// </summary>
public sealed class EmailAuthViewModel : BaseViewModel
{
    private readonly AuthRepository _auth;
    private EmailAuthStep _step = EmailAuthStep.Email;
    private string _email = "";
    private string _code = "";
    private bool _isWorking;
    private string? _error;
    private string? _info;
    private int _resendCooldown;
    /// <summary>
    /// Holds the source of the countdown currently running; cancelling or replacing it makes an
    /// older loop stop instead of overwriting the newer count.
    /// </summary>
    private CancellationTokenSource? _cooldownCts;

    public EmailAuthViewModel(AuthRepository? auth = null)
    {
        _auth = auth ?? ServiceLocator.AuthRepository;
    }

    public event Action<string>? Verified;

    public EmailAuthStep Step
    {
        get => _step;
        private set { if (SetProperty(ref _step, value)) OnPropertyChanged(nameof(PrimaryEnabled)); }
    }

    public string Email
    {
        get => _email;
        set { if (SetProperty(ref _email, value)) OnPropertyChanged(nameof(PrimaryEnabled)); }
    }

    public string Code
    {
        get => _code;
        set { if (SetProperty(ref _code, value)) OnPropertyChanged(nameof(PrimaryEnabled)); }
    }

    public bool IsWorking
    {
        get => _isWorking;
        private set { if (SetProperty(ref _isWorking, value)) OnPropertyChanged(nameof(PrimaryEnabled)); }
    }

    public string? Error { get => _error; private set => SetProperty(ref _error, value); }
    public string? Info { get => _info; private set => SetProperty(ref _info, value); }
    public int ResendCooldown { get => _resendCooldown; private set => SetProperty(ref _resendCooldown, value); }

    /// <summary>True when the Continue button should be enabled.</summary>
    public bool PrimaryEnabled => !IsWorking && !string.IsNullOrWhiteSpace(Step == EmailAuthStep.Email ? Email : Code);

    public Task OnPrimaryAsync() => Step == EmailAuthStep.Email ? SendCodeAsync(resend: false) : VerifyAsync();

    public async Task SendCodeAsync(bool resend)
    {
        var trimmed = Email.Trim();
        // A whitespace-only address returns without touching any state, matching PrimaryEnabled's
        // check.
        if (trimmed.Length == 0) return;
        IsWorking = true;
        Error = null;
        Info = null;
        try
        {
            await _auth.RequestLoginCodeAsync(trimmed).ConfigureAwait(true);
            // Step advances only after the request succeeds; on failure the page stays on the
            // email step with Error set.
            Step = EmailAuthStep.Code;
            Info = $"We emailed a code to {trimmed}. It may take a moment to arrive.";
            StartResendCooldown();
        }
        catch (EmailLoginException e)
        {
            Error = e.Message;
        }
        catch (Exception)
        {
            Error = "Could not send the code. Please try again.";
        }
        finally { IsWorking = false; }
    }

    /// <summary>Back from the code step to entering a (possibly corrected) address.</summary>
    public void BackToEmailStep()
    {
        if (Step != EmailAuthStep.Code) return;
        // Cancelling stops the countdown loop before ResendCooldown is reset to 0, so a pending
        // tick cannot write a stale count back.
        _cooldownCts?.Cancel();
        Code = "";
        Error = null;
        Info = null;
        ResendCooldown = 0;
        Step = EmailAuthStep.Email;
    }

    private async Task VerifyAsync()
    {
        var mail = Email.Trim();
        var codeValue = Code.Trim();
        IsWorking = true;
        Error = null;
        try
        {
            var token = await _auth.VerifyLoginCodeAsync(mail, codeValue).ConfigureAwait(true);
            // Verified is raised only on success; the token is not stored by this class.
            Verified?.Invoke(token);
        }
        catch (EmailLoginException e)
        {
            Error = e.Message;
        }
        catch (Exception)
        {
            Error = "Verification failed. Please try again.";
        }
        finally { IsWorking = false; }
    }

    private void StartResendCooldown(int seconds = 60)
    {
        _cooldownCts?.Cancel();
        var cts = new CancellationTokenSource();
        _cooldownCts = cts;
        var ct = cts.Token;
        ResendCooldown = seconds;
        // The loop owns its cancellation handling so it never faults unobserved.
        _ = RunCooldownAsync(seconds, ct);
    }

    private async Task RunCooldownAsync(int seconds, CancellationToken ct)
    {
        int remaining = seconds;
        try
        {
            // With seconds 60 the count goes 59, 58 and so on down to 0, one step per second; the
            // cancellation check also ends the loop between ticks.
            while (remaining > 0 && !ct.IsCancellationRequested)
            {
                await Task.Delay(1000, ct).ConfigureAwait(true);
                remaining -= 1;
                ResendCooldown = remaining;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled cooldown is a normal end, not a fault.
        }
    }

    public override void Dispose()
    {
        // The cooldown source is cancelled before it is disposed, so a running loop ends instead
        // of awaiting a delay tied to a disposed source.
        _cooldownCts?.Cancel();
        _cooldownCts?.Dispose();
        base.Dispose();
    }
}
