using System;

namespace Melretro.SQLsafe.Shared {
    public static class TimeHelper {
        /// <summary>
        /// The local offset from UTC in whole hours.
        /// </summary>
        public static int GetUtcOffsetHours() {
            return (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
        }
    }
}
