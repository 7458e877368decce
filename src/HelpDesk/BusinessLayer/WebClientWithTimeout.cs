/*
 * Makes each WebClient request give up after 10 seconds by setting Timeout on the request it
 * creates.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace HelpDesk.BusinessLayer
{
	[DesignerCategory("")]
	public class WebClientWithTimeout : WebClient
	{
		protected override WebRequest GetWebRequest(Uri uri)
		{
			WebRequest w = base.GetWebRequest(uri);
			w.Timeout = 10 * 1000; //10 sec timeout
			return w;
		}
	}
}
