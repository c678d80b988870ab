using System;
using System.Windows;
using System.Windows.Controls;
using SDVController;

namespace SDVController
{
    /// <summary>
    /// A class to select the appropriate template for a particular row in the rule result table.
    /// The type results table is structured differently depending on if the results are a
    /// defect, warning, or just informational.
    /// </summary>
    class MyTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// The default datatemplate to use for tests with a defect result.
        /// </summary>
        public DataTemplate viewDefectTemplate
        { get; set; }

        /// <summary>
        /// The datatemplate to use to display a must fix defect
        /// </summary>
        public DataTemplate viewMustFixTemplate
        { get; set; }

        /// <summary>
        /// The datatemplate to use to display a violated precondition.
        /// </summary>
        public DataTemplate viewPropertyTemplate
        { get; set; }

        /// <summary>
        /// The datatemplate to use for tests with non-defect results.
        /// </summary>
        public DataTemplate plainTemplate
        { get; set; }

        /// <summary>
        /// Override for the select template function (used to determine the datatemplate
        /// to use for a particular row). Parameters are docuemnted in parent class.
        /// </summary>
        /// <returns>The located datatemplate for the row.</returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item != null)
            {
                // The cast yields null for any item that is not a RuleResult, and the next line
                // would then throw, so only RuleResult rows may reach this selector.
                RuleResult resultItem = item as RuleResult;

                // These literals must match the action strings RuleResult copies from the view
                // resources; a localized resource text that differs sends the row to the plain
                // template.
                if (resultItem.action.Equals("Satisfied"))
                {
                    return viewPropertyTemplate;
                }
                if (resultItem.action.Equals("Defect"))
                {
                    return viewDefectTemplate;
                }

                // Must-fix is tested before warning, but each string is distinct, so the order
                // only matters if two resources ever share a text.
                if (resultItem.action.Equals("MustFix Defect"))
                {
                    return viewMustFixTemplate;
                }

                if (resultItem.action.Equals("Warning"))
                {
                    // Warnings reuse the defect template; only must-fix and precondition rows get
                    // their own layout.
                    return viewDefectTemplate;
                }
            }

            // Null items and every unmatched action, including the default "none", fall through to
            // the plain template.
            return plainTemplate;
        }

    }
}
