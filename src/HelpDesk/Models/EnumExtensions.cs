/*
 * Maps a ListMode value to its name through a fixed string array, indexed by the enum's integer
 * value.
 */
using HelpDesk.BusinessLayer;
using HelpDesk.Resources;

namespace HelpDesk.Models
{
    public static class EnumExtensions
    {
        public static string ToStrFast(this ListMode mode) => _listModes[(int)mode];
        /// <summary>
        /// Position in this array must equal the enum's integer value; any value outside 0 to 6
        /// throws IndexOutOfRangeException.
        /// </summary>
        private static string[] _listModes =
        [
            nameof(ListMode.Unanswered),
            nameof(ListMode.Unclosed),
            nameof(ListMode.AssignedToUser),
            nameof(ListMode.SubmittedByUser),
            nameof(ListMode.ShowAll),
            nameof(ListMode.Unassigned),
            nameof(ListMode.Deleted)
        ];
    }
}
