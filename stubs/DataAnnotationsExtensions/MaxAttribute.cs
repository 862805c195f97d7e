// Stands in for the DataAnnotationsExtensions package (not served by the package feed): the same
// attribute name, constructor and validation.
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace DataAnnotationsExtensions;

/// <summary>
/// The value must be a number less than or equal to Max. Null is valid (pair with [Required]);
/// a value that is not a number is invalid.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class MaxAttribute : DataTypeAttribute
{
    public object Max => _max;

    private readonly double _max;

    public MaxAttribute(int maxValue) : base("max")
    {
        _max = maxValue;
        ErrorMessage = "The field {0} must be less than or equal to {1}.";
    }

    public MaxAttribute(double maxValue) : base("max")
    {
        _max = maxValue;
        ErrorMessage = "The field {0} must be less than or equal to {1}.";
    }

    public override string FormatErrorMessage(string name)
        => string.Format(CultureInfo.CurrentCulture, ErrorMessageString, name, _max);

    public override bool IsValid(object? value)
    {
        if (value == null) return true;
        return NumberReader.TryRead(value, out var number) && number <= _max;
    }
}
