/*
 * Groups items under a date heading. The base LabelGroup receives a title computed from the date,
 * and the raw date is kept in TimeLabel.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System;
using System.Collections.Generic;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    public class DateGroup<T> : LabelGroup<T>
    {
        public DateGroup(DateTime? timeLabel, IEnumerable<T> group) : base(GetGroupLabel(timeLabel), group)
        {
            TimeLabel = timeLabel;
        }

        public DateTime? TimeLabel { get; set; }

        /// <summary>
        /// Null gives an empty label. Today and the day before, compared by date only, map to
        /// localized words. Other past dates and all future dates use the current culture's short
        /// date format.
        /// </summary>
        public static string GetGroupLabel(DateTime? dateTime)
        {
            if (!dateTime.HasValue)
                return string.Empty;

            if (dateTime.Value.Date == DateTime.Today)
                return AppResources.TimeLabelToday;

            if (DateTime.Today - dateTime.Value.Date == TimeSpan.FromDays(1))
                return AppResources.TimeLabelYesterday;

            var datePart = dateTime.Value.ToString("d");

            return datePart;
        }
    }
}
