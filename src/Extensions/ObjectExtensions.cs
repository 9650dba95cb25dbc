/*
 * Formats a sequence as bracketed, comma-separated text, with null giving "[]", and names an
 * object's runtime type.
 */
namespace Shared.Extensions;

public static class ObjectExtensions
{
    public static string ToArrayString<T>(this IEnumerable<T>? items)
        => items == null ? "[]" : $"[{string.Join(", ", items)}]";

    public static string PrintClassName(this object obj) => obj.GetType().Name;
}
