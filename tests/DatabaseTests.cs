/*
 * Saves a profile with a value-mapped field mapping, a filter and an error through
 * ISyncProfileService, reads it back by Guid with its child collections, deletes it, and checks
 * through a context from GetContext that no child row remains. It then checks that disposing a
 * context closes a connection opened on it.
 */
using System.Data;
using System.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void SavesAProfileWithItsChildrenAndDeletingItDeletesThem()
        {
            var profiles = TestEnvironment.Resolve<ISyncProfileService>();
            var profile = TestEnvironment.NewProfile("database");
            var mapping = new FieldMapping { JiraField = "priority", TfsField = "Microsoft.VSTS.Common.Priority", MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP };
            mapping.ValueMappings.Add(new ValueMapping { JiraValue = "High", TfsValue = "1" });
            profile.FieldMappings.Add(mapping);
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Jira, FieldId = "summary", FieldName = "Summary", FieldValue = "x" });
            profile.SynchronizationErrors.Add(new SynchronizationError { JiraIssueKey = "TJ-1", ErrorSummary = "failed" });
            profiles.Add(profile);

            // Single() on each nested collection requires Get to load the mappings, their value
            // mappings, the filters and the errors together with the profile.
            var stored = profiles.Get(profile.Guid);
            Assert.Equal("High", stored.FieldMappings.Single().ValueMappings.Single().JiraValue);
            Assert.Equal("summary", stored.SynchronizationFilters.Single().FieldId);
            Assert.Equal("TJ-1", stored.SynchronizationErrors.Single().JiraIssueKey);

            profiles.Delete(stored);

            using (var context = profiles.GetContext())
            {
                Assert.Null(context.Profiles.Find(profile.Guid));
                Assert.False(context.FieldMappings.Any(m => m.FieldMappingId == mapping.FieldMappingId));
                // Value mappings and errors are matched by their values, as the test holds no id
                // for them.
                Assert.False(context.ValueMappings.Any(v => v.JiraValue == "High" && v.TfsValue == "1"));
                Assert.False(context.SynchronizationErrors.Any(e => e.JiraIssueKey == "TJ-1" && e.ErrorSummary == "failed"));
            }

            var disposed = profiles.GetContext();
            // The connection is taken before Dispose so its State can still be read afterwards.
            var connection = disposed.Database.Connection;
            connection.Open();
            disposed.Dispose();
            Assert.Equal(ConnectionState.Closed, connection.State);
        }
    }
}
