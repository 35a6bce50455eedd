namespace Hi.MachiningSteps
{
    /// <summary>
    /// The step columns the user config shows by default (<c>UserConfig.DisplayedStepPresentKeyList</c>):
    /// each marks whether the step is of that kind. Nothing in the repository sets them yet.
    /// </summary>
    public partial class MachiningStep
    {
        [Present] public bool View { get; set; }
        [Present] public bool ShapeOfSelection { get; set; }
        [Present] public bool TouchUp { get; set; }
        [Present] public bool HoleMaking { get; set; }
        [Present] public bool AroundMilling { get; set; }
        [Present] public bool Slitting { get; set; }
        [Present] public bool ThreeDMilling { get; set; }
        [Present] public bool ChangeTool { get; set; }
        [Present] public bool ChangeCutterParameterOnControl { get; set; }
        [Present] public bool ReferencePointShift { get; set; }
        [Present] public bool Goto { get; set; }
        [Present] public bool ChangePlane { get; set; }
    }
}
