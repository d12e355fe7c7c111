/*
 * Scans TFS Git commits from a date boundary and returns a TfsGitScanResult. One method scans up
 * from newerThan; the other scans down from olderThan with an optional lower bound.
 */
using System;
using synchronizer.Domain.scan;

namespace synchronizer.Services
{
    public interface ITfsGitScanningService
    {
        TfsGitScanningService.TfsGitScanResult ScanCommitsUpFromDate(TfsRepository tfsRepository, DateTime newerThan);
        TfsGitScanningService.TfsGitScanResult ScanCommitsDownFromDate(TfsRepository tfsRepository, DateTime olderThan, DateTime? newerThan);
    }
}
