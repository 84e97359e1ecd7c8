/*
 * Holds the active ERP provider selection and optional API URL and key pairs for two providers.
 */
namespace CalvoRia.SharedKernel.Configuration;

public class ErpSettings
{
    public ActiveErpProvider ActiveProvider { get; set; }

    public string? DalrofenApiUrl { get; set; }

    public string? DalrofenApiKey { get; set; }

    public string? SageApiUrl { get; set; }

    public string? SageApiKey { get; set; }
}
