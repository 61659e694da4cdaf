namespace TaskPier.Shared;

/// <summary>
/// Licensing constants: the product key, the server-count feature and the trial length.
/// The service is the ONE place that turns a plan into a number a caller compares against,
/// and ServerPlanInfo is how it says so — the UI and the CLI ask, they never count.
/// </summary>
public static class LicenseInfo
{
    /// <summary>ProductKey this product activates against.</summary>
    public const string ProductKey = "TaskPier";
    /// <summary>How a license presents itself anywhere a person reads it (the CLI header,
    /// the admin footer). The ProductKey above is the lookup; this is the name.</summary>
    public const string DisplayName = "TaskPier";
    public const string PurchaseUrl = "https://www.maker.example/taskpier";
    public const string PrivacyUrl = "https://www.maker.example/privacy";
    public const string SupportUrl = "https://support.maker.example";
    /// <summary>
    /// A trial lasts seven days.
    /// </summary>
    public const int TrialDays = 7;
    /// <summary>
    /// Name of the license feature that carries the server cap read into MaxServers.
    /// </summary>
    public const string MaxServersFeature = "maxServers";
}
