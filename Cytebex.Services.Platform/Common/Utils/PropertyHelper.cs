using System;
using System.Collections.Generic;
using System.Reflection;

namespace Cytebex.Services.Platform.Common.Utils
{
    /// <summary>
    /// Property helper provides helper methods for getting and setting properties
    /// </summary>
    public static class PropertyHelper
    {
        /// <summary>
        /// Sets a property using reflection.
        /// </summary>
        /// <param name="target">Target.</param>
        /// <param name="propertyName">Property name.</param>
        /// <param name="value">Value.</param>
        /// <param name="onChanged">On changed.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public static void SetProperty<T>(
                 object target,
                 string propertyName,
                 T value,
                 Action onChanged = null) where T : class
        {
            // Only public instance properties are found. An unknown name does nothing and raises
            // no callback. A null target throws.
            PropertyInfo prop = target.GetType().GetProperty(propertyName);
            if (prop != null)
            {
                var storage = prop.GetValue(target);
                // The cast throws InvalidCastException if the property's type is not assignable to
                // T.
                if (!EqualityComparer<T>.Default.Equals((T)storage, value))
                {
                    prop.SetValue(target, value);
                    onChanged?.Invoke();
                }
            }

        }

        /// <summary>
        /// Sets a property using direct storage and sets change watchers in case the value is changing
        /// </summary>
        /// <returns><c>true</c>, if property was set, <c>false</c> otherwise.</returns>
        /// <param name="storage">Storage.</param>
        /// <param name="value">Value.</param>
        /// <param name="onChanged">On changed.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public static bool SetProperty<T>(
                        ref T storage,
                        T value,
                        Action onChanged = null)
        {
            // The callback runs only on a real change. The return value tells the caller whether
            // storage was written.
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            onChanged?.Invoke();

            return true;
        }

        /// <summary>
        /// Can't use Generic tpyes for primitives
        /// </summary>
        /// <param name="target"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        /// <param name="onChanged"></param>
        public static void SetProperty(
                 object target,
                 string propertyName,
                 bool value,
                 Action onChanged = null)
        {
            // Boolean overload because the generic overload is constrained to reference types.
            PropertyInfo prop = target.GetType().GetProperty(propertyName);
            if (prop != null)
            {
                var storage = prop.GetValue(target);
                // A null current value throws here. Only non-nullable bool properties are
                // supported.
                if (!storage.Equals(value))
                {
                    prop.SetValue(target, value);
                    onChanged?.Invoke();
                }
            }

        }

        /// <summary>
        /// Boolean overload of the ref setter, the same as the generic version but with no
        /// EqualityComparer lookup.
        /// </summary>
        public static bool SetProperty(
                ref bool storage,
                bool value,
                Action onChanged = null)
        {
            if (storage == value)
                return false;

            storage = value;
            onChanged?.Invoke();

            return true;
        }


    }
}
