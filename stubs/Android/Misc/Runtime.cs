// Stands in for Android (Mono.Android): Android.Runtime, the binding layer's attributes and helpers.
using System;

namespace Android.Runtime
{
    /// <summary>A managed peer of a Java object.</summary>
    public interface IJavaObject
    {
    }

    /// <summary>How a peer owns the Java handle it is built from.</summary>
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    /// <summary>Marks a parameter whose int values the binding turned into an enum.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    /// <summary>Keeps members from the linker; there is no linker here.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        /// <summary>Keep every member of the type.</summary>
        public bool AllMembers;
    }

    /// <summary>Names an assembly's generated Resource class.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        /// <summary>Names the designer class.</summary>
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }

        /// <summary>Full name of the designer class.</summary>
        public string FullName { get; }

        /// <summary>True for the application's own designer.</summary>
        public bool IsApplication { get; set; }
    }

    /// <summary>
    /// Updates library resource ids to the application's. The application's ids are the constants
    /// its designer holds and no library ships resources here, so there is nothing to update.
    /// </summary>
    public static class ResourceIdManager
    {
        /// <summary>Updates the ids.</summary>
        public static void UpdateIdValues()
        {
        }
    }

    /// <summary>Peer helpers.</summary>
    public static class Extensions
    {
        /// <summary>Casts a peer to the Java interface it implements.</summary>
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
        {
            return instance == null ? null : (TResult)instance;
        }
    }
}
