namespace synchronizer.Domain.Entity
{
    public static class SynchronizerDirection
    {
        public const int None = (int)SynchronizationDirection.Unknown;
    }
}
