// Stand-in for Mindscape.Raygun4Net, the client of the Raygun crash-reporting service, which
// cannot be reached from here. Send writes the report it would send as one text file in the
// "crash-reports" folder beside the program.
using System;
using System.Collections;
using System.IO;
using System.Text;
using Mindscape.Raygun4Net.Messages;

namespace Mindscape.Raygun4Net.Messages
{
    public class RaygunIdentifierMessage
    {
        public RaygunIdentifierMessage(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; set; }
        public bool IsAnonymous { get; set; }
        public string FullName { get; set; }
        public string UUID { get; set; }
    }
}

namespace Mindscape.Raygun4Net
{
    public class RaygunClient
    {
        private readonly string _apiKey;

        public RaygunClient(string apiKey)
        {
            _apiKey = apiKey;
        }

        public string ApplicationVersion { get; set; }
        public RaygunIdentifierMessage UserInfo { get; set; }

        public void Send(Exception exception, IList tags, IDictionary userCustomData)
        {
            var report = new StringBuilder();
            report.AppendLine("Time: " + DateTime.UtcNow.ToString("o"));
            report.AppendLine("API key: " + _apiKey);
            report.AppendLine("Application version: " + ApplicationVersion);
            if (UserInfo != null)
                report.AppendLine(String.Format("User: {0} ({1}), anonymous: {2}, UUID: {3}", UserInfo.Identifier, UserInfo.FullName, UserInfo.IsAnonymous, UserInfo.UUID));
            if (tags != null)
                foreach (var tag in tags)
                    report.AppendLine("Tag: " + tag);
            if (userCustomData != null)
                foreach (DictionaryEntry entry in userCustomData)
                    report.AppendLine(String.Format("{0}: {1}", entry.Key, entry.Value));
            report.AppendLine("Exception: " + exception);

            string folder = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash-reports")).FullName;
            File.WriteAllText(Path.Combine(folder, String.Format("{0:yyyyMMdd-HHmmss-fff}-{1:N}.txt", DateTime.UtcNow, Guid.NewGuid())), report.ToString());
        }
    }
}
