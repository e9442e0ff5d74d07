using System.Globalization;

/// <summary>
/// Placeholder for the project's hidden strings. Each method returns the id's decimal digits
/// (invariant culture); nothing is decoded.
/// </summary>
internal static class Module
{
    internal static T q<T>(int id) => Digits<T>(id);
    internal static T r<T>(int id) => Digits<T>(id);
    internal static T s<T>(int id) => Digits<T>(id);
    internal static T t<T>(int id) => Digits<T>(id);
    internal static T u<T>(int id) => Digits<T>(id);

    static T Digits<T>(int id) => (T)(object)id.ToString(CultureInfo.InvariantCulture);
}
