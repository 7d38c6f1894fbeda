using System.ComponentModel.DataAnnotations;

namespace TE1700ModbusClient.Validation
{
    /// <summary>
    /// Validates that the input string parses as an integer.
    /// </summary>
    public sealed class ValidIntegerAttribute : ValidationAttribute
    {
        /// <summary>
        /// The cast requires the validated property to be a string; any other type throws.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Specific validation implementation
            string input = (string)value;
            // Any text outside the int range, or with a decimal point, fails, and so does null or
            // empty input.
            if (int.TryParse(input, out _))
            {
                return ValidationResult.Success;
            }
            else
            {
                return new ValidationResult("Entry must be a valid integer.");
            }
        }
    }
}
