/*
 * Locally kept content state: the last cloud config, the active RpContent and ZipContent, and
 * newer versions marked available. UpdateFrom marks pending updates; RpContentReload and
 * ZipContentUpdated then make them active and clear the pending slot.
 */
using System.Collections.Generic;

namespace RalvoTo.Xwc.Core.Models.Settings
{
    public class XamLocalConfig
    {
        public XamCloudConfig CloudConfigLatest { get; set; }
        public uint CloudVersion { get; set; }
        public List<ContentPackage> ContentPackages { get; set; }
        public bool HasPendingUpdates => RpContentAvailable != null || ZipContentAvailable != null;
        public XamActiveContent RpContentActive { get; set; }
        public ContentHost RpContentAvailable { get; set; }
        public XamActiveContent ZipContentActive { get; set; }
        public ContentHost ZipContentAvailable { get; set; }

        /// <summary>
        /// Activation reads CloudConfigLatest rather than RpContentAvailable, so it applies
        /// whatever the latest cloud config names.
        /// </summary>
        public void RpContentReload()
        {
            if (RpContentAvailable == null)
                return;

            this.RpActiveFromCloud(CloudConfigLatest);
            this.RpContentAvailable = null;
        }

        public void UpdateFrom(XamCloudConfig newConfig)
        {
            this.CloudConfigLatest = newConfig;
            this.CloudVersion = newConfig.Version;

            // Both checks run against this object's current active and pending versions, before
            // either slot is changed.
            if (newConfig.HasRpContentUpdate(this))
            {
                this.RpContentAvailable = newConfig.RpContent;
                // With no active RpContent yet, the new one is activated at once.
                // RpContentAvailable stays set, so HasPendingUpdates remains true until
                // RpContentReload.
                if (this.RpContentActive == null)
                    this.RpActiveFromCloud(newConfig);
            }
            if (newConfig.HasZipContentUpdate(this))
            {
                this.ZipContentAvailable = newConfig.ZipContent;
            }

            this.ContentPackages = newConfig.ContentPackages;
        }

        /// <summary>
        /// ZipContentAvailable must be non-null, otherwise reading its Type throws.
        /// </summary>
        public void ZipContentUpdated()
        {
            this.ZipContentActive = new XamActiveContent
            {
                Type = this.ZipContentAvailable.Type,
                Version = this.ZipContentAvailable.Version,
                Route = this.ZipContentAvailable.Route
            };
            this.ZipContentAvailable = null;
        }

        private void RpActiveFromCloud(XamCloudConfig newConfig)
        {
            this.RpContentActive = new XamActiveContent
            {
                FixedUri = newConfig.CloudHostRpContent,
                Type = newConfig.RpContent.Type,
                Version = newConfig.RpContent.Version,
                Route = newConfig.RpContent.Route
            };
        }
    }

    public class XamActiveContent
    {
        /// <summary>
        /// RpActiveFromCloud fills this from CloudHostRpContent; ZipContentUpdated leaves it null.
        /// </summary>
        public string FixedUri { get; set; }

        public string Route { get; set; }

        public ContentHostType Type { get; set; }

        public uint Version { get; set; }
    }
}
