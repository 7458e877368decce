using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HelpDesk;
using HelpDesk.BusinessLayer;
using HelpDesk.Controllers;
using Jitbit.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Primitives;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Groups used: "i{instanceId}" for grid updates, plus "tAllConnections{ticketId}" and
	/// "tTechConnections{ticketId}" per ticket. The static dictionaries map each connection ID to
	/// the last ticket it subscribed to.
	/// </summary>
	public class HelpdeskSignalrHub : Hub
	{
		private static IHubContext<HelpdeskSignalrHub> _hubContext;

		//store active connections for 3rd-party widget
		private static ConcurrentDictionaryWithFastContains<string, int> _widgetConnections = new ConcurrentDictionaryWithFastContains<string, int>();

		//store active connections for main ticket AJAX reloading
		private static ConcurrentDictionaryWithFastContains<string, int> _ticketConnections = new ConcurrentDictionaryWithFastContains<string, int>();

		public static void InitHubContext(IHubContext<HelpdeskSignalrHub> hubContext)
		{
			_hubContext = hubContext;
		}

		public static IHubContext<HelpdeskSignalrHub> CurrentHubContext()
		{
			return _hubContext;
		}

		//will send to all connected browsers with specified instance id
		public static IClientProxy GetGridSubs(int instanceId)
		{
			// Until InitHubContext runs, sends go to a no-op proxy instead of failing.
			if (_hubContext == null) return new EmptyProxy();

			return CurrentHubContext().Clients.Group("i" + instanceId);
		}

		//will send to all connected browsers with specified ticketId
		public static IClientProxy GetTicketSubs(int ticketId, bool techsOnly = false, bool skipCurrentClient = true)
		{
			if (_hubContext == null) return new EmptyProxy();

			string exceptConnectionId = skipCurrentClient ? (string)(HttpContextHelper.Current?.Request?.Headers?["signalrConnectionId"] ?? StringValues.Empty) : "";

			return techsOnly
				? CurrentHubContext().Clients.GroupExcept("tTechConnections" + ticketId, exceptConnectionId) //send to online techs only
				: CurrentHubContext().Clients.GroupExcept("tAllConnections" + ticketId, exceptConnectionId); //send to ALL
		}

		public async Task SubscribeGrid()
		{
			if (BackgroundLauncherService.IsAppShuttingDown)
				return;

			if (!HasAccess(Context.GetHttpContext())) return;

			var instanceId = Instance.GetInstanceIdByHostname(Context.GetHttpContext().Request.Host.Host);
			await Groups.AddToGroupAsync(Context.ConnectionId, "i" + instanceId);
		}

		public async Task SubscribeTicket(int ticketId, string widgetClientId = null, bool isTechnician = false)
		{
			if (BackgroundLauncherService.IsAppShuttingDown)
				return;

			if (!HasAccess(Context.GetHttpContext(), ticketId, widgetClientId)) return;

			// The client's technician flag is honoured only when the server-side principal is a
			// technician.
			isTechnician = isTechnician && Context.User is HDUserPrincipal currentUser && currentUser.IsTech;

			await Groups.AddToGroupAsync(Context.ConnectionId, "tAllConnections" + ticketId);
			if (isTechnician)
				await Groups.AddToGroupAsync(Context.ConnectionId, "tTechConnections" + ticketId);

			// Each dictionary holds one ticket per connection, so a later subscribe overwrites the
			// earlier ticket. The earlier group memberships remain.
			if (!string.IsNullOrEmpty(widgetClientId))
			{
				//widget user/support chat
				_widgetConnections.AddOrUpdate(Context.ConnectionId, ticketId);
			}
			else
			{
				//helpdesk user, opened ticket page. store connection and "add" viewing technician, if this is a tech
				_ticketConnections.AddOrUpdate(Context.ConnectionId, ticketId);

				//add viewing technician
				if (isTechnician)
				{
					var currentUserInfo = ActiveUserSessions.GetUserInfo(Context.User.Identity.Name, Context.GetHttpContext().Request.Host.Value);
					if (currentUserInfo != null)
						await ViewingTechs.AddViewingTech(ticketId, currentUserInfo, currentUserInfo.InstanceID);
				}
			}
		}


		public Task StartTyping(int ticketId, string name)
		{
			// Typing events are relayed only for the ticket this connection subscribed to, which
			// already passed HasAccess.
			if (!IsSubscribedToTicket(ticketId)) return Task.CompletedTask;

			return GetTicketSubs(ticketId).SendAsync("startTyping", name);
		}

		public Task StopTyping(int ticketId, string name)
		{
			if (!IsSubscribedToTicket(ticketId)) return Task.CompletedTask;

			return GetTicketSubs(ticketId).SendAsync("stopTyping", name);
		}

		//connection has passed the access check in SubscribeTicket for this ticket
		private bool IsSubscribedToTicket(int ticketId)
		{
			return (_ticketConnections.TryGetValue(Context.ConnectionId, out var subscribedTicketId) && subscribedTicketId == ticketId)
				|| (_widgetConnections.TryGetValue(Context.ConnectionId, out var widgetTicketId) && widgetTicketId == ticketId);
		}

		/// <summary>
		/// Authenticated users pass for any ticket. Otherwise a widget token, taken from the
		/// argument or the "token" query string, is checked against ticketId. SubscribeGrid passes
		/// ticketId 0.
		/// </summary>
		private static bool HasAccess(HttpContext context, int ticketId = 0, string widgetToken = null)
		{
			var isAuth = false;

			if (context != null)
				isAuth = context.User.Identity.IsAuthenticated;

			if (string.IsNullOrEmpty(widgetToken) && context != null)
				widgetToken = context.Request.Query["token"];
			if (!isAuth && !string.IsNullOrEmpty(widgetToken))
				isAuth = APIController.CheckSignalrAccess(widgetToken, ticketId);

			return isAuth;
		}

		public override async Task OnConnectedAsync()
		{
			//add to group of online techs, if this user is a tech
			if (Context.User is HDUserPrincipal currentUser && currentUser.IsTech)
				await OnlineTechs.AddOnlineTech(currentUser.UserInfo.InstanceID, currentUser.Identity.Name);

			await base.OnConnectedAsync();
		}

		public override async Task OnDisconnectedAsync(Exception exception)
		{
			if (BackgroundLauncherService.IsAppShuttingDown)
				return;

			//find out instance ID from the connection
			var instanceId = Instance.GetInstanceIdByHostname(Context.GetHttpContext()?.Request?.Host.Host);

			//remove from list of active widget connections, and "viewers" list
			if (_widgetConnections.TryGetValue(Context.ConnectionId, out var ticketId))
			{
				// Clears the active-chat hint for ticket viewers and the instance grid before the
				// widget entry is dropped.
				await GetTicketSubs(ticketId).SendAsync("setActiveChat", ticketId, false); //clear "active chat" hint
				await GetGridSubs(instanceId).SendAsync("setActiveChat", ticketId, false); //clear "active chat" hint
				_widgetConnections.TryRemove(Context.ConnectionId, out _);
			}

			//remove from list of main ticket "AJAX reloading" connections 
			if (_ticketConnections.TryGetValue(Context.ConnectionId, out ticketId))
			{
				//remove from "viewers" list, if any
				var username = Context.UserIdentifier;

				//extract "username" from the signalr ID "{instanceIdPrefix}:{username}"
				var username2 = username.Substring(username.IndexOf(':') + 1);

				// UserIdentifier comes from NameUserIdProvider as "{instanceId}:{username}".
				// Everything after the first colon is the username, e.g. "5:tech1" gives "tech1".
				var userInfo = ActiveUserSessions.GetUserInfo(username2, Context.GetHttpContext()?.Request?.Host.Value);
				//ViewingTech this user, if he's a technician
				if (userInfo != null)
					await ViewingTechs.RemoveViewingTech(ticketId, userInfo, userInfo.InstanceID);

				_ticketConnections.TryRemove(Context.ConnectionId, out _);
			}

			await base.OnDisconnectedAsync(exception);
		}

		/// <summary>
		/// The push is sent 2 s later on a detached continuation. Its result is never observed, and
		/// nothing is sent if the hub context is unset.
		/// </summary>
		public static void SendBrowserPushToUser(int instanceId, string username, string title, string body, int ticketId)
		{
			if (string.IsNullOrEmpty(username))
				return; //no browser notifications for widget uers

			//delay for 2 seconds, in case the user has javascript disabled, we need to request to signalr service first and get the connection id
			_ = Task.Delay(2000).ContinueWith(_ => _hubContext?.Clients.User(instanceId + ":" + username).SendAsync("browserPush", title, body, ticketId));
		}

		/// <summary>
		/// True while any widget connection is subscribed to the ticket.
		/// </summary>
		public static bool IsCurrentlyInChat(int ticketId)
		{
			return _widgetConnections.ContainsValue(ticketId);
		}

		internal class EmptyProxy : IClientProxy
		{
			/// <summary>
			/// Discards every send.
			/// </summary>
			public Task SendCoreAsync(string method, object[] args, System.Threading.CancellationToken cancellationToken = new System.Threading.CancellationToken())
			{
				return Task.CompletedTask;
			}
		}
	}

	//allow anonymous, because FormsController has no accessto users
	[Authorize, AllowAnonymous]
	public class FormsSignalrHub : HelpdeskSignalrHub
	{
		//saml+forms flow is not supported with signalr
	}


	[Authorize]
	public class WinSignalrHub : HelpdeskSignalrHub
	{
		//saml+forms flow is not supported with signalr
	}

	//фикс для сигналра, чтобы отсылать в /user/{username} имя
	public class NameUserIdProvider : IUserIdProvider
	{
		/// <summary>
		/// The instance prefix keeps the same username on two instances as separate SignalR users.
		/// SendBrowserPushToUser must build the same "{instanceId}:{username}" form.
		/// </summary>
		public string GetUserId(HubConnectionContext connection)
		{
			var instanceId = Instance.GetInstanceIdByHostname(connection.GetHttpContext()?.Request?.Host.Host);
			return instanceId + ":" + connection.User?.Identity?.Name;
		}
	}
}
