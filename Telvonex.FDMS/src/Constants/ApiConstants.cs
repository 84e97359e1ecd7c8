/*
 * Holds the fixed strings used to talk to the fiscal service: an SDK version string, names for a
 * public and an authenticated HTTP client, route templates and custom header names.
 */
namespace Telvonex.FDMS.Constants;

internal static class ApiConstants
{
    public const string SdkVersion = "3.0";
    public const string PublicClientName = "PublicZimraClient";
    public const string AuthenticatedClientName = "AuthenticatedZimraClient";

    /// <summary>
    /// Relative route templates; {deviceID} must be replaced with the device identifier before use.
    /// GetServerCertificate is the only one without that placeholder, and segment casing differs
    /// between routes, so keep it as written.
    /// </summary>
    public static class Endpoints
    {
        public const string VerifyTaxpayerInformation = "Public/v1/{deviceID}/VerifyTaxpayerInformation";
        public const string RegisterDevice = "Public/v1/{deviceID}/RegisterDevice";
        public const string GetServerCertificate = "Public/v1/GetServerCertificate";
        public const string IssueCertificate = "Device/v1/{deviceID}/IssueCertificate";
        public const string GetConfig = "Device/v1/{deviceID}/GetConfig";
        public const string GetStatus = "Device/v1/{deviceID}/GetStatus";
        public const string OpenDay = "Device/v1/{deviceID}/OpenDay";
        public const string CloseDay = "Device/v1/{deviceID}/CloseDay";
        public const string SubmitReceipt = "Device/v1/{deviceID}/SubmitReceipt";
        public const string Ping = "Device/v1/{deviceID}/ping";
        public const string SubmitFile = "Device/v1/{deviceID}/SubmitFile";
        public const string GetFileStatus = "Device/v1/{deviceID}/getFileStatus";
        public const string GetUsersList = "Device/v1/{deviceID}/getUsersList";
        public const string Login = "Device/v1/{deviceID}/login";
        public const string CreateUserBegin = "Device/v1/{deviceID}/createUserBegin";
        public const string CreateUserConfirm = "Device/v1/{deviceID}/createUserConfirm";
    }

    /// <summary>
    /// Names of request headers; the two X- names carry the SDK and API version values.
    /// </summary>
    public static class Headers
    {
        public const string DeviceModelName = "DeviceModelName";
        public const string DeviceModelVersion = "DeviceModelVersion";
        public const string XSdkVersion = "X-SDK-Version";
        public const string XApiVersion = "X-API-Version";
    }
}
