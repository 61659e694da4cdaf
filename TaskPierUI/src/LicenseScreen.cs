/*
 * Supplies the license screen's fixed texts and builds the adapter that connects the shared
 * license panel to the service. CreateAdapter passes the HTTP client, a base-URL callback and a
 * fresh options object from Options.
 */
using SOLMEVIO.Tools.LicensingUI;

namespace TaskPier_UI;

/// <summary>
/// The license screen's texts and the adapter that connects the shared LicensePanel to the TaskPier service.
/// </summary>
internal static class LicenseScreen
{
    /// <summary>
    /// Kept as a constant so Options can reuse the same text on every call.
    /// </summary>
    internal const string Disclosure =
        "What TaskPier sends off this computer: (1) to the SOLMEVIO licensing server, when you start a trial, activate a key, " +
        "or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and " +
        "activation; SOLMEVIO may also use it to send you news and offers about TaskPier, and you can unsubscribe at any " +
        "time), a hashed machine id, the product name and version. (2) Alerts go only where you send them: your own mail server and the Teams, Slack or webhook addresses you enter. Your servers, jobs, run history and settings stay on this computer; nothing " +
        "about them is sent to SOLMEVIO.";

    internal static LicenseScreenOptions Options() => new()
    {
        MachineNote = "A license covers the computer that runs the TaskPier service. " +
                      "It is bound to the first computer that activates it.",
        OfflineNote = "No internet on the computer that runs the service? Download a license " +
                      "file from your account on the SOLMEVIO website, then import it here.",
        Disclosure = Disclosure,
    };

    /// <summary>
    /// The base URL is passed as a function rather than a string, so its value is read whenever the
    /// adapter calls it, not fixed at creation.
    /// </summary>
    internal static ServiceLicenseAdapter CreateAdapter(HttpClient http, Func<string> serviceBaseUrl)
        => new(http, serviceBaseUrl, Options());
}
