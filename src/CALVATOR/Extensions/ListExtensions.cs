namespace CALVATOR.Extensions;

public static class ListExtensions
{
    /// <summary>
    /// Adds one or more entries to the end of a <see cref="List{T}"/>.
    /// </summary>
    public static List<T> Append<T>(this List<T> list, params T[] values)
    {
        // Mutates the given list in place and returns the same instance, so calls can be chained.
        list.AddRange(values);
        return list;
    }

    /// <summary>
    /// Adds one or more entries to the end of a <see cref="List{T}"/> when condition is true.
    /// </summary>
    public static List<T> AppendIf<T>(this List<T> list, bool condition, params T[] values)
    {
        // A false condition leaves the list unchanged.
        if (!condition) return list;
        return list.Append(values);
    }
}
