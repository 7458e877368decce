namespace HelpDesk.BusinessLayer
{
	//a view that knows its instance (BaseViewPage), for the Html helpers
	public interface IHdView
	{
		int CurrentInstanceID { get; }
	}
}
