namespace GardeNo.Transfer.EventsAndExceptions
{
    /// <summary>
    /// Settings shared by the notification transfer objects.
    /// </summary>
    public static class NotificationSettings
    {
        /// <summary>
        /// Separates the recipients of a list written as one string; NotificationsTO splits on ';'.
        /// </summary>
        public const string RECEIPIENT_LIST_SEPARATOR = ";";
    }
}
