/*
 * Enums for initial synchronization mode and status, plus combinable save flags.
 */
using System;

namespace synchronizer.Services
{
	public enum InitialSynchronizationMode
	{
		Default,
		ResyncUpdate,
		ResyncCreate
	}

	public enum InitialSynchronizationStatus
	{
		NeverStarted = 0,

		/// <summary>
		/// Declared before RunningCreatePhase but numbered 2, so numeric order differs from
		/// declaration order.
		/// </summary>
		RunningRemovePhase = 2,

		RunningCreatePhase = 1,
		StoppedDone = 8,
		StoppedManual = 9,
		StoppedErrorsLimit = 10,
		StoppedEvaluationLimit = 11,
		StoppedLicenseInvalid = 12,
	}

	[Flags]
	public enum SaveSynchronizationFlags
	{
		/// <summary>
		/// Powers of two, so SaveSynchronization | SaveError equals 3.
		/// </summary>
		SaveSynchronization = 1,
		SaveError = 2
	}
}
