/*
 * Aggregate of cloud configuration; applying an environment replaces only Content and leaves every
 * other section untouched.
 */
namespace Cytebex.Shared.Data
{
    public interface ICloudData
    {
        AppConfigData AppConfig { get; set; }
        AzureConfigData AzureConfig { get; set; }
        BluetoothConfig BluetoothConfig { get; set; }
        CompatibilityUtil Compatibility { get; set; }
        Content Content { get; set; }
        EhdConfigData EhdConfig { get; set;  }
    }
}
