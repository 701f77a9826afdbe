// Plain stand-in for the maker's crash-report client (Mindscape.Elrolix4Net ElrolixClient and
// ElrolixSettings), which is not fetched: only the members the agent calls. It sends nothing; each
// report is written to standard error.
using System.Collections;

namespace Mindscape.Elrolix4Net
{
    public class ElrolixSettings
    {
        public string ApiKey { get; set; }
    }

    public class ElrolixClient
    {
        private readonly ElrolixSettings _settings;

        public ElrolixClient(ElrolixSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Writes the exception, its tags and custom data to standard error on a worker thread and
        /// returns at once.
        /// </summary>
        public Task SendInBackground(Exception exception, IList<string> tags, IDictionary userCustomData)
        {
            return Task.Run(() => Console.Error.WriteLine(
                "Crash report (not sent): " + exception
                + (tags == null || tags.Count == 0 ? string.Empty : " tags: " + string.Join(",", tags))
                + (userCustomData == null || userCustomData.Count == 0 ? string.Empty : " custom data entries: " + userCustomData.Count)));
        }
    }
}
