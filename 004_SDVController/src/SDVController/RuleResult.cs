using System;
using System.Linq;
using SDVController;

namespace SDVController
{
    /// <summary>
    /// Data structure to hold information about the results of a single rule.
    /// </summary>
    class RuleResult
    {
        /// <summary>
        /// Backing data slot for the name property.
        /// </summary>
        private string _name;

        /// <summary>
        /// Backing data slot for the result text property.
        /// </summary>
        private string _result;

        /// <summary>
        /// Backing data slot for the indication if the result was finished or not.
        /// </summary>
        private bool _completed;

        /// <summary>
        /// Backing data slot for the precondition property.
        /// </summary>
        private bool _isPrecondition;

        /// <summary>
        /// Backing data slot for the warning property.
        /// </summary>
        private bool _isWarning;

        /// <summary>
        /// Backing data slot for the must-fix property.
        /// </summary>
        private bool _isMustFix;

        /// <summary>
        /// Backing data slot for the action name (display type).
        /// </summary>
        private string _action = "none";

        /// <summary>
        /// Backing data slot for the help URL.
        /// </summary>
        private string _helpUri = "";

        /// <summary>
        /// Path to the bug file.
        /// </summary>
        private string _bugPath = string.Empty;

        /// <summary>
        /// Backing data slot for the visibility marker for the row on the UI.
        /// </summary>
        private bool _visible = false;

        /// <summary>
        /// Backing data slot for the not applicable marker.
        /// </summary>
        private bool _isNotApplicable;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="n">The rule name.</param>
        /// <param name="r">The result name as it comes back from the SDV XML file.</param>
        /// <param name="defect">If the rule resulted in a defect or not.</param>
        /// <param name="bp">The path to the associated bug file.</param>
        /// <param name="isPrecondition">If the rule was a precondition.</param>
        /// <param name="isWarning">If the rule was a warning.</param>
        /// <param name="isMustFix">If the rule was a must-fix defect.</param>
        /// <param name="helpUri">The URL to the rule's help page.</param>
        public RuleResult(string n, string r, bool defect, string bp, bool isPrecondition, bool isWarning, bool isMustFix, string helpUri)
        {
            // The rule name should be trimmed, because
            // ironically the whitespace is messy.
            name = n.Trim();
            // The flags are stored before the result switch because the SDV_FAILED case reads
            // isPrecondition.
            this.isPrecondition = isPrecondition;
            this.isWarning = isWarning;
            this.isMustFix = isMustFix;
            this.helpUri = helpUri;

            // Determine result based on the string returned from the wrapper.
            if (r != null)
            {
                // Every recognised code sets completed to true; only an unknown code or a null
                // code leaves it false.
                switch (r)
                {
                    // SDV_NA and NOTAPPLICABLE are treated alike, and both also set
                    // isNotApplicable, which moves the row to the bottom when sorted.
                    case "SDV_NA":
                        result = Resources.notApplicable;
                        completed = true;
                        isNotApplicable = true;
                        break;
                    case "COMPLETED":
                        result = Resources.completed;
                        completed = true;
                        break;
                    // COMPLETED and SDV_PASSED both map to the same completed text.
                    case "SDV_PASSED":
                        result = Resources.completed;
                        completed = true;
                        break;
                    case "NOTAPPLICABLE":
                        result = Resources.notApplicable;
                        completed = true;
                        isNotApplicable = true;
                        break;
                    case "SDV_TIMEOUT":
                        result = Resources.timeout;
                        completed = true;
                        break;
                    case "SDV_SPACEOUT":
                        result = Resources.spaceout;
                        completed = true;
                        break;
                    case "SDV_GIVEUP":
                        result = Resources.giveup;
                        completed = true;
                        break;
                    // These options are normalized to tool error.
                    case "NOTRUN":
                        result = Resources.toolError;
                        completed = true;
                        break;
                    // NOTRUN and SDV_NOTRUN still count as completed even though they show as a
                    // tool error.
                    case "SDV_NOTRUN":
                        result = Resources.toolError;
                        completed = true;
                        break;
                    case "SDV_FAILED":
                        // A failed precondition is shown as satisfied, while any other failed rule
                        // is shown as a defect.
                        if (!isPrecondition)
                        {
                            result = Resources.defect;
                        }
                        else
                        {
                            result = Resources.satisfied;
                        }
                        completed = true;
                        break;
                    // An unknown code shows a tool error but keeps completed false, unlike the
                    // named not-run codes.
                    default:
                        result = Resources.toolError;
                        break;
                }
            }
            else
            {
                // A null code is treated like an unknown one: tool error and not completed.
                result = Resources.toolError;
            }

            // If we had a defect, we try to select an appropriately friendly string to display for
            // the action. We also present the detail for this row as a hot linked button rather than
            // with a status message.
            if (defect)
            {
                // Precondition wins over warning, and warning over must-fix, so a rule with
                // several flags gets only the first matching action.
                if (isPrecondition)
                {
                    action = Resources.viewProperty;
                }
                else if (isWarning)
                {
                    action = Resources.viewWarning;
                }
                else if (isMustFix)
                {
                    action = Resources.viewMustFixDefect;
                }
                else
                {
                    action = Resources.viewDefect;
                }
                // The result text chosen above is discarded for defect rows; the action button
                // replaces it on screen.
                result = string.Empty;
                // Only defect rows become visible, which makes them sort to the top in
                // compareResult.
                visible = true;
            }

            bugPath = bp;
        }

