using SyncRestClient;
using SyncRestClient.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

/// <summary>
/// This class is the basic element and everything is built off of it. It reports progress for a specific asset only - like a firmware file or a region map.
/// </summary>

namespace inReach.Sync
{
    /// <summary>
    /// Progress for one asset, tracked by bytes and by an explicitly reported percentage. Two items
    /// are equal when their Keys match.
    /// </summary>
    public class TrackedItem
    {
        public string Key { get; set; }
        public ItemSetType ItemType { get; set; }

        public int ProgressPercentageExplicitlyReported { get; set; }

        public double ProgressPercentageCalculated
        {
            get
            {
                // Uses the larger of reported and expected totals; both zero or negative gives 0
                // to avoid dividing by zero. Example: 50 of max(0, 200) gives 25.0.
                if (Math.Max(BytesTotal, BytesTotalExpected) <= 0) { return 0.0; }
                return (100.0 * BytesComplete) / (Math.Max(BytesTotal, BytesTotalExpected));
            }
        }

        public long BytesTotal { get; set; }
        public long BytesTotalExpected { get; set; }
        public long BytesComplete { get; set; }

        public TrackedItem(ItemSetType itemType, string key)
        {
            Key = key;
            ItemType = itemType;

            BytesComplete = 0;
            BytesTotal = 0;
            BytesTotalExpected = 0;
            ProgressPercentageExplicitlyReported = 0;
        }

        public TrackedItem(ItemSetType itemType, string key, long bytesTotalExpected): this(itemType, key)
        {
            this.BytesTotalExpected = bytesTotalExpected;
        }

        public TrackedItem(string key, ItemSetType itemType, long bytesTotal, long bytesTotalExpected, long bytesCompleted, int? progressPercentage = null) : this(itemType, key)
        {
            BytesTotal = bytesTotal;
            BytesTotalExpected = bytesTotalExpected;
            BytesComplete = bytesCompleted;
            // With no explicit percentage it is derived by integer math: 30 of 120 bytes gives 25;
            // a zero total gives 0.
            ProgressPercentageExplicitlyReported = (int)(progressPercentage ?? (bytesTotal != 0 ? (100L * bytesCompleted) / bytesTotal : 0L));
        }

        public TrackedItem(string key, ItemSetType itemType, DownloadProgressChangedEventArgs args) : this(itemType, key)
        {
            // -1 marks the expected size as unknown. With no event args, the item is treated as
            // finished at 100 percent with unknown byte counts.
            BytesTotalExpected = -1;
            if (args != null)
            {
                BytesTotal = args.TotalBytesToReceive;
                BytesComplete = args.BytesReceived;
                ProgressPercentageExplicitlyReported = args.ProgressPercentage;
            }
            else
            {
                BytesTotal = -1;
                BytesComplete = -1;
                ProgressPercentageExplicitlyReported = 100;
            }
        }

        public void Complete()
        {
            // Sets completed bytes to the larger total, so the calculated percentage becomes 100
            // unless both totals are zero or negative.
            BytesComplete = Math.Max(BytesTotal, BytesTotalExpected);
            ProgressPercentageExplicitlyReported = 100;
        }

        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Throws when obj is not a TrackedItem and dereferences a null obj.
            return Key == ((TrackedItem)obj).Key;
        }
    }

    public class ItemSet
    {
        public Dictionary<string, TrackedItem> TrackedItems;

        public ItemSet(ItemSetType itemType, Dictionary<string, TrackedItem> trackedItems = null)
        {
            // A dictionary passed in is used as is, so the caller and the set share it.
            TrackedItems = trackedItems ?? new Dictionary<string, TrackedItem>();
            ItemType = itemType;
        }

        public string Name { get; set; }
        public ItemSetType ItemType { get; set; }
    }

    public class ProgressReport
    {
        public Dictionary<string, TrackedItem> TrackedItems = new Dictionary<string, TrackedItem>();

        public ItemSetType ItemType { get; set; }

        public int TotalItems { get { return TrackedItems.Count(); } }

        public int CompleteCount
        {
            get
            {
                // An item is complete when it received bytes reaching its larger total, or when it
                // explicitly reported 100.
                return TrackedItems.Where(x => ((x.Value.BytesComplete > 0 && Math.Max(x.Value.BytesTotal, x.Value.BytesTotalExpected) <= x.Value.BytesComplete) || x.Value.ProgressPercentageExplicitlyReported == 100)).Count();
            }
        }

        public long TotalBytesReported { get { return TrackedItems.Sum(x => x.Value.BytesTotal); } }
        public long TotalBytesExpected { get { return TrackedItems.Sum(x => x.Value.BytesTotalExpected); } }
        /// <summary>
        /// Items reporting 100 add the larger of their reported and expected bytes instead of the
        /// completed bytes, so an unknown (-1) size on one side does not lower the sum.
        /// </summary>
        public long TotalBytesCompleted { get { return TrackedItems.Sum(x => (x.Value.ProgressPercentageExplicitlyReported == 100 ? Math.Max(x.Value.BytesTotal, x.Value.BytesTotalExpected) : x.Value.BytesComplete)); } }

        public bool IsComplete { get { return CompleteCount == TotalItems; } }

        // For the screen progress percent calculation(TrackedItem.ProgressPercentageExplicitlyReported) we calculate based on the SUM of BytesTotal of ALL tracked items and the SUM of BytesComplete of ALL tracked items
        // By divinding the complete sums by the total sums all items are accounted for and ref to the percentage of bytes synced overall of the currently reported possible bytes to be synced
        public double PercentComplete
        {
            get
            {
                // Completion wins over the byte ratio, so the result is exactly 100 once every
                // item is complete; an empty report also counts as complete.
                if (IsComplete) { return 100.0; }
                if (Math.Max(TotalBytesReported, TotalBytesExpected) <= 0) { return 0.0; }
                // Example: 300 of max(500, 400) bytes gives 60.0.
                return (100.0 * TotalBytesCompleted) / Math.Max(TotalBytesReported, TotalBytesExpected);
            }
        }

        public TrackedItem GetTrackedItem(string key) { return TrackedItems.ContainsKey(key) ? TrackedItems[key] : null; }
    }
}
