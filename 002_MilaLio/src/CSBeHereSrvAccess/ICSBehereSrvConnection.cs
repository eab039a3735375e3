using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace CSBeHereSrvAccess
{
    /// <summary>
    /// The calls of the CS BeHere service, which commands the door controllers.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ICSBehereSrvCallback))]
    public interface ICSBehereSrvConnection
    {
        /// <summary>
        /// The client asks for the callbacks.
        /// </summary>
        [OperationContract]
        void Subscribe();

        [OperationContract]
        string[] GetAddins();

        /// <summary>
        /// Disconnects every controller.
        /// </summary>
        [OperationContract]
        void KickAll();

        [OperationContract]
        void RefreshLicence();

        [OperationContract]
        DateTime? LicenseValidTo();

        [OperationContract]
        void SetLicenceProperties(string customerExternalID, string customerNote);

        [OperationContract]
        Tuple<string, string> GetLicenceProperties();

        [OperationContract]
        Task<ControllerInfo[]> GetConnectedControllersAsync();

        /// <summary>
        /// True when the data were uploaded, false when the unit already had them.
        /// </summary>
        [OperationContract]
        Task<bool> UploadOfflineAuthorizationAsync(int controllerid, bool onlyIfDifferent);

        [OperationContract]
        Task DownloadAuthLogsFromDeviceAsync(int controllerid);

        /// <summary>
        /// Unlocks the controller's door for the milliseconds.
        /// </summary>
        [OperationContract]
        Task OpenDoorAsync(int controllerid, int milliseconds);
    }

    /// <summary>
    /// What the service tells its clients: the ids of the new rows, or a message.
    /// </summary>
    public interface ICSBehereSrvCallback
    {
        [OperationContract(IsOneWay = true)]
        void Authentication(int authenticationid);

        [OperationContract(IsOneWay = true)]
        void Signal(int signalid);

        [OperationContract(IsOneWay = true)]
        void DoorOpening(int dooropeningid);

        [OperationContract(IsOneWay = true)]
        void Other(string msg);

        [OperationContract(IsOneWay = true)]
        void UpdateState();
    }

    public enum ArduinoSdState
    {
        OK,
        NoUSD
    }

    public class ControllerInfo
    {
        public string name { get; set; }
        /// <summary>
        /// Null when the unit is not reachable.
        /// </summary>
        public string ip { get; set; }
        public ArduinoSdState sdstate { get; set; }
        public byte[] serialnr { get; set; }
    }

    public enum ClientStatEnum
    {
        NotStarted,
        SomeStartedOrMissing,
        AllStarted
    }

    public class AuthenticationEventArgs : EventArgs
    {
        public string ServerID { get; set; }
        public int AuthenticationID { get; set; }
    }

    public class SignalEventArgs : EventArgs
    {
        public string ServerID { get; set; }
        public int SignalID { get; set; }
    }

    public class DoorOpeningEventArgs : EventArgs
    {
        public string ServerID { get; set; }
        public int dooropeningid { get; set; }
    }

    public class OtherEventArgs : EventArgs
    {
        public string ServerID { get; set; }
        public string Msg { get; set; }
    }
}
