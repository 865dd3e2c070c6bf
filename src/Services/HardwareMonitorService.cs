using System.Text.Json;
using pc2.Localization;
using pc2.Models;

namespace pc2.Services
{
    public enum MetricKind { Percent, Temperature }

    /// <summary>
    /// Failed is the first member and so the default value.
    /// </summary>
    public enum UpdateCheckStatus { Failed, UpToDate, Available, Required }
}
