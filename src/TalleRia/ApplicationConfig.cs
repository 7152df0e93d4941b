/*
 * Supplies fixed descriptive settings for the application. ApplicationConfig keeps one shared
 * instance in a static property, and its GetToolObject hands out a ToolObject whose getters return
 * constant names, numbers, links and a module list.
 */
namespace TalleRia
{
    public class ToolObject
    {
        public string GetToolName()
        {
            return "Solrevo Cloudflare R2 Backup";
        }

        public int GetToolIndex()
        {
            return 62;
        }

        /// <summary>
        /// Builds a new one-element list on every call, so a caller that edits it does not affect
        /// later calls.
        /// </summary>
        public System.Collections.Generic.List<ModuleInfo> GetModuleList()
        {
            return new System.Collections.Generic.List<ModuleInfo>() { new ModuleInfo() { ModuleId = 66 } };
        }
        
        public string MainHeading()
        {
            return "Solrevo Cloudflare R2 Backup";
        }

        public string GetSubTitle()
        {
            return "Secure your files to R2";
        }

        public string GetBuyLink()
        {
            return "https://vendor.example/products/cloudflare-r2-backup/buy-online";
        }

        public string GetContactLinks()
        {
            return "https://vendor.example/contactUs";
        }
    }

    // Class representing the modules property
    public class ModuleInfo
    {
        public int ModuleId { get; set; }
    }

    // The Singleton holding the object
    public class ApplicationConfig
    {
        /// <summary>
        /// Created once, when the class is first used, and cannot be replaced because the property
        /// has no setter.
        /// </summary>
        public static ApplicationConfig GetObject { get; } = new ApplicationConfig();
        
        /// <summary>
        /// Returns a new instance on every call rather than a cached one.
        /// </summary>
        public ToolObject GetToolObject()
        {
            return new ToolObject();
        }
    }

    public static class LicenseStateNotifier
    {
        public static void NotifyLicenseChanged()
        {
        }
    }
}
