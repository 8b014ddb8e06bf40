/*
 * Integer counterpart of the double range rule. Validate runs the IntValidationRule parse check
 * first, and only then compares the parsed value against inclusive Min and Max bounds, returning a
 * localized message ending in the bound that was crossed.
 */
using PldConfigurator.Localization;
using PldConfigurator.Shared.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Validation
{
    internal class IntMinMaxValidationRule : IntValidationRule
    {
        public int Min { get; set; }

        public int Max { get; set; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // A failed parse returns the base result unchanged, so the range checks below only see
            // a parsed integer.
            ValidationResult baseValidResult = base.Validate(value, cultureInfo);
            if (!baseValidResult.IsValid)
            {
                return baseValidResult;
            }

            int num = UtilityMethods.GetInt32((string)value, int.MinValue);
            if (num < Min)
            {
                return new ValidationResult(false, (dictionary[MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10328)] as string) + MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10356) + Min);
            }
            // With Min 1 and Max 100, "150" clears the base and Min checks and fails here, while
            // "100" passes because equality is allowed.
            if (num > Max)
            {
                return new ValidationResult(false, (dictionary[MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10362)] as string) + MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10356) + Max);
            }
            return new ValidationResult(true, null);
        }
    }
}
