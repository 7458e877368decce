using System.Collections.Generic;

namespace Jitbit.Utils;

/// <summary>
/// A sending error and the recipients it hit.
/// </summary>
public class MailError
{
    public List<string> Recipients { get; }
    public string Error { get; }

    public MailError(List<string> recipients, string error)
    {
        Recipients = recipients;
        Error = error;
    }
}
