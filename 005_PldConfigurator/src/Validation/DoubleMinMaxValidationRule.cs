/*
 * Extends the numeric check of DoubleValidationRule with an inclusive range. Validate first runs
 * the base parse check, then rejects values below Min or above Max with a localized message ending
 * in the bound that was crossed.
 */
using PldConfigurator.Localization;
using PldConfigurator.Shared.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Validation
{
    public class DoubleMinMaxValidationRule : DoubleValidationRule
    {
        public double Min { get; set; }

        public double Max { get; set; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // The base check must pass first, so the value parsed below is never the NaN fallback.
            ValidationResult baseValidResult = base.Validate(value, cultureInfo);
            if (!baseValidResult.IsValid)
            {
                return baseValidResult;
            }

            double num = UtilityMethods.GetDouble((string)value, double.NaN);
            if (num < Min)
            {
                return new ValidationResult(false, (dictionary[MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10328)] as string) + MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10356) + Min);
            }
            // With Min 0 and Max 10, "12" passes the base and Min checks and fails here, while
            // "10" passes because both bounds are inclusive.
            if (num > Max)
            {
                return new ValidationResult(false, (dictionary[MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10362)] as string) + MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10356) + Max);
            }
            return new ValidationResult(true, null);
        }
    }
}
