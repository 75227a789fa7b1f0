/*
 * Binding validation rule that accepts only a whole number from 1 to 300; null, non-numeric or
 * out-of-range input fails with the translated text under key 934.
 */
using System.Globalization;
using System.Windows.Controls;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Validations
{
    class RestoreTimeoutValidation : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                bool success = int.TryParse(value.ToString(), out int number);
                if (success && number >= 1 && number <= 300)
                    return ValidationResult.ValidResult;
            }

            return new ValidationResult(false, TranslationService.GetValue("934"));
        }
    }
}
