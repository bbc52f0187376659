using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TBotTimeManagment
{
    class ApplicationTask
    {
        public TaskDelegate Task { get; set; }
        /// <summary>
        /// One list per weekday, indexed by (int)DayOfWeek with Sunday at 0. A null array means the
        /// task has no schedule.
        /// </summary>
        public List<DateTime>[] ExecuteTime { get; set; }
        public bool DeletePost { get; set; }
        public TimeSpan PostLiveTime { get; set; }
        public bool IsPeriodical { get; set; }
        public PostTime PostTime { get; set; }

        public delegate Task<PostLink> TaskDelegate(TimeSpan span, DateTime? time);
    }
}
