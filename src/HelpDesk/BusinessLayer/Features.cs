namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Plan features checked through Instance.PlanInfo.IsFeatureAvailable, one at a time.
	/// </summary>
	public enum Features
	{
		HidePoweredBy
	}
}
