/*
 * Parsed cloud configuration whose methods compare its versions with a XamLocalConfig.
 * XamLocalConfig.UpdateFrom uses the per-content checks to mark RpContent or ZipContent as
 * pending.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RalvoTo.Xwc.Core.Models.Settings
{
    public class XamCloudConfig
    {
        /// <summary>
        /// Relative locations are joined by plain concatenation, so UrlPrefix "cdn/" and Url "rp"
        /// give "cdn/rp". A null RpContent or Location throws.
        /// </summary>
        public string CloudHostRpContent => RpContent.Location.IsAbsolute ? RpContent.Location.Url : $"{UrlPrefix}{RpContent.Location.Url}";

        [JsonProperty("contentPackages")]
        public List<ContentPackage> ContentPackages { get; set; }

        [JsonProperty("rpContent")]
        public ContentHost RpContent { get; set; }

        [JsonProperty("urlPrefix")]
        public string UrlPrefix { get; set; }

        public uint Version { get; set; }

        [JsonProperty("zipContent")]
        public ContentHost ZipContent { get; set; }

        public bool HasRpContentUpdate(XamLocalConfig local)
        {
            if (this.RpContent == null)
                return false;
            // The cloud version must exceed both the active and the pending version, with missing
            // ones counting as 0. For example, cloud 5, active 3 and pending 5 returns false,
            // since 5 is already waiting.
            if (this.RpContent.Version <= (local.RpContentActive?.Version ?? 0))
                return false;
            if (this.RpContent.Version <= (local.RpContentAvailable?.Version ?? 0))
                return false;
            return true;
        }

        public bool HasUpdates(XamLocalConfig local)
        {
            return this.HasRpContentUpdate(local) || this.HasZipContentUpdate(local);
        }

        public bool HasZipContentUpdate(XamLocalConfig local)
        {
            if (this.ZipContent == null)
                return false;
            if (this.ZipContent.Version <= (local.ZipContentActive?.Version ?? 0))
                return false;
            if (this.ZipContent.Version <= (local.ZipContentAvailable?.Version ?? 0))
                return false;
            return true;
        }

        /// <summary>
        /// With no local config yet, the cloud one counts as newer; otherwise a higher Version or
        /// any content update decides.
        /// </summary>
        public bool IsLaterThan(XamLocalConfig local)
        {
            if (local == null)
                return true;

            if (this.Version > local.CloudVersion)
                return true;

            if (this.HasUpdates(local))
                return true;

            return false;
        }
    }
}
