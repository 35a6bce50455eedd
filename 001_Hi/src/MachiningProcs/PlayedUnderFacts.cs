using System.Collections.Generic;

namespace Hi.MachiningProcs;

/// <summary>
/// The distributed form of the played-under evidence.
/// </summary>
public sealed record PlayedUnderFacts(
	int StepCount,
	PlayedUnderRanges Ranges,
	bool UnderReview,
	bool HasSpindleCapability,
	string? SpindleCapabilityName,
	string? SpindleCapabilityFileName,
	IReadOnlyList<int> ToolsWhoseStressRatioWasNeverEvaluated,
	bool AnyPhysicsResult);
