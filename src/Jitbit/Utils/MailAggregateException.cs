namespace Jitbit.Utils;

public class MailAggregateException : Exception
{
	public List<string> FailedRecipients { get; private set; }

	/// <summary>
	/// an exception due to aggregation if NUMEROUS incorrect "to" and "cc" emails during sending an email with multiple recipients
	/// </summary>
	public MailAggregateException(List<MailError> errors) : base(string.Join(", ", errors.Select(x => x.Error).Distinct()))
	{
		// Recipients from all errors are flattened into one list; unlike the message, duplicates
		// are not removed.
		FailedRecipients = errors.SelectMany(e => e.Recipients).ToList();
	}

	public override string ToString() => $"{string.Join(",", FailedRecipients)} {base.ToString()}";
}
