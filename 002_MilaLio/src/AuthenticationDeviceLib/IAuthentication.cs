using System;

namespace AuthenticationDeviceLib
{
    /// <summary>
    /// An authentication as a device or an import gives it.
    /// </summary>
    public interface IAuthentication
    {
        string PersonID { get; }
        int AuthenticationID { get; }
        DateTime Time { get; }
        bool IsEntry { get; }
        string GatewayID { get; }
        string PersonType { get; }
        int? AuthentDeviceID { get; }
    }
}
