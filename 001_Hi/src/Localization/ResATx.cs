using Hi.MillingForces.Training;

namespace Hi.Localization;

/// <summary>
/// Texts of the merged-sample training and the sample filters (messages, notes, the licence and
/// cutter refusals, and the parts of the estimate stand record).
/// </summary>
internal static class ResATx
{
    public const string ProgressHeader_MillingTraining = "Milling training";
    public const string ProgressContent_MillingTraining = "Training on the real and symmetric engagement samples ...";
    public const string ProgressHeader_Invalid = "Sample instances";
    /// <summary>
    /// Texts with {0} or {1} are format strings, so a reworded text must keep each placeholder the
    /// caller fills.
    /// </summary>
    public const string ProgressContent_Invalid = "{0} merged samples.";
    public const string ProgressHeader_GrammarCoefficientsM_1 = "Selecting instances";
    public const string ProgressContent_GrammarCoefficientsM_1 = "Selecting the symmetric sample instances ...";
    public const string ProgressHeader_SymmetricSelected = "Symmetric instances";
    public const string ProgressContent_SymmetricSelected = "Selected from {0} samples.";
    public const string ProgressHeader_FitSamples = "Fit samples";
    public const string ProgressContent_FitSamples = "{0} samples to fit.";
    public const string ProgressHeader_NoRealSample = "No real sample";
    public const string ProgressContent_NoRealSample = "No real sample is left to fit.";
    public const string ProgressHeader_RealFitting = "Real fit";
    public const string ProgressContent_RealFitting = "Fitting the real engagement coefficients ...";
    public const string MessageTitle_AMPMethod_Result_Field = "Real fit result";
    /// <summary>
    /// The two arguments are joined with no separator between them.
    /// </summary>
    public const string MessageContent_AMPMethod_Result = "Real fit:{0}{1}";
    public const string ProgressHeader_SortMachiningSteps = "Sorting steps";
    public const string ProgressContent_SortMachiningSteps = "Sorting the machining steps by their best angle ...";
    public const string ProgressHeader_NoCutter_Field = "No symmetric sample";
    public const string ProgressContent_NoCutter_Field = "No symmetric sample is left at the best angles.";
    public const string ProgressHeader_GrammarCoefficients = "Symmetric fit";
    public const string ProgressContent_GrammarCoefficients = "Fitting the symmetric engagement coefficients ...";
    public const string Note_SymmetricEngageFillParaFactor = "Filter:";
    /// <summary>
    /// These notes begin with a comma and a space so they can follow the filter note directly.
    /// </summary>
    public const string Note_CuttingPara_ResidualRatio = ", Mean Accuracy=";
    public const string Note_CuttingPara_SegmentCount = ", Observations=";
    public const string Warning_XYDirection_Header = "No samples";
    public const string Warning_XYDirection_Content = "There is no sample to rate the fit on.";
    public const string ProgressHeader_AngularCompensation_Field = "Rating the fit";
    public const string ProgressContent_AngularCompensation_Field = "Rating the fitted coefficients on the samples ...";
    public const string Note_StrucInterp_Field = "Fit rated.";
    public const string Note_PositionComplete_Field = "Correlation: ";
    public const string ProgressHeader_StrucInterp_Field = "Fit rated";
    public const string ProgressHeader_SortedSymmetricSteps = "Steps sorted";
    public const string ProgressContent_SortMachiningSteps_Field = "The step errors are written to the step variables.";
    public const string ProgressHeader_ReadImpactVibration = "Reading shots";
    public const string ProgressContent_ReadImpactVibration = "Reading the measured shots of the touched steps ...";
    public const string Success_Header_Result_Field = "Samples gathered";
    public const string Success_Result_Field = "The samples of the touched steps are gathered.";
    public const string LicenceRestriction = "ACCESS DENIED: the milling force licence has no remaining step.";
    public const string LicenceRestriction_BadCutter = "The tool is not a fluted milling cutter.";
    public const string LicenceRestrictionNo = "The element number must be a multiple of the flute number.";
    public const string Attention = "";
    /// <summary>Parts of the estimate stand record read back by <see cref="MillingTraining.CheckEstimateConsistency"/>.</summary>
    public static string Msg_TeethFilePath => refR.get_s1() + "=";
    public static string Msg_CuttingStatusType => refR.get_s4() + "=";
    /// <summary>
    /// The R format writes each double in round-trip form, so reading the record back gives exactly
    /// the same value.
    /// </summary>
    public static string Msg_MainAxisDirection => refR.get_s16() + "={0:R},{1:R},{2:R}";
    /// <summary>
    /// Name and value in the same key=value form as the other parts.
    /// </summary>
    public const string Msg_AxisMeanMoment = "{0}={1:R}";
    public static string Msg_CuttingPathLength => refR.get_s17() + "={0:R}";
    /// <summary>
    /// Joins the record parts, so keeping "|" out of the part texts keeps a split on it
    /// unambiguous.
    /// </summary>
    public const string Msg_RecordsConnect = "|";
}
