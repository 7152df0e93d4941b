// Stand-in for the licence library. It always reports the unlicensed state and refuses every
// activation, by key or by file; it accepts nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LicenseApi
{
    public enum ToolVersion
    {
        licUnlicensed,
        licPro
    }

    public enum ItemStatus
    {
        isInactive,
        isActive
    }

    public class SubscriptionRequestModel
    {
        public int ModuleIndex { get; set; }
        public string ModelName { get; set; } = string.Empty;
    }

    public class LicenseController
    {
        private const string RefusedMessage = "Activation was refused: this build has no licence service.";

        private readonly int _toolIndex;
        private readonly string _toolName;

        public LicenseController(int toolIndex, string toolName)
        {
            _toolIndex = toolIndex;
            _toolName = toolName;
        }

        public ToolVersion GetLicenceStatus(int days)
        {
            return ToolVersion.licUnlicensed;
        }

        public ItemStatus GetItemStatusOnAddItem(int moduleId, string toolName, string item, out string signature)
        {
            signature = string.Empty;
            return ItemStatus.isInactive;
        }

        /// <summary>
        /// Writes the request to a file in the user's documents folder and returns its path.
        /// </summary>
        public string GenerateCustomLicenceRequest(List<SubscriptionRequestModel> models)
        {
            var request = new { ToolIndex = _toolIndex, ToolName = _toolName, Modules = models };
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"LicenceRequest_{_toolIndex}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }));
            return path;
        }

        public bool ActivateLicenseByKey(string key, int moduleId, ref string message)
        {
            message = RefusedMessage;
            return false;
        }

        public bool ActivateLicense(string filePath, ref string message)
        {
            message = RefusedMessage;
            return false;
        }
    }
}
