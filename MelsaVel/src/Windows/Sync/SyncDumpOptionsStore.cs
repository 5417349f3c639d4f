/*
 * Keeps sync dump options in the app settings as JSON strings: one shared record for every
 * database, plus per-database records keyed by source ID, connection ID and database name joined
 * with slashes. OptionsFor prefers a readable per-database record and falls back to the shared
 * one, reporting which it used. Save writes to whichever of the two the caller names and then
 * saves the settings.
 */
using Newtonsoft.Json;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;
namespace MelsaVel.Source.Windows.Sync;
internal static class SyncDumpOptionsStore
{
    private static string Id(Connection model, string database) => model.SourceID + "/" + model.ID + "/" + database;

    private static SyncDumpOptions Decode(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        // Empty or unreadable JSON gives null, which the callers here treat as no record.
        try { return JsonConvert.DeserializeObject<SyncDumpOptions>(json); } catch { return null; }
    }

    /// <summary>
    /// Builds a new instance on every read; a missing or unreadable shared record yields default
    /// options.
    /// </summary>
    public static SyncDumpOptions EveryDatabase => Decode(AppDelegate.AppSetting.SyncDumpOptionsAll) ?? new SyncDumpOptions();

    /// <summary>The options recorded for one database, and whether that is its own record rather than the every-database one.</summary>
    public static (SyncDumpOptions Options, bool IsOwn) OptionsFor(Connection model, string database)
    {
        if (AppDelegate.AppSetting.SyncDumpOptions.TryGetValue(Id(model, database), out var json))
        {
            var own = Decode(json);
            // A stored but unreadable entry falls through to the shared options and reports IsOwn
            // as false.
            if (own is not null) return (own, true);
        }
        return (EveryDatabase, false);
    }

    public static void Save(SyncDumpOptions options, Connection model, string database, bool isOwn)
    {
        var setting = AppDelegate.AppSetting;
        var id = Id(model, database);
        if (isOwn)
        {
            setting.SyncDumpOptions[id] = JsonConvert.SerializeObject(options);
        }
        else
        {
            setting.SyncDumpOptions.Remove(id);
            // Saving as shared drops this database's own record so it follows the shared one
            // again; options equal to a fresh SyncDumpOptions are stored as an empty string, which
            // Decode reads back as null.
            setting.SyncDumpOptionsAll = options == new SyncDumpOptions() ? "" : JsonConvert.SerializeObject(options);
        }
        setting.Save();
    }
}
