/*
 * Holds compile-time default values for log file duration, batch size, upload trigger and delay,
 * IoT hub response timeout, log storage and upload size limits, refresh thresholds and blanking
 * periods. The class has only constants, so other code reads them as AzureConfig fields without
 * creating an instance.
 */
using Android.Content;
using Newtonsoft.Json;

namespace Cytebex.Platform.Data
{
    public class AzureConfig
    {
        public const int DefaultLogFileDuration = 60;
        public const int DefaultMaxBatchSize = 10000;
        public const bool DefaultPNUploadTrigger = true;
        public const int DefaultUploadDelay = 65;
        public const int DefaultIoTHubResponseTimeout = 30;
        public const int DefaultMaxLogStorageInMB = 100;
        public const int DefaultMaxLogFileUploadSizeInMB = 10;
        public const int DefaultRefreshPIRThreshold = 90;
        public const int DefaultRefreshRelationshipThreshold = 90;
        public const int DefaultCertificateRefreshBlankingPeriod = 15;
        public const int DefaultReprovisioningBlankingPeriod = 15;
        public const int DefaultInAppUpdateAlertBlankingPeriod = 1440;
    }
}
