using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using TelraTor.Handkasse.Backoffice.Dialogs;
using Microsoft.Win32;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Kinds of feedback the user can file from the application.
/// </summary>
internal enum FeedbackKind
{
    /// <summary>
    /// Order matters if these values are ever stored or sent as integers.
    /// </summary>
    BugReport,
    FeatureRequest,
    GeneralFeedback,
}
