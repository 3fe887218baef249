/*
 * Renders an object's public properties as "Name: value" pairs joined by ", ". A null value leaves
 * the text after the colon empty.
 */
using System.Linq;

namespace Cytebex.Services.Platform.Common.Extensions;

public static class ObjectExtensions
{
    public static string PropertyList(this object obj)
    {
        return string.Join(", ", obj.GetType()
                                    .GetProperties()?
                                    .Select(p => p.Name + ": " + p.GetValue(obj, null)?.ToString())
                                    ?? new[] { "" });
    }
}
