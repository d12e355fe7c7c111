/*
 * Integer attachment mapping modes, each equal to the matching SynchronizationDirection value cast
 * to int.
 */
namespace synchronizer.Domain.Entity
{
    public static class AttachmentMappingMode
    {
        public const int None = (int)SynchronizationDirection.Unknown;
        public const int JiraToTfs = (int)SynchronizationDirection.JiraToTfs;
        public const int TfsToJira = (int)SynchronizationDirection.TfsToJira;
    }
}
