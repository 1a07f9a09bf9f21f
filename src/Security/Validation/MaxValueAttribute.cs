/*
 * Accepts an int no greater than the limit given to the attribute; a value equal to the limit
 * passes.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation
{
    public class MaxValueAttribute : ValidationAttribute
    {
        private readonly int _maxValue;
        public MaxValueAttribute(int maxValue)
        {
            _maxValue = maxValue;
        }

        public override bool IsValid(object? value)
        {
            return (int)value! <= _maxValue;
        }
    }
}
