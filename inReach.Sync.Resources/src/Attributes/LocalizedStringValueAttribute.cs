/*
 * Attaches text looked up by resource id and resource type to a member, passing that lookup to the
 * base attribute and keeping both keys so the text can be fetched again later.
 */
using System;
using AldeFen.Common.Attributes;
using System.Resources;

namespace inReach.Sync.Resources.Attributes
{
    public class LocalizedStringValueAttribute : StringValueAttribute
    {
        // A resource id in SyncApp resource file (ie SYNCAPP_SYNC_STEP_CONTACTS )
        public string ResourceId { get; set; }

        // A resource type (ie RESOURCES_SYNCAPP )
        public Type ResourceType { get; set; }

        public LocalizedStringValueAttribute(string resourceId, Type resourceType) : base(GetMessageFromResource(resourceId, resourceType))
        {
            this.ResourceId = resourceId;
            this.ResourceType = resourceType;
        }



        /// <summary>
        /// Each read repeats the lookup, so the UI culture current at read time is used, not the
        /// one at attribute construction.
        /// </summary>
        public string StringValue
        {
            get
            {
                return GetMessageFromResource(ResourceId, ResourceType);
            }
        }
        private static string GetMessageFromResource(string resourceId, Type resourceType)
        {
            // A new ResourceManager is built on every call; GetString returns null if the id is
            // missing.
            ResourceManager resources = new ResourceManager(resourceType);
            return resources.GetString(resourceId);
        }
    }
}
