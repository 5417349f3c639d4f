/*
 * Keeps one list of AI vendors for the whole process: six built-in vendors defined as static
 * objects, and a list of vendors the user adds. Both are loaded once, when Instance is first read.
 * The constructor reads AIVendors.json entry by entry and copies only the fields an entry holds
 * onto the matching built-in object. It then reads AICustomVendors.json whole and drops entries
 * that clash with built-in ids. AddExtraVendor, RemoveExtraVendor and UpdateVendor each rewrite
 * the file of the list they touched, and read or write failures are logged and swallowed, so the
 * lists in memory can differ from the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MelsaVel.Source.Service.AIChat.Model;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.AIChat
{
    /// <summary>
    /// The AI vendors the assistant can talk to: the built-in ones and the user's own. Both lists
    /// are kept as JSON in the data folder (AIVendors.json and AICustomVendors.json). A saved
    /// built-in vendor's fields (host, sub path, model, default flag, session token) replace the
    /// built-in values, so the file can point a built-in vendor at another server.
    /// </summary>
    public class AIVendorManager
    {
        public static readonly AIVendorModel OpenaiVendor = new AIVendorModel
        {
            Id = "OPENAI",
            DisplayName = "OpenAI",
            Host = "api.openai.com",
            SubPath = "/v1",
            InitModel = "gpt-4o-mini",
            IsDefault = true,
            RequiresApiKey = true,
        };

        public static readonly AIVendorModel DeepseekVendor = new AIVendorModel
        {
            Id = "DEEPSEEK",
            DisplayName = "DeepSeek",
            Host = "api.deepseek.com",
            SubPath = "",
            InitModel = "deepseek-chat",
            RequiresApiKey = true,
        };

        public static readonly AIVendorModel GoogleaiVendor = new AIVendorModel
        {
            Id = "GOOGLEAI",
            DisplayName = "Google AI",
            Host = "generativelanguage.googleapis.com",
            SubPath = "",
            InitModel = "gemini-2.0-flash",
            RequiresApiKey = true,
        };

        /// <summary>
        /// Its API key slot holds the GitHub token that session tokens (InternalToken) are minted
        /// from.
        /// </summary>
        public static readonly AIVendorModel CopilotVendor = new AIVendorModel
        {
            Id = "COPILOT",
            DisplayName = "GitHub Copilot",
            Host = "api.githubcopilot.com",
            SubPath = "",
            InitModel = "gpt-4o",
            RequiresApiKey = true,
        };

        /// <summary>
        /// The CLI vendors keep the path of their executable in Host; empty means search for it.
        /// </summary>
        public static readonly AIVendorModel CodexCliVendor = new AIVendorModel
        {
            Id = "CODEXCLI",
            DisplayName = "Codex CLI",
            Host = "",
            SubPath = "",
            InitModel = "",
            RequiresApiKey = false,
        };

        public static readonly AIVendorModel ClaudeCliVendor = new AIVendorModel
        {
            Id = "CLAUDECLI",
            DisplayName = "Claude CLI",
            Host = "",
            SubPath = "",
            InitModel = "default",
            RequiresApiKey = false,
        };

        private static AIVendorManager instance;

        /// <summary>
        /// Created on first access, so the constructor's file reads happen then and not at startup.
        /// </summary>
        public static AIVendorManager Instance => instance ??= new AIVendorManager();

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        private static string DataPath => Path.Combine(MelsaVel.Libraries.Constants.HomePath, "Data");
        private static string DefaultsPath => Path.Combine(DataPath, "AIVendors.json");
        private static string ExtrasPath => Path.Combine(DataPath, "AICustomVendors.json");

        public List<AIVendorModel> DefaultVendors { get; }
        public List<AIVendorModel> ExtraVendors { get; }

        private AIVendorManager()
        {
            // The list holds the static objects themselves, so the overrides read below also show
            // through OpenaiVendor and the other static fields.
            DefaultVendors = new List<AIVendorModel> { OpenaiVendor, DeepseekVendor, GoogleaiVendor, CopilotVendor, CodexCliVendor, ClaudeCliVendor };
            foreach (var saved in ReadEntries(DefaultsPath))
            {
                var id = Text(saved, "id");
                // Entries with a missing or unknown id are ignored.
                var vendor = DefaultVendors.FirstOrDefault(v => v.Id == id);
                if (vendor == null) continue;
                // Only the fields the file holds replace the built-in ones.
                vendor.Host = Text(saved, "host") ?? vendor.Host;
                vendor.SubPath = Text(saved, "subPath") ?? vendor.SubPath;
                vendor.InitModel = Text(saved, "initModel") ?? vendor.InitModel;
                vendor.InternalToken = Text(saved, "internalToken") ?? vendor.InternalToken;
                // A flag of any other JSON kind leaves the built-in value.
                if (saved.TryGetProperty("isDefault", out var isDefault) && (isDefault.ValueKind == JsonValueKind.True || isDefault.ValueKind == JsonValueKind.False))
                    vendor.IsDefault = isDefault.GetBoolean();
                if (saved.TryGetProperty("internalTokenExpiresAt", out var expires) && expires.ValueKind == JsonValueKind.Number)
                    vendor.InternalTokenExpiresAt = expires.GetInt64();
            }
            // Custom entries with a blank id or with the id of a built-in vendor are dropped, so
            // they cannot shadow one; duplicate ids among them are kept.
            ExtraVendors = Read(ExtrasPath).Where(v => !string.IsNullOrWhiteSpace(v.Id) && DefaultVendors.All(d => d.Id != v.Id)).ToList();
        }

        /// <summary>
        /// The vendor marked default, else OpenAI.
        /// </summary>
        public AIVendorModel GetDefaultVendor()
        {
            // Built-in vendors come first and the first flagged vendor wins: OpenAI is flagged by
            // default, so a custom vendor marked default is picked only once the saved file sets
            // OpenAI's isDefault to false.
            return DefaultVendors.Concat(ExtraVendors).FirstOrDefault(v => v.IsDefault) ?? OpenaiVendor;
        }

        public void AddExtraVendor(AIVendorModel vendor)
        {
            // There is no id check, so a vendor whose id is already listed is added again.
            ExtraVendors.Add(vendor);
            SaveExtras();
        }

        public void RemoveExtraVendor(string vendorId)
        {
            // Every entry with that id is removed, and the file is rewritten even when none
            // matched.
            ExtraVendors.RemoveAll(v => v.Id == vendorId);
            SaveExtras();
        }

        /// <summary>
        /// Saves the list that holds the vendor; a vendor whose object is not listed replaces the
        /// listed one with its Id.
        /// </summary>
        public void UpdateVendor(AIVendorModel vendor)
        {
            // Custom vendors are searched first; an id found in neither list changes nothing and
            // saves nothing.
            var index = ExtraVendors.FindIndex(v => v.Id == vendor.Id);
            if (index >= 0)
            {
                ExtraVendors[index] = vendor;
                SaveExtras();
                return;
            }
            index = DefaultVendors.FindIndex(v => v.Id == vendor.Id);
            if (index >= 0)
            {
                // After this, the static field of that built-in vendor still points at the old
                // object.
                DefaultVendors[index] = vendor;
                SaveDefaults();
            }
        }

        public void SaveDefaults()
        {
            Write(DefaultsPath, DefaultVendors);
        }

        public void SaveExtras()
        {
            Write(ExtrasPath, ExtraVendors);
        }

        private static List<AIVendorModel> Read(string path)
        {
            try
            {
                // No file yet means an empty list.
                if (!File.Exists(path)) return new List<AIVendorModel>();
                return JsonSerializer.Deserialize<List<AIVendorModel>>(File.ReadAllText(path), JsonOptions) ?? new List<AIVendorModel>();
            }
            catch (Exception e)
            {
                // A bad file yields an empty list, and the next SaveExtras then writes over it.
                AppDelegate.Logger($"Error reading AI vendors {path}: {e.Message}");
                return new List<AIVendorModel>();
            }
        }

        private static List<JsonElement> ReadEntries(string path)
        {
            try
            {
                if (!File.Exists(path)) return new List<JsonElement>();
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                // A root that is not an array gives no overrides, and entries that are not objects
                // are skipped.
                if (document.RootElement.ValueKind != JsonValueKind.Array) return new List<JsonElement>();
                // Each element is cloned because the JsonDocument is disposed when this method
                // returns.
                return document.RootElement.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).Select(e => e.Clone()).ToList();
            }
            catch (Exception e)
            {
                AppDelegate.Logger($"Error reading AI vendors {path}: {e.Message}");
                return new List<JsonElement>();
            }
        }

        private static string Text(JsonElement entry, string name)
        {
            // A missing or non-string field gives null, which callers read as keeping the built-in
            // value; an empty string does replace it.
            return entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        private static void Write(string path, List<AIVendorModel> vendors)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Written to a temporary file first, so a failed write leaves the old list.
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(vendors, JsonOptions));
                // The overwrite flag lets the temporary file replace an existing list.
                File.Move(temp, path, true);
            }
            catch (Exception e)
            {
                // Errors are not passed on, so callers cannot tell that the save failed.
                AppDelegate.Logger($"Error saving AI vendors {path}: {e.Message}");
            }
        }
    }
}
