/*
 * Persisted store of EHD usage permissions, with bulk add, delete-all, and queries returning all
 * entries or only enabled ones.
 */
using Cytebex.Core.Data;
using System.Collections.Generic;
namespace Cytebex.Shared.Data
{
    public interface IEHDUsageDAO : IPersistentDAO
    {
        void DeleteAll();
        IEnumerable<EhdUsageData> GetAllEHDUsagePermissions();
        IEnumerable<EhdUsageData> GetAllEnabledEHDUsagePermissions();
        IEnumerable<EhdUsageData> AddAll(IEnumerable<EhdUsageData> list);
    }
}
