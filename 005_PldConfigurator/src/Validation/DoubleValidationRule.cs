/*
 * Checks that a raw text field is non-empty and parses as a double, and reports failures with
 * localized messages; DoubleMinMaxValidationRule builds its range checks on this result.
 */
using PldConfigurator.Localization;
using PldConfigurator.Shared.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Validation
{
    public class DoubleValidationRule : ValidationRule
    {
        /// <summary>
        /// Holds the dictionary that was current when the rule was constructed, and all messages
        /// are looked up in it.
        /// </summary>
        protected ResourceDictionary dictionary;

        public DoubleValidationRule()
        {
            dictionary = GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<LocalizationManager>().CurrentDictionary;
            // The rule runs on the unconverted input, which is why Validate casts value to string.
            ValidationStep = ValidationStep.RawProposedValue;
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string text = (string)value;
            if (text.Length <= 0)
            {
                return new ValidationResult(false, dictionary["FIELD_IS_EMPTY"]);
            }
            if (double.IsNaN(UtilityMethods.GetDouble(text, double.NaN)))
            {
                return new ValidationResult(false, dictionary["FIELD_IS_INVALID"]);
            }
            return new ValidationResult(true, null);
        }
    }
}
