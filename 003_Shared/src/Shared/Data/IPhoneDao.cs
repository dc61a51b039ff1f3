/*
 * Holds current and previous phone data; CDNService reads CurrentPhoneData.Locale to choose a URL
 * region.
 */
using Cytebex.Core.Data;

namespace Cytebex.Shared.Data
{
    public interface IPhoneDAO: IPersistentDAO
    {
        IPhoneData PreviousPhoneData { get; }
        IPhoneData CurrentPhoneData { get; }
        bool PhoneDataChanged(IPhoneData phoneDataToCompare = null, IPhoneData previousPhoneData = null);
        void UpdatePhoneData(IPhoneData phoneDataToUpdate = null);
    }
}
