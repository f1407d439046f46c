namespace DaltaNex.Presentation.Licensing;

/// <summary>What a button on an account notice does.</summary>
/// <remarks>
/// <para>A button says what it does, so the user never has to know what a phrase like
/// <c>Try again</c> or <c>Not needed</c> is attached to. The one button a notice
/// <em>can</em> have that is not in this list is <c>Keep your key</c>, and it is not
/// here because only its wording is decided here: what it goes to versions the file,
/// and that lives in versioning which is out of this list.</para>
/// </remarks>
public enum AccountAction
{
    /// <summary>No button at all: there is nothing to do about this.</summary>
    None,

    /// <summary>Go back to the box. The answer was a temporary one.</summary>
    TryAgain,

    /// <summary>Restart the activation, the same way the first one started.</summary>
    Reactivate,

    /// <summary>Get the update on the download page.</summary>
    UpdateApp,

    /// <summary>Where a paid plan is managed.</summary>
    ManageSubscription,

    /// <summary>The same page for the one the user switched away from.</summary>
    ManagePrevious,

    /// <summary>Ask us to turn the reminder off. Nothing is stored on this PC.</summary>
    HidePrevious,

    /// <summary>Cancelling is by email, so the address is offered rather than a page.</summary>
    CancelByEmail,

    /// <summary>Open a mail draft to support. Any file is added by hand in the mail app.</summary>
    EmailSupport,

    /// <summary>Open a mail draft asking support to move a key. Never moves one directly.</summary>
    AskMove,

    /// <summary>A plan that has ended can still be taken out again.</summary>
    Resubscribe,
}
