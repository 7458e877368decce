/*
 * Exception that carries only a message, passed straight to the base.
 */
using System;

namespace HelpDesk.BusinessLayer
{
	public class MaxTrialUsersException : Exception
	{
		public MaxTrialUsersException(string message) : base(message) { }
	}
}
