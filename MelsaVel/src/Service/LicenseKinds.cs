namespace MelsaVel.Source.Service
{
    /// <summary>Where a licence (and its key file and policy) is kept: the user's data folder, or the folder all users share.</summary>
    public enum LicenseLocation
    {
        User,
        Shared,
    }

    /// <summary>How an activation attempt ended.</summary>
    public enum LicenseActivationKind
    {
        Success,
        /// <summary>The licence server could not be reached.</summary>
        Network,
        /// <summary>The server answered with an error it gave no reason for.</summary>
        Failed,
        OutOfSeats,
        /// <summary>This build came out after the licence's updates ended.</summary>
        Expired,
        InvalidKey,
        BuildRemoved,
        /// <summary>The licence could not be written where it belongs.</summary>
        CannotSave,
        /// <summary>Another activation changed the licence while this one waited for its answer.</summary>
        Superseded,
    }

    public enum LicenseKeyFileStateKind
    {
        Key,
        Removed,
        Unreadable,
    }

    /// <summary>Features a licence policy can switch off.</summary>
    public enum LicenseFeature
    {
        Mcp,
        AIChat,
        CrashReport,
        History,
        ScheduledBackup,
    }
}
