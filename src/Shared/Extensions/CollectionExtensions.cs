namespace Shared.Extensions;

public static class CollectionExtensions
{
    /// <summary>
    /// A null list gives the text "null" and an empty list gives "[]".
    /// </summary>
    public static string ToArrayString(this List<string>? list) => list == null ? "null" : $"[{string.Join(", ", list)}]";
}
