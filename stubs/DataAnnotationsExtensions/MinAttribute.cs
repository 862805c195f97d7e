// Stands in for the DataAnnotationsExtensions package (not served by the package feed): the same
// attribute name, constructor and validation.
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace DataAnnotationsExtensions;

/// <summary>
/// The value must be a number greater than or equal to Min. Null is valid (pair with [Required]);
/// a value that is not a number is invalid.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class MinAttribute : DataTypeAttribute
{
    public object Min => _min;

    private readonly double _min;

    public MinAttribute(int minValue) : base("min")
    {
        _min = minValue;
        ErrorMessage = "The field {0} must be greater than or equal to {1}.";
    }

    public MinAttribute(double minValue) : base("min")
    {
        _min = minValue;
        ErrorMessage = "The field {0} must be greater than or equal to {1}.";
    }

    public override string FormatErrorMessage(string name)
        => string.Format(CultureInfo.CurrentCulture, ErrorMessageString, name, _min);

    public override bool IsValid(object? value)
    {
        if (value == null) return true;
        return NumberReader.TryRead(value, out var number) && number >= _min;
    }
}
