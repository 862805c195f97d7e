namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Settings
{
    /// <summary>Counters of the Hangfire storage with its servers and queues, for the monitoring screen.</summary>
    public class HangfireOverviewItem
    {
        public long Servers { get; set; }
        public long Recurring { get; set; }
        public long Enqueued { get; set; }
        public long Queues { get; set; }
        public long Scheduled { get; set; }
        public long Processing { get; set; }
        public long Succeeded { get; set; }
        public long Failed { get; set; }
        public long Deleted { get; set; }
        public List<HangfireServerItem> ServerList { get; set; } = new();
        public List<HangfireQueueItem> QueueList { get; set; } = new();
    }

    /// <summary>One job with its arguments, properties and state history.</summary>
    public class HangfireJobDetailItem
    {
        public string Id { get; set; } = "";
        public string JobName { get; set; } = "";
        public DateTimeOffset? CreatedAt { get; set; }
        public List<string> Args { get; set; } = new();
        public Dictionary<string, string> Properties { get; set; } = new();
        public List<HangfireJobStateItem> History { get; set; } = new();
    }
}
