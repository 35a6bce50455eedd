namespace Hi.MillingForces.Training;

/// <summary>
/// Texts of the sample-context training path (messages, notes and their format strings).
/// </summary>
internal static class MillingTrainingStrings
{
    /// <summary>
    /// Texts are concatenated or formatted by callers, so keep trailing spaces, separators and
    /// placeholder counts as they are.
    /// </summary>
    public const string NormalizationNoLongerSupported = "Sample normalization is no longer supported by this training path.";
    public const string StepsAndSampleTimeSpansRequired = "The machining steps and the sample time spans are required.";
    /// <summary>
    /// The trailing space lets ModelHadFluteFormNum follow directly, then the number, then
    /// ModelFluteFormNumSuffix.
    /// </summary>
    public const string OnePointToolOnlyPrefix = "Only one-point (single flute form) models are trained here. ";
    public const string ModelHadFluteFormNum = "The model has a flute form number of ";
    public const string ModelFluteFormNumSuffix = ".";
    public const string NoUsableSampleContexts = "No sample bucket has a usable step context.";
    public const string NoPreciseSampleContexts = "No precise sample bucket has a usable step context.";
    /// <summary>
    /// Lowercase fragments like this and the resampling states below are embedded in other
    /// messages, not shown alone.
    /// </summary>
    public const string StrictIndicesAfterDegreeResampling = "strict indices after degree resampling";
    public const string MultiToolWarningTitle = "Spindle direction";
    public const string MultiToolWarningMessage = "A sampled step does not turn the spindle clockwise; its phase may not align with the others.";
    public const string StepMoveOnWorkpieceRequired = "A sampled step has no move on the workpiece coordinate.";
    public const string ResamplingTitle = "Resampling";
    public const string ResamplingContextsFmt = "Resampling {0} sample contexts ...";
    public const string RegroupingTitle = "Regrouping";
    public const string RegroupingRoundFmt = "Regrouping round {0} ...";
    public const string ResamplingWarningTitle = "Resampling warning";
    public const string ResamplingWarningFmt = "Resampling: {0}";
    public const string AllGroupsResampled = "all groups resampled";
    public const string SomeGroupsResampled = "some groups resampled";
    public const string GroupsNotResampled = "groups not resampled";
    public const string NoGroupResampled = "no group resampled";
    public const string ResamplingResultTitle = "Resampling result";
    /// <summary>
    /// Five placeholders, {0} to {4}, plus {5}; {4}{5} follow the closing period with nothing
    /// between, so callers supply any separator.
    /// </summary>
    public const string ResamplingResultFmt = "{0} groups, {1} steps resampled, {2} steps dropped ({3}).{4}{5}";
    public const string NoAvailableSamplesTitle = "No available samples";
    public const string NoAvailableSamplesMessage = "Resampling left no sample to train on.";
    public const string CoefficientTrainingTitle = "Coefficient training";
    public const string FrequencyCoefficientTrainingProgress = "Fitting the cutting force coefficients ...";
    public const string AllSamplesClassifiedInvalidTitle = "No valid samples";
    public const string AllSamplesClassifiedInvalidMessage = "Every sample instance was classified invalid.";
    public const string TrainingCompletedPrefix = "Trained with ";
    /// <summary>
    /// Note lines are joined with a bare newline, not the platform line ending.
    /// </summary>
    public const string NoteLineBreak = "\n";
    public const string EstimatedErrorPrefix = "Estimated error: ";
    public const string UsedSamplesPrefix = "Used samples: ";
    public const string SampleInfoPrefix = ", ";
    public const string PreciseSampleTrainingTitle = "Precise sample training";
    public const string GroupingSampleBuckets = "Grouping the sample buckets ...";
    public const string PreciseSampleFallbackTitle = "Precise sample fallback";
    public const string PreciseSampleFallbackFmt = "Precise samples could not be trained ({0}); training on the merged samples.";
    public const string ExternalGroupingBasicFeedTitle = "External grouping (basic feed)";
    public const string GroupingExternalSamples = "Grouping the external samples ...";
    public const string ExternalGroupingTitle = "External grouping";
    public const string ExternalGroupingValidSamplesFmt = "{0} external samples.";
    public const string ExternalFrequencyPerUnitTitle = "External coefficients";
    public const string GroupingValidSampleInstances = "Grouping the valid sample instances ...";
    public const string ExternalFrequencyNoValidSamplesTitle = "No valid external samples";
    public const string ExternalFrequencyNoValidSamplesMessage = "No external sample instance is valid.";
    public const string ExternalFrequencyGenerationTitle = "External coefficients";
    public const string Generating = "Generating ...";
    public const string ExternalFrequencyFinalResultsTitle = "External coefficients result";
    public const string ExternalFrequencyFinalResultsFmt = "Base fit:{0}{1}";
    public const string ExternalSamplesTrainingStrategy = "precise samples first, then corrected samples";
    public const string ExternalSampleCategorizationTitle = "Sample categorization";
    /// <summary>
    /// Six placeholders in this order: three bucket counts, a state text, then two sample counts.
    /// </summary>
    public const string ExternalSampleCategorizationFmt = "{0} precise buckets, {1} corrected buckets, {2} remaining buckets ({3}); {4} precise samples, {5} corrected samples.";
    /// <summary>
    /// Read in order: precise count, " precise of ", total, " buckets, ", corrected count, "
    /// corrected"; e.g. "3 precise of 10 buckets, 4 corrected".
    /// </summary>
    public const string SampleInfoPreciseSeparator = " precise of ";
    public const string SampleInfoTotalSeparator = " buckets, ";
    public const string SampleInfoSuffix = " corrected";
}
