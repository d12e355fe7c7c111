namespace synchronizer.Services
{
    #region using

    using global::synchronizer.Domain.Entity;
    using global::synchronizer.Models;

    #endregion

    public interface ILicenseService
    {
        /// <summary>
        /// Checks for a valid and non cached Atlassian Add-on license for the given Jira url.
        /// </summary>
        /// <param name="profile">
        ///     The sync profile.
        /// </param>
        /// <returns>
        /// The <see cref="License"/>.
        /// </returns>
        License GetLicense(SyncProfile profile);
    }
}
