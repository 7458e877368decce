/*
 * Named parameter bag that maps parameter names to values.
 */
using System.Collections.Generic;

namespace Jitbit.Utils
{
    public class Params : Dictionary<string, object>
	{
	}
}
