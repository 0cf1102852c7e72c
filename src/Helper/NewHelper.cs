/*
 * Static helpers for the news interceptors: stripping HTML from text, turning a publish time into
 * a non-negative delay, and formatting log messages. CalculatePublishDelayTime is built on
 * TimeDuration, and the relation interceptor passes its result in seconds to Hangfire scheduling.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GALREVAN.News.Business.Helper
{
    public class NewHelper
    {
        public static string StripHtml(string html)
        {
            // Tags and "&nbsp;" are removed before decoding, so encoded text like "&lt;b&gt;"
            // becomes literal "<b>" and is not stripped.
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>|&nbsp;", "").Trim());
        }

        public static TimeSpan TimeDuration(DateTime startTime, DateTime endTime)
        {
            // The result is positive when endTime is later. DateTime subtraction ignores Kind, so
            // both values must come from the same clock.
            return endTime - startTime;
        }

        public static double CalculatePublishDelayTime(DateTime startTime, string unit)
        {
            // The result is startTime minus UtcNow. A publish time 90 seconds ahead gives 90 for
            // "seconds" or 0.025 for "hours", and any unknown unit falls back to seconds.
            var result = unit switch
            {
                "days" => TimeDuration(DateTime.UtcNow, startTime).TotalDays,
                "hours" => TimeDuration(DateTime.UtcNow, startTime).TotalHours,
                "minutes" => TimeDuration(DateTime.UtcNow, startTime).TotalMinutes,
                "seconds" => TimeDuration(DateTime.UtcNow, startTime).TotalSeconds,
                "milliseconds" => TimeDuration(DateTime.UtcNow, startTime).TotalMilliseconds,
                _ => TimeDuration(DateTime.UtcNow, startTime).TotalSeconds,
            };
            // Past times give negative values, which are clamped to 0 so that a scheduler runs
            // them at once.
            if (result > 0)
                return result;
            return 0;
        }
        
        public static string BuildLoggingMsg(string bodyMessage, string moduleName)
        {
            StringBuilder sb = new StringBuilder();
            // For example, module "News" with body "saved" gives "News [saved]".
            sb.Append($"{moduleName} [{bodyMessage}]");

            return sb.ToString();
        }
    }
}
