/*
 * Holds one authentication record as plain settable properties that fulfil the IAuthentication
 * contract, with no logic or validation of its own.
 */
using System;
using AuthenticationDeviceLib;

namespace ImportExportLib
{
    public class AuthDTO : IAuthentication
    {
        public string PersonID { get; set; }
        public int AuthenticationID { get; set; }
        public DateTime Time { get; set; }
        public bool IsEntry { get; set; }
        public string GatewayID { get; set; }
        public string PersonType { get; set; }
        /// <summary>
        /// This is the only nullable value-type property, so a record can leave the device ID
        /// unset.
        /// </summary>
        public int? AuthentDeviceID { get; set; }
    }
}
