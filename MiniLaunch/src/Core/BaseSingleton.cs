/*
 * Gives each type T one shared Instance, created by new T() the first time the nested class is
 * used.
 */
namespace MiniLaunch.Classes.Core
{
    public class BaseSingleton<T> where T : new()
    {
        public static T Instance { get { return Nested.instance; } }

        class Nested
        {
            internal static readonly T instance = default(T) == null ? new T() : default(T);
        }
    }
}
