/*
 * Holds two dates as one mutable value, without checking that From precedes To.
 */
using System;

namespace HelpDesk.BusinessLayer
{
    public struct DateRange
    {
        /// <summary>
        /// A default DateRange leaves both From and To at DateTime.MinValue.
        /// </summary>
        public DateTime From;
        public DateTime To;
    }
}