        /// <summary>
        /// Access the is-precondition property.
        /// </summary>
        public bool isPrecondition
        {
            get { return _isPrecondition;}
            set { _isPrecondition = value; }
        }

        /// <summary>
        /// Access the is-warning property.
        /// </summary>
        public bool isWarning
        {
            get { return _isWarning; }
            set { _isWarning = value; }
        }

        /// <summary>
        /// Access the is-must-fix property.
        /// </summary>
        public bool isMustFix
        {
            get { return _isMustFix; }
            set { _isMustFix = value; }
        }

        public string helpUri
        {
            get { return _helpUri; }
            set { _helpUri = value; }
        }

        /// <summary>
        /// Access the name property.
        /// </summary>
        public String name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Access the result text property.
        /// </summary>
        public String result
        {
            get { return _result; }
            set { _result = value; }
        }

        /// <summary>
        /// Access the action name property (display style).
        /// </summary>
        public String action
        {
            get { return _action; }
            set { _action = value; }
        }

        /// <summary>
        /// Access the completed indicator property.
        /// </summary>
        public Boolean completed
        {
            get { return _completed; }
            set { _completed = value; }
        }

        /// <summary>
        /// Access the bug path.
        /// </summary>
        public string bugPath
        {
            get { return _bugPath; }
            set { _bugPath = value; }
        }

        /// <summary>
        /// Access the visible property.
        /// </summary>
        public Boolean visible
        {
            get { return _visible; }
            set { _visible = value; }
        }

        public Boolean isNotApplicable
        {
            get { return _isNotApplicable; }
            set { _isNotApplicable = value; }
        }

        /// <summary>
        /// Used to organize the result files into a more useful order on postback
        /// from the XML results. Rules with a "Visible" marker come first, then the
        /// remaining rules with not applicable ones last.
        /// </summary>
        /// <param name="a">The first rule to compare.</param>
        /// <param name="b">The second rule to compare.</param>
        /// <returns>A negative value if a sorts before b, a positive value if after, otherwise the name comparison.</returns>
        public static int compareResult(RuleResult a, RuleResult b)
        {
            // Visible tests show up at the top, must-fix first and warnings last,
            // then sorted alphabetically.
            if (a.visible == b.visible && a.visible)
            {
                // Among visible rows, must-fix sorts first; this check runs before the warning
                // check, so a must-fix warning still sorts first.
                if (a.isMustFix && !b.isMustFix)
                {
                    return -1;
                }
                if (!a.isMustFix && b.isMustFix)
                {
                    return 1;
                }
                // Warnings sort after other visible rows. For example, a must-fix, a defect and a
                // warning come out in that order.
                if (a.isWarning && !b.isWarning)
                {
                    return 1;
                }
                if (!a.isWarning && b.isWarning)
                {
                    return -1;
                }
                // Ties fall back to an ordinal-by-culture name comparison; a null name on a would
                // throw here.
                return a.name.CompareTo(b.name);
            }

            // Defect bearing rules are above non-defect bearing rules.
            if (a.visible != b.visible && a.visible)
            {
                // Exactly one row is visible here, and the visible one always sorts above the
                // other.
                return -1;
            }

            // Defect bearing rules are above non-defect bearing rules.
            if (a.visible != b.visible && b.visible)
            {
                return 1;
            }

            // Not applicable are sorted to the bottom, everything else above it.
            if (a.isNotApplicable != b.isNotApplicable && a.isNotApplicable)
            {
                // Neither row is visible from here on; not-applicable rows sink below the rest.
                return 1;
            }

            // Not applicable are sorted to the bottom, everything else above it.
            if (a.isNotApplicable != b.isNotApplicable && b.isNotApplicable)
            {
                return -1;
            }

            // Two hidden rows with the same not-applicable state are ordered by name alone.
            return a.name.CompareTo(b.name);
        }
    }
}
