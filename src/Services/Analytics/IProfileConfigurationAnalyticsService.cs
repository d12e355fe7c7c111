/*
 * Declares analytics for the profile wizard, its timed steps by id, and manual profile create or
 * edit.
 */
using System;

namespace synchronizer.Services.Analytics {
	public interface IProfileConfigurationAnalyticsService {
		void WizardStarted();
		void StepFinished(string stepId, TimeSpan duration);
		void WizardFinished();
		void ManualProfileCreate();
		void ManualProfileEdit();
	}
}
