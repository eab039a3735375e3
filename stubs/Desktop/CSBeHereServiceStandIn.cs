// Stand-in for the CS BeHere service (the host that commands the door controllers), which is not
// served here: the service contract in-process, chosen by the client's appSettings entry
// CSBeHereServices = "inprocess:CSBeHereServiceStandIn.InProcessService, Stubs.Desktop".
// No controller is connected, every licence call refuses, and the add-in file names come from the
// appSettings key CSBeHereStandInAddins (separated by ';').
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using CSBeHereSrvAccess;

namespace CSBeHereServiceStandIn
{
    public class InProcessService : ICSBehereSrvConnection
    {
        private static InvalidOperationException NoController() => new InvalidOperationException("Řadič není připojen.");
        private static InvalidOperationException NoLicence() => new InvalidOperationException("Licence není k dispozici.");

        public void Subscribe() { }

        public void KickAll() { }

        public string[] GetAddins() => (ConfigurationManager.AppSettings["CSBeHereStandInAddins"] ?? "")
            .Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

        public void RefreshLicence() => throw NoLicence();

        public DateTime? LicenseValidTo() => null;

        public void SetLicenceProperties(string customerExternalID, string customerNote) => throw NoLicence();

        public Tuple<string, string> GetLicenceProperties() => throw NoLicence();

        public Task<ControllerInfo[]> GetConnectedControllersAsync() => Task.FromResult(new ControllerInfo[0]);

        public Task<bool> UploadOfflineAuthorizationAsync(int controllerid, bool onlyIfDifferent) => Task.FromException<bool>(NoController());

        public Task DownloadAuthLogsFromDeviceAsync(int controllerid) => Task.FromException(NoController());

        public Task OpenDoorAsync(int controllerid, int milliseconds) => Task.FromException(NoController());
    }
}
