namespace synchronizer.Domain.Entity
{
    public static class AttachmentMappingMode
    {
        public const int JiraToTfs = (int)SynchronizationDirection.JiraToTfs;
    }

    public static class AttachmentMappingModes
    {
        public const int None = (int)SynchronizationDirection.Unknown;
        public const int TfsToJiraAttachments = (int)SynchronizationDirection.TfsToJira;
    }
}
