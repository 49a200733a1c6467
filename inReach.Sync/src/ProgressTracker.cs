/*
 * Tracks items grouped first by item type and then by key, all guarded by one lock so they can be
 * changed and read from different threads. AddItems creates sets as needed. Update and
 * CompleteItem change only items that were already added and log an error for any other.
 * ProgressOfType and MapsProgressReport build reports from copies taken under the lock, and Clear
 * drops all sets.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace inReach.Sync
{
    public class ProgressTracker
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ProgressTracker));

        /// <summary>
        /// Each item type gets one set, created the first time AddItems sees that type, and every
        /// access to it happens under the sync lock.
        /// </summary>
        private Dictionary<ItemSetType, ItemSet> Items = new Dictionary<ItemSetType, ItemSet>();

        private readonly object sync = new object();

        public MapsProgressReport MapsProgressReport
        {
            // Each stage takes its own locked snapshot, so a change made between the two calls can
            // leave the download and copy halves reflecting slightly different moments.
            get { return new MapsProgressReport(ProgressOfType(ItemSetType.Download), ProgressOfType(ItemSetType.FileCopy)); }
        }

        public void Clear()
        {
            lock (sync)
            {
                Items.Clear();
            }
        }

        public string CurrentCopyTask { get; set; }

        public void AddItems(List<TrackedItem> trackedItems)
        {
            lock (sync)
            {
                foreach (var trackedItem in trackedItems)
                {
                    ItemSet itemSet;
                    if (!Items.TryGetValue(trackedItem.ItemType, out itemSet))
                    {
                        itemSet = new ItemSet(trackedItem.ItemType, null);
                        Items[trackedItem.ItemType] = itemSet;
                    }

                    // Assigning through the indexer means a repeated key replaces the earlier item
                    // instead of throwing.
                    itemSet.TrackedItems[trackedItem.Key] = trackedItem;
                }
            }
        }

        public ProgressReport ProgressOfType(ItemSetType itemType)
        {
            // If a type has no set, the report keeps whatever TrackedItems value ProgressReport
            // starts with.
            var progressReport = new ProgressReport() { ItemType = itemType };

            lock (sync)
            {
                ItemSet items;
                if (Items.TryGetValue(itemType, out items))
                {
                    // The report gets a copy of the dictionary, so it can be enumerated while
                    // the sync thread adds or replaces items.
                    progressReport.TrackedItems = new Dictionary<string, TrackedItem>(items.TrackedItems);
                }
            }

            return progressReport;
        }

        public void Update(TrackedItem trackedItem)
        {
            lock (sync)
            {
                ItemSet items;
                TrackedItem itemToUpdate;
                if (Items.TryGetValue(trackedItem.ItemType, out items) && items.TrackedItems.TryGetValue(trackedItem.Key, out itemToUpdate))
                {
                    // Only a value of exactly 100 calls Complete(). After that, the percentage and
                    // byte counts are copied onto the stored item instead of replacing it.
                    if (trackedItem.ProgressPercentageExplicitlyReported == 100)
                        itemToUpdate.Complete();

                    itemToUpdate.ProgressPercentageExplicitlyReported = trackedItem.ProgressPercentageExplicitlyReported;
                    itemToUpdate.BytesTotal = trackedItem.BytesTotal;
                    itemToUpdate.BytesComplete = trackedItem.BytesComplete;
                }
                else
                {
                    // An unknown type or key is only logged, and the item is not added.
                    _log.Error("Could not find item: " + trackedItem.ItemType + " / " + trackedItem.Key);
                }
            }
        }

        public void CompleteItem(TrackedItem trackedItem)
        {
            // The lookup uses type and key, so any object with a matching ItemType and Key
            // completes the stored item.
            CompleteItem(trackedItem.ItemType, trackedItem.Key);
        }

        public void CompleteAllItems()
        {
            lock (sync)
            {
                // The loop runs inside the lock so that AddItems cannot change the dictionaries
                // while they are being enumerated.
                foreach (var trackedItem in Items.Values.SelectMany(set => set.TrackedItems.Values))
                {
                    trackedItem.Complete();
                }
            }
        }

        public void CompleteItem(ItemSetType itemType, string key)
        {
            lock (sync)
            {
                ItemSet items;
                TrackedItem itemToUpdate;
                if (Items.TryGetValue(itemType, out items) && items.TrackedItems.TryGetValue(key, out itemToUpdate))
                {
                    itemToUpdate.Complete();
                }
                else
                {
                    _log.Error("Could not find item: " + itemType + " / " + key);
                }
            }
        }
    }
}
