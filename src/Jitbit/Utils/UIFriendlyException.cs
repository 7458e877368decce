using System;

namespace Jitbit.Utils;

/// <summary>
/// An error whose message may be shown to the user as it is (on the Error page).
/// </summary>
public class UIFriendlyException : Exception
{
    public string AdditionalText { get; set; }

    public UIFriendlyException(string message) : base(message)
    {
    }
}
