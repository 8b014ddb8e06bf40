/*
 * Checks that a raw text field is non-empty and parses as an int, and reports failures with
 * localized messages; IntMinMaxValidationRule reuses this as its first step.
 */
using PldConfigurator.Localization;
using PldConfigurator.Shared.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Validation
{
    internal class IntValidationRule : ValidationRule
    {
        protected ResourceDictionary dictionary;

        public IntValidationRule()
        {
            dictionary = GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<LocalizationManager>().CurrentDictionary;
            // Validation runs on the raw input before conversion, so value arrives as the typed
            // string.
            ValidationStep = ValidationStep.RawProposedValue;
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string text = (string)value;
            if (text.Length <= 0)
            {
                return new ValidationResult(false, dictionary["FIELD_IS_EMPTY"]);
            }
            double num = UtilityMethods.GetInt32(text, int.MinValue);
            // GetInt32 is given int.MinValue as its fallback, and any result equal to that value
            // is reported as invalid.
            if (num.Equals(int.MinValue))
            {
                return new ValidationResult(false, dictionary["FIELD_IS_INVALID"]);
            }
            return new ValidationResult(true, null);
        }
    }
}
