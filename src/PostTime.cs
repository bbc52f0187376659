/*
 * Weekly schedule of time-of-day strings, one list per weekday; every list starts empty, so an
 * unset day has no slots. ApplicationTaskProvider reads each string with DateTime.Parse, so
 * entries must parse as times.
 */
using System;
using System.Collections.Generic;

namespace TBotTimeManagment
{
    [Serializable]
    public class PostTime
    {
        public List<string> Monday { get; set; }
        public List<string> Tuesday { get; set; }
        public List<string> Wednesday { get; set; }
        public List<string> Thursday { get; set; }
        public List<string> Friday { get; set; }
        public List<string> Saturday { get; set; }
        public List<string> Sunday { get; set; }
        public PostTime()
        {
            Monday = new List<string>();
            Tuesday = new List<string>();
            Wednesday = new List<string>();
            Thursday = new List<string>();
            Friday = new List<string>();
            Saturday = new List<string>();
            Sunday = new List<string>();
        }

        /// <summary>
        /// Returns the live list, not a copy. The default branch is not reached for any defined
        /// DayOfWeek value.
        /// </summary>
        public List<string> GetTimeSet(DayOfWeek day)
        {
            switch(day)
            {
                case DayOfWeek.Sunday: return Sunday;
                case DayOfWeek.Monday: return Monday;
                case DayOfWeek.Tuesday: return Tuesday;
                case DayOfWeek.Wednesday: return Wednesday;
                case DayOfWeek.Thursday: return Thursday;
                case DayOfWeek.Friday: return Friday;
                case DayOfWeek.Saturday: return Saturday;
                default: return null;
            }
        }
    }
}
