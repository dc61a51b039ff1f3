/*
 * A single usage permission: its type, display name, disclosure URL and grant state.
 */
namespace Cytebex.Shared.Data
{
    public interface IEhdUsageData
    {
        string Type { get; set; }

        string DisplayName { get; set; }

        string DisclosureUrl { get; set; }

        bool IsGranted { get; set; }
    }
}
