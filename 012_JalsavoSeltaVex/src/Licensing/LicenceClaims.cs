namespace Jalsavo.SeltaVex.Licensing
{
    /// <summary>
    /// Contains the claims for JALSAVOs licences.
    /// </summary>
    public static class LicenceClaims
    {
        /// <summary>
        /// Contains the token version used to verify token and determine claims structure.
        /// </summary>
        public const string TokenVersion = nameof(TokenVersion);

        /// <summary>
        /// Contains the legacy token version for backwards compatibility with tokens generated before the name change.
        /// </summary>
        public const string TokenVersionLegacy = "Token_Version";

        /// <summary>
        /// Contains the token type to determine treatment of token.
        /// </summary>
        public const string TokenType = nameof(TokenType);

        /// <summary>
        /// Contains the unique identifier for the token.
        /// </summary>
        public const string TokenIdentifier = nameof(TokenIdentifier);

        /// <summary>
        /// Contains the unique identifier for the module corresponding to the token.
        /// </summary>
        public const string ModuleId = "ModuleID";

        /// <summary>
        /// Contains the hex representation of the unique id.
        /// </summary>
        public const string ModuleValue = nameof(ModuleValue);

        /// <summary>
        /// Contains the name of the module corresponding to the token.
        /// </summary>
        public const string ModuleName = "Module_Name";

        /// <summary>
        /// Contains the identifier of the feature corresponding to the token.
        /// </summary>
        public const string FeatureId = "FeatureID";

        /// <summary>
        /// Contains a flag as to whether the token is only valid on set devices or applies to all devices.
        /// </summary>
        public const string IsDeviceLocked = nameof(IsDeviceLocked);

        /// <summary>
        /// Contains a list of device identifiers this token is valid on. Only used where <see cref="IsDeviceLocked"/> is set to true.
        /// </summary>
        public const string DeviceId = "DeviceID";

        /// <summary>
        /// Contains a list of device serial numbers this token is valid on. Only used where <see cref="IsDeviceLocked"/> is set to true.
        /// </summary>
        public const string DeviceSerial = "DeviceSn";

        /// <summary>
        /// Contains a list of host computer identifiers this token is valid on. Only used where <see cref="IsDeviceLocked"/> is set to true.
        /// </summary>
        public const string HostId = "HostID";

        /// <summary>
        /// Contains the name of the company the token is licensed to (normally the end user company).
        /// </summary>
        public const string LicenseeCompany = nameof(LicenseeCompany);

        /// <summary>
        /// Contains the name of the user this token is licensed to (normally contact name at end user to whom the token is issued).
        /// </summary>
        public const string LicenseeUser = nameof(LicenseeUser);

        /// <summary>
        /// Contains the name of the company issuing the licence which the licence is licensed to.
        /// </summary>
        public const string LicensorCompany = nameof(LicensorCompany);

        /// <summary>
        /// Contains the name of the user issuing the licence which the licence is licensed to.
        /// </summary>
        public const string LicensorUser = nameof(LicensorUser);

        /// <summary>
        /// Contains the value determining the token to be a module licence type.
        /// </summary>
        public const string TokenTypeModule = "Module Licence";

        /// <summary>
        /// Contains the value determining the token to be a feature unlock type.
        /// </summary>
        public const string TokenTypeFeature = "Feature";

        /// <summary>
        /// The current token version this library can interpret.
        /// </summary>
        public const int CurrentTokenVersion = 1;
    }
}
