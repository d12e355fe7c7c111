/*
 * Reads pushes, commits, repositories and branches of a TFS Git repository described by a
 * TfsRepository. Pushes can be limited by an optional date window and a count.
 */
using System;
using System.Collections.Generic;
using synchronizer.Domain.scan;
using synchronizer.Models.Git;

namespace synchronizer.Services
{
    public interface ITfsGitClient
    {
        /// <summary>
        /// Both dates are nullable to leave a window open-ended, and pushesLimit defaults to
        /// Int32.MaxValue, which leaves the count effectively unbounded.
        /// </summary>
        IEnumerable<Push> FetchPushesList(TfsRepository tfsRepository, DateTime? newerThan, DateTime? olderThan, int pushesLimit = Int32.MaxValue);
        IEnumerable<Commit> FetchPushCommits(TfsRepository tfsRepository, string pushId);
        Commit FetchCommitDetails(TfsRepository tfsRepository, string commitId);
        /// <summary>
        /// Commit details can be fetched by id string or from an existing Commit object.
        /// </summary>
        Commit FetchCommitDetails(TfsRepository tfsRepository, Commit commit);
        IEnumerable<Repository> FetchRepositories(TfsRepository tfsRepository);
        IEnumerable<Branch> FetchBranchList(TfsRepository tfsRepository);
    }
}
