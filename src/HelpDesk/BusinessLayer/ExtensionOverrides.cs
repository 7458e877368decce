using Microsoft.AspNetCore.Mvc;

/// <summary>
/// Url.Action as the views call it statically: the URL of an action, of the current controller when none is given.
/// In the global namespace, since the views that call it import no namespace of the project in common.
/// </summary>
public static class ExtensionOverrides
{
	public static string Action(this IUrlHelper url, string action, string controller = null)
	{
		return UrlHelperExtensions.Action(url, action, controller);
	}
}
