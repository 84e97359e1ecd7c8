namespace Telvonex.FDMS.Contracts.Models;

/// <summary>
/// Represents the options for the ZIMRA API.
/// </summary>
public class ZimraApiOptions
{
	/// <summary>
	/// The section name for the ZIMRA API options in the configuration.
	/// </summary>
	public const string SectionName = "TelvonexZimraFDMS";

	/// <summary>
	/// Gets or sets the base URL for the ZIMRA API.
	/// </summary>
	public string BaseUrl { get; set; } = "https://fdmsapitest.zimra.co.zw";

	/// <summary>
	/// Gets or sets the device model name.
	/// </summary>
	public required string DeviceModelName { get; set; }

	/// <summary>
	/// Gets or sets the device model version number.
	/// </summary>
	public required string DeviceModelVersionNo { get; set; }

	/// <summary>
	/// Only a thumbprint is held here, unlike DeviceConfiguration, which carries the loaded
	/// certificate itself.
	/// </summary>
	public required string ClientCertificateThumbprint { get; set; }
}
