/*
 * Wraps one reply from the notification endpoint: a success flag, a reason string, a namespace and
 * an optional notification, with the reason mapped to an enum.
 */
namespace AemCompanionCommon
{
    public class AemNotificationResponse
    {
        public enum AemNotificationResponseReason { Timeout, Unknown, None };
        public bool Success { get; set; }
        public string Reason { get; set; }
        public string Namespace { get; set; }
        public AemNotification Notification { get; set; }

        public AemNotificationResponseReason GetReason()
        {
            AemNotificationResponseReason reason = AemNotificationResponseReason.None;
            // Only the exact lowercase text "timeout" maps to Timeout; a null or empty reason
            // gives None, and any other text gives Unknown.
            if (Reason == "timeout")
            {
                reason = AemNotificationResponseReason.Timeout;
            }
            else if (!string.IsNullOrEmpty(Reason))
            {
                reason = AemNotificationResponseReason.Unknown;
            }

            return reason;
        }

        public override string ToString()
        {
            if(Notification != null)
            {
                return Notification.ToString();
            }

            return base.ToString();
        }
    }
}
