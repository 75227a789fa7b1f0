/*
 * Binding validation rule that accepts a whole number from 0 to 999; null, non-numeric or
 * out-of-range input fails with the translated text under key 932.
 */
using System.Globalization;
using System.Windows.Controls;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Validations
{
    class TimeoutValidation : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                bool success = int.TryParse(value.ToString(), out int number);
                if (success && number >= 0 && number <= 999)
                    return ValidationResult.ValidResult;
            }

            return new ValidationResult(false, TranslationService.GetValue("932"));
        }
    }
}
