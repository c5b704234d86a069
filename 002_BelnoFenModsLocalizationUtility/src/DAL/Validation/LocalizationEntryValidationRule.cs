/*
 * Validates an edited localization text by escaping it as it would be saved, then parsing it back
 * with the engine's LocalizationFileParser as a single "test: " line. The text is valid only when
 * parsing succeeds and yields exactly one entry. The static constructor creates a shared Instance
 * once.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Reflection;

namespace BelnoFen.ModsLocalizationUtility.DAL.Validation
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class LocalizationEntryValidationRule : ValidationRule
    {
        public static readonly LocalizationEntryValidationRule Instance;

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string errorMessage;
            // The value must be a string or null; any other type makes the cast throw.
            if (!this.ValidateText((string)value, out errorMessage))
            {
                return new ValidationResult(false, $"Incorrect format: {errorMessage}");
            }

            return ValidationResult.ValidResult;
        }

        bool ValidateText(string text, out string errorMessage)
        {
            errorMessage = null;

            try
            {
                text = GameEngine.Common.Localization.LocalizationFileParser.EscapeValueForSaving(text);

                var entries = GameEngine.Common.Localization.LocalizationFileParser.Parse("test: " + text);
                if (entries.Values.Count != 1)
                {
                    errorMessage = "Please be sure you closed all quotes";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // A parser exception's message is shown after "Incorrect format: ".
                errorMessage = ex.Message;
                return false;
            }

            return true;
        }

        static LocalizationEntryValidationRule()
        {
            Instance = new LocalizationEntryValidationRule();
        }
    }
}
