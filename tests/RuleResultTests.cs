/*
 * Checks how RuleResult turns a result code and three flags into its result text, action,
 * completed and not-applicable flags, and how RuleResult.compareResult orders a list of rows. Each
 * test builds rows through the eight-argument constructor and asserts only on the public fields it
 * sets.
 */
using System.Collections.Generic;
using System.Linq;
using SDVController;
using Xunit;

namespace Tests
{
    public class RuleResultTests
    {
        [Fact]
        public void ResultCodesGiveTheirTexts()
        {
            // Each row pairs a code and a precondition flag with the expected result text and
            // flags. SDV_FAILED appears twice to show that a precondition turns Defect into
            // Satisfied. SDV_UNKNOWN and a null code both give the internal error text, and these
            // two are the only rows expected to leave completed false.
            var cases = new[]
            {
                new { Code = "SDV_NA", Precondition = false, Result = "Not Applicable", Completed = true, NotApplicable = true },
                new { Code = "NOTAPPLICABLE", Precondition = false, Result = "Not Applicable", Completed = true, NotApplicable = true },
                new { Code = "COMPLETED", Precondition = false, Result = "Completed", Completed = true, NotApplicable = false },
                new { Code = "SDV_PASSED", Precondition = false, Result = "Completed", Completed = true, NotApplicable = false },
                new { Code = "SDV_TIMEOUT", Precondition = false, Result = "Incomplete", Completed = true, NotApplicable = false },
                new { Code = "SDV_SPACEOUT", Precondition = false, Result = "Maximum Memory Per Check (MB)", Completed = true, NotApplicable = false },
                new { Code = "SDV_GIVEUP", Precondition = false, Result = "Giveup", Completed = true, NotApplicable = false },
                new { Code = "NOTRUN", Precondition = false, Result = "Error<internal error>", Completed = true, NotApplicable = false },
                new { Code = "SDV_NOTRUN", Precondition = false, Result = "Error<internal error>", Completed = true, NotApplicable = false },
                new { Code = "SDV_FAILED", Precondition = false, Result = "Defect", Completed = true, NotApplicable = false },
                new { Code = "SDV_FAILED", Precondition = true, Result = "Satisfied", Completed = true, NotApplicable = false },
                new { Code = "SDV_UNKNOWN", Precondition = false, Result = "Error<internal error>", Completed = false, NotApplicable = false },
                new { Code = (string)null, Precondition = false, Result = "Error<internal error>", Completed = false, NotApplicable = false },
            };
            foreach (var c in cases)
            {
                // The name is passed with spaces around it, so the name check shows they are
                // trimmed. The third argument is false here, so every row expects action "none"
                // and a hidden row whatever its code.
                RuleResult rule = new RuleResult(" Rule ", c.Code, false, "bug", c.Precondition, false, false, "help");
                Assert.Equal(c.Result, rule.result);
                Assert.Equal(c.Completed, rule.completed);
                Assert.Equal(c.NotApplicable, rule.isNotApplicable);
                Assert.Equal("none", rule.action);
                Assert.False(rule.visible);
                Assert.Equal("Rule", rule.name);
            }
        }

        [Fact]
        public void DefectRowsTakeTheFirstActionByPrecedence()
        {
            // Precondition wins over warning and must-fix: with all three flags set the action is
            // still Satisfied.
            Assert.Equal("Satisfied", Defect("a", true, true, true).action);
            Assert.Equal("Warning", Defect("a", false, true, true).action);
            Assert.Equal("MustFix Defect", Defect("a", false, false, true).action);
            // With no flag set the action falls through to plain Defect, the result text is empty
            // and the row is visible.
            RuleResult defect = Defect("a", false, false, false);
            Assert.Equal("Defect", defect.action);
            Assert.Equal(string.Empty, defect.result);
            Assert.True(defect.visible);
        }

        [Fact]
        public void CompareResultPutsDefectsFirstAndNotApplicableLast()
        {
            // The names are chosen so that alphabetical order alone would give a different result
            // than the one asserted.
            List<RuleResult> rules = new List<RuleResult>
            {
                new RuleResult("aNotApplicable", "SDV_NA", false, string.Empty, false, false, false, string.Empty),
                new RuleResult("cPlain", "SDV_PASSED", false, string.Empty, false, false, false, string.Empty),
                Defect("aWarning", false, true, false),
                new RuleResult("bPlain", "SDV_PASSED", false, string.Empty, false, false, false, string.Empty),
                Defect("yDefect", false, false, false),
                Defect("zMustFix", false, false, true),
                Defect("xDefect", false, false, false),
            };
            rules.Sort(RuleResult.compareResult);
            // Must-fix comes first, then defects in name order (x before y), then the warning even
            // though its name sorts first, then plain rows by name, and the not-applicable row
            // last despite starting with "a".
            Assert.Equal(
                new[] { "zMustFix", "xDefect", "yDefect", "aWarning", "bPlain", "cPlain", "aNotApplicable" },
                rules.Select(rule => rule.name));
        }

        /// <summary>
        /// Builds an SDV_FAILED row with the third argument true, so the three flags alone decide
        /// its action.
        /// </summary>
        private static RuleResult Defect(string name, bool isPrecondition, bool isWarning, bool isMustFix)
        {
            return new RuleResult(name, "SDV_FAILED", true, "bug", isPrecondition, isWarning, isMustFix, string.Empty);
        }
    }
}
