using System;
using System.Collections.Generic;

namespace Cytebex.Platform.Common.Utils
{
    /// <summary>
    /// Utility methods for setting properties with validation.
    /// </summary>
    public static class PropertyHelper
    {
        /// <summary>
        /// Sets the value of a property only if it differs from the current value.
        /// This method uses generics to handle different types.
        /// </summary>
        /// <typeparam name="T">The type of the property value.</typeparam>
        /// <param name="target">The target property to set.</param>
        /// <param name="propertyName">The name of the property to set (optional, for notification purposes).</param>
        /// <param name="value">The new value of the property to set.</param>
        /// <param name="onChanged">Optional callback to execute when the property is changed.</param>
        public static void SetProperty<T>(object target, string propertyName, T value, Action onChanged = null)
            where T : class
        {
            // The lookup is by exact, case-sensitive public property name. An unknown name
            // silently sets nothing and never calls onChanged.
            var targetProperty = target.GetType().GetProperty(propertyName);
            if (targetProperty != null)
            {
                var currentValue = targetProperty.GetValue(target);
                // The cast throws InvalidCastException if the property's value isn't a T. Two
                // nulls count as equal, so setting null over null does not call onChanged.
                if (!EqualityComparer<T>.Default.Equals((T)currentValue, value))
                {
                    // SetValue throws if the property has no public setter. onChanged runs only
                    // after the new value is stored.
                    targetProperty.SetValue(target, value);
                    onChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Sets the value of a reference type property using a ref parameter.
        /// This method compares the current value with the new value using EqualityComparer.
        /// </summary>
        /// <typeparam name="T">The type of the property value.</typeparam>
        /// <param name="storage">Reference to the storage variable.</param>
        /// <param name="value">The new value to set.</param>
        /// <param name="onChanged">Optional callback to execute when the property is changed.</param>
        /// <returns>True if the value was changed; otherwise, false.</returns>
        public static bool SetProperty<T>(ref T storage, T value, Action onChanged = null)
        {
            // The default comparer uses T's own Equals, so an equal-but-distinct instance is not
            // stored and onChanged is not called.
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            // The callback sees storage already updated. The return value lets callers chain
            // further notifications only on a real change.
            onChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Sets the value of a boolean property only if it differs from the current value.
        /// This method handles boolean properties.
        /// </summary>
        /// <param name="target">The target object containing the property.</param>
        /// <param name="propertyName">The name of the property to set.</param>
        /// <param name="value">The new boolean value of the property to set.</param>
        /// <param name="onChanged">Optional callback to execute when the property is changed.</param>
        public static void SetProperty(object target, string propertyName, bool value, Action onChanged = null)
        {
            var targetProperty = target.GetType().GetProperty(propertyName);
            // GetValue returns the value boxed, and Equals compares type and value. A null current
            // value makes this line throw NullReferenceException.
            if (targetProperty != null && !targetProperty.GetValue(target).Equals(value))
            {
                targetProperty.SetValue(target, value);
                onChanged?.Invoke();
            }
        }

        /// <summary>
        /// Sets the value of an integer property only if it differs from the current value.
        /// This method handles integer properties.
        /// </summary>
        /// <param name="target">The target object containing the property.</param>
        /// <param name="propertyName">The name of the property to set.</param>
        /// <param name="value">The new integer value of the property to set.</param>
        /// <param name="onChanged">Optional callback to execute when the property is changed.</param>
        public static void SetProperty(object target, string propertyName, int value, Action onChanged = null)
        {
            var targetProperty = target.GetType().GetProperty(propertyName);
            // A boxed int equals only another int. For a property of another numeric type, Equals
            // is always false, so SetValue is reached every time.
            if (targetProperty != null && !targetProperty.GetValue(target).Equals(value))
            {
                targetProperty.SetValue(target, value);
                onChanged?.Invoke();
            }
        }

        /// <summary>
        /// Sets the value of a boolean property if it differs from the current value.
        /// This method uses a reference to directly set the boolean value.
        /// </summary>
        /// <param name="storage">Reference to the boolean storage variable.</param>
        /// <param name="value">The new boolean value to set.</param>
        /// <param name="onChanged">Optional callback to execute when the property is changed.</param>
        /// <returns>True if the boolean value was changed; otherwise, false.</returns>
        public static bool SetProperty(ref bool storage, bool value, Action onChanged = null)
        {
            // This is a plain bool comparison with no boxing. It returns false, and skips
            // onChanged, when the value is unchanged.
            if (storage == value)
                return false;

            storage = value;
            onChanged?.Invoke();
            return true;
        }
    }
}
