/*
 * Keeps the EHD usage permissions as a list under the key "EHDUsageData". Each method holds
 * lock(this), the same lock the base uses while loading. None of these methods call Save, so
 * changes stay in memory until Save is called.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cytebex.Shared.Data;

public class EHDUsageDAO : Properties<List<EhdUsageData>>, IEHDUsageDAO
{
    public override string Key => "EHDUsageData"; 

    public void DeleteAll()
    {
        lock (this) NewObject.Clear();
    }

    public IEnumerable<EhdUsageData> GetAllEHDUsagePermissions()
    {
        // Returns a copy, so callers can enumerate it while another thread changes the stored
        // list.
        lock (this) return NewObject.ToList();
    }

    public IEnumerable<EhdUsageData> GetAllEnabledEHDUsagePermissions()
    {
        lock (this) return NewObject.FindAll(entry => entry.IsGranted.Equals(true));
    }

    /// <summary>
    /// AddRange does not remove duplicates. The method returns the argument, not the stored list.
    /// </summary>
    public IEnumerable<EhdUsageData> AddAll(IEnumerable<EhdUsageData> list)
    {
        lock (this)
        {
            NewObject.AddRange(list);
            return list;
        } 
    }
}
