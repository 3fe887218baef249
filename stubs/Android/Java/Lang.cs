// Stands in for Android (Mono.Android): the Java.Lang and Java.Lang.Reflect types that the app calls.
// Plain .NET objects take the place of Java objects; no Java runtime is behind them.
using System;

namespace Java.Lang
{
    /// <summary>
    /// Base of every Java-bound type. Dispose releases only the managed peer, as in Mono.Android.
    /// </summary>
    public class Object : Android.Runtime.IJavaObject, IDisposable
    {
        /// <summary>The Java class of this object.</summary>
        public Class Class => new Class(GetType().FullName);

        /// <summary>Releases the peer.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Overridden where a type holds something to release.</summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>Boxes an int as java.lang.Integer.</summary>
        public static implicit operator Object(int value) => new Integer(value);

        /// <summary>Boxes a string as java.lang.String.</summary>
        public static implicit operator Object(string value) => value == null ? null : new String(value);

        /// <summary>Unboxes a java.lang.Integer.</summary>
        public static explicit operator int(Object value) => ((Integer)value).IntValue();
    }

    /// <summary>java.lang.Integer.</summary>
    public sealed class Integer : Object
    {
        private readonly int value;

        /// <summary>Boxes the value.</summary>
        public Integer(int value) { this.value = value; }

        /// <summary>The class of the primitive int.</summary>
        public static Class Type { get; } = new Class("int");

        /// <summary>The boxed value.</summary>
        public int IntValue() => value;

        /// <inheritdoc/>
        public override string ToString() => value.ToString();

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Integer other && other.value == value;

        /// <inheritdoc/>
        public override int GetHashCode() => value;
    }

    /// <summary>java.lang.String.</summary>
    public sealed class String : Object
    {
        private readonly string value;

        /// <summary>An empty string.</summary>
        public String() : this(string.Empty) { }

        /// <summary>Wraps the text.</summary>
        public String(string value) { this.value = value; }

        /// <inheritdoc/>
        public override string ToString() => value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is String other && other.value == value;

        /// <inheritdoc/>
        public override int GetHashCode() => value.GetHashCode();
    }

    /// <summary>
    /// Any other value in a Bundle, shown with Java's text for it ("true", not "True").
    /// </summary>
    internal sealed class Boxed : Object
    {
        internal readonly object Value;

        internal Boxed(object value) { Value = value; }

        public override string ToString() => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// java.lang.Class. No Java classes exist behind the stand-in, so looking one up by name fails
    /// as it does for a class the device does not have.
    /// </summary>
    public sealed class Class : Object
    {
        internal Class(string name) { Name = name; }

        /// <summary>The class name.</summary>
        public string Name { get; }

        /// <summary>Throws ClassNotFoundException: the stand-in loads no Java classes.</summary>
        public static Class ForName(string className) => throw new ClassNotFoundException(className);

        /// <summary>Throws NoSuchMethodException: a stand-in class has no Java methods.</summary>
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes) => throw new NoSuchMethodException(name);

        /// <summary>Throws NoSuchFieldException: a stand-in class has no Java fields.</summary>
        public Reflect.Field GetDeclaredField(string name) => throw new NoSuchFieldException(name);
    }

    /// <summary>java.lang.ClassNotFoundException.</summary>
    public class ClassNotFoundException : System.Exception
    {
        /// <summary>Names the missing class.</summary>
        public ClassNotFoundException(string message) : base(message) { }
    }

    /// <summary>java.lang.NoSuchMethodException.</summary>
    public class NoSuchMethodException : System.Exception
    {
        /// <summary>Names the missing method.</summary>
        public NoSuchMethodException(string message) : base(message) { }
    }

    /// <summary>java.lang.NoSuchFieldException.</summary>
    public class NoSuchFieldException : System.Exception
    {
        /// <summary>Names the missing field.</summary>
        public NoSuchFieldException(string message) : base(message) { }
    }

    /// <summary>java.lang.Runnable.</summary>
    public interface IRunnable : Android.Runtime.IJavaObject
    {
        /// <summary>Runs the work.</summary>
        void Run();
    }

    /// <summary>A Runnable around a .NET action.</summary>
    public class Runnable : Object, IRunnable
    {
        private readonly Action action;

        /// <summary>Wraps the action.</summary>
        public Runnable(Action action) { this.action = action; }

        /// <summary>Runs the action.</summary>
        public void Run() => action();
    }
}

namespace Java.Lang.Reflect
{
    /// <summary>java.lang.reflect.Method; only ever obtained from a Class, which has none here.</summary>
    public sealed class Method : Java.Lang.Object
    {
        private Method() { }

        /// <summary>Invokes the method.</summary>
        public Java.Lang.Object Invoke(Java.Lang.Object receiver, params Java.Lang.Object[] args) => throw new NotSupportedException();
    }

    /// <summary>java.lang.reflect.Field; only ever obtained from a Class, which has none here.</summary>
    public sealed class Field : Java.Lang.Object
    {
        private Field() { }

        /// <summary>Reads the field as an int.</summary>
        public int GetInt(Java.Lang.Object receiver) => throw new NotSupportedException();
    }
}

namespace Java.Lang.Annotation
{
    /// <summary>java.lang.annotation.Annotation; here only so that the namespace a using names exists.</summary>
    public interface IAnnotation
    {
    }
}
