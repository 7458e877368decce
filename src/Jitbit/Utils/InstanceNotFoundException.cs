/*
 * Exception that carries a message plus a settable flag, false unless set, for catch sites to
 * read.
 */
using System;

namespace Jitbit.Utils
{
    public class InstanceNotFoundException : Exception
    {
        public bool RedirectToJitbitCom { get; set; }

        public InstanceNotFoundException(string message) : base(message)
        {
        }
    }
}
