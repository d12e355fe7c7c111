/*
 * Sends profile configuration analytics for wizard start and finish, each finished wizard step,
 * and manual profile creation or editing, all under the profile configuration category. Unity
 * injects the client through a property, so it must be set before use.
 */
using Unity;
using System;

namespace synchronizer.Services.Analytics
{
    public class ProfileConfigurationAnalyticsService : IProfileConfigurationAnalyticsService
    {
        private const string MessageStarted = "profile wizard started";
        private const string MessageStep = "profile wizard step";
        private const string MessageFinished = "profile wizard finished";
        private const string MessageManualProfileCreate = "manual profile configuration : create";
        private const string MessageManualProfileEdit = "manual profile configuration : edit";

        [Dependency]
        public IGoogleAnalyticsClient AnalyticsClient { get; set; }

        public void WizardStarted()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, MessageStarted);
        }

        public void StepFinished(string stepId, TimeSpan duration)
        {
            // Each step is sent twice under the same action, e.g. stepId "mappings" gives "profile
            // wizard step : mappings": once as a plain event and once as a timing that carries the
            // step duration.
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{MessageStep} : {stepId}");
            AnalyticsClient.SendTimingEvent(AnalyticsEventCategory.ProfileConfiguration, $"{MessageStep} : {stepId}", duration);
        }
        
        public void WizardFinished()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, MessageFinished);
        }

        public void ManualProfileCreate()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, MessageManualProfileCreate);
        }
        
        public void ManualProfileEdit()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, MessageManualProfileEdit);
        }
    }
}
