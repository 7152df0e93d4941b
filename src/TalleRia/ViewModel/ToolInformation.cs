/*
 * Holds a fixed numeric identifier and display name for a tool and for its module, as private
 * static fields of a static class.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace TalleRia.ViewModel
{
    public static class ToolInformation
    {
        private static int toolId = 62;
        private static int moduleId = 66;
        private static string toolName = "Solrevo Cloudflare R2 Backup";
        private static string moduleName = "Solrevo Cloudflare R2 Backup";

    }
}
