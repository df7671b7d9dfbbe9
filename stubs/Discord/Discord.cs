// Plain stand-in for the Discord game SDK: the Discord client is a host program that is not
// rebuilt, so this one never connects and answers every activity update with NotRunning.
using System;

namespace Discord
{
    public enum CreateFlags : ulong
    {
        NoRequireDiscord = 1,
    }

    public enum LogLevel
    {
        Debug = 4,
    }

    public enum Result
    {
        NotRunning = 3,
    }

    public class ActivityAssets
    {
        public string LargeImage { get; set; }
        public string LargeText { get; set; }
    }

    public class ActivityTimestamps
    {
        public long Start { get; set; }
    }

    public class Activity
    {
        public string State { get; set; }
        public string Details { get; set; }
        public ActivityAssets Assets { get; } = new ActivityAssets();
        public ActivityTimestamps Timestamps { get; } = new ActivityTimestamps();
    }

    public class ActivityManager
    {
        public void UpdateActivity(Activity activity, Action<Result> callback)
        {
            callback(Result.NotRunning);
        }
    }

    public class Discord : IDisposable
    {
        private readonly ActivityManager activityManager = new ActivityManager();

        public Discord(long clientId, ulong flags)
        {
        }

        public void SetLogHook(LogLevel minLevel, Action<LogLevel, string> hook)
        {
        }

        public ActivityManager GetActivityManager()
        {
            return activityManager;
        }

        public void RunCallbacks()
        {
        }

        public void Dispose()
        {
        }
    }
}
