/*
 * Persisted store for the single PushNotificationData record: Key supplies the fixed string
 * "PushNotificationData", and PushNotificationData exposes the base class's NewObject through its
 * interface.
 */
using Cytebex.Shared.Data;
using Cytebex.Shared.PushNotificationService.Data;

namespace Cytebex.Shared.PushNotificationService.Data
{
    public class PushNotificationDAO : Cytebex.Shared.Data.Properties<PushNotificationData>, IPushNotificationDAO
    {
        public override string Key
        {
            get { return "PushNotificationData"; }
        }

        /// <summary>
        /// Callers change the returned object's fields directly and then call Save or SaveAsync on
        /// this DAO.
        /// </summary>
        public IPushNotificationData PushNotificationData
        {
            get { return NewObject; }
        }
    }
}
