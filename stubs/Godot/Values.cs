// Stand-in for the Godot 4 engine API, written for this project; not Godot's code.
using System;
using System.Collections.Generic;
using Godot.NativeInterop;

namespace Godot
{
    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _name;
        public StringName(string name) { _name = name ?? ""; }
        public bool IsEmpty => _name.Length == 0;
        public static implicit operator StringName(string s) => new(s);
        public static implicit operator string(StringName? s) => s?._name;
        public static bool operator ==(StringName? a, StringName? b) => a?._name == b?._name;
        public static bool operator !=(StringName? a, StringName? b) => !(a == b);
        public static bool operator ==(in godot_string_name a, StringName? b) => a.Name == b;
        public static bool operator !=(in godot_string_name a, StringName? b) => !(a == b);
        public bool Equals(StringName? o) => this == o;
        public override bool Equals(object? o) => o is StringName s && this == s;
        public override int GetHashCode() => _name.GetHashCode();
        public override string ToString() => _name;
    }

    public sealed class NodePath
    {
        private readonly string _path;
        public NodePath(string path) { _path = path ?? ""; }
        public static implicit operator NodePath(string s) => new(s);
        public override string ToString() => _path;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class SignalAttribute : Attribute { }

    public enum Error { Ok }
    public enum HorizontalAlignment { Left, Center, Right, Fill }
    public enum PropertyHint { None }
    [Flags] public enum PropertyUsageFlags { None }
    [Flags] public enum MethodFlags { Normal = 1 }

    /// <summary>A value of any type the scripts hand to the engine; it holds the value as it is.</summary>
    public readonly struct Variant
    {
        /// <summary>
        /// Holds only a few of Godot's variant types; Godot's enum has many more, such as Color and
        /// Object.
        /// </summary>
        public enum Type { Nil, Bool, Int, Float, String, Vector2, Vector2I }

        internal readonly object? Obj;
        internal Variant(object? obj) { Obj = obj; }

        public static Variant From<T>(T value) => new(value);
        public static Variant CreateFrom<T>(T value) => new(value);
        public T As<T>() => (T)ConvertTo(Obj, typeof(T))!;
        public Collections.Array<T> AsGodotArray<T>() => As<Collections.Array<T>>();
        public T[] AsGodotObjectArray<T>() where T : GodotObject => As<T[]>();
        public override string ToString() => Obj?.ToString() ?? "<null>";

        /// <summary>
        /// Converts a held value to the asked type: numbers, enums and names convert, an engine object of
        /// another class throws as a cast does, another object gives null.
        /// </summary>
        internal static object? ConvertTo(object? o, System.Type type)
        {
            if (o is null) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(o)) return o;
            if (o is GodotObject && typeof(GodotObject).IsAssignableFrom(type))
                throw new InvalidCastException($"{o.GetType().Name} is not a {type.Name}.");
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(o));
            if (t == typeof(StringName)) return new StringName(o.ToString()!);
            if (t == typeof(string)) return o.ToString();
            if (t.IsPrimitive && o is IConvertible) return Convert.ChangeType(o, t);
            return t.IsValueType ? Activator.CreateInstance(t) : null;
        }

        public static implicit operator Variant(bool v) => new(v);
        public static implicit operator Variant(int v) => new(v);
        public static implicit operator Variant(float v) => new(v);
        public static implicit operator Variant(double v) => new(v);
        public static implicit operator Variant(string v) => new(v);
        public static implicit operator Variant(StringName v) => new(v);
        public static implicit operator Variant(Vector2 v) => new(v);
        public static implicit operator Variant(Vector2I v) => new(v);
        public static implicit operator Variant(Color v) => new(v);
        public static implicit operator Variant(GodotObject v) => new(v);
        public static explicit operator bool(Variant v) => v.As<bool>();
        public static explicit operator int(Variant v) => v.As<int>();
        public static explicit operator float(Variant v) => v.As<float>();
    }

    /// <summary>A method of an object by name; it runs through the script's generated method code.</summary>
    public readonly struct Callable
    {
        public GodotObject Target { get; }
        public StringName Method { get; }

        public Callable(GodotObject target, StringName method) { Target = target; Method = method; }

        public Variant Call(params Variant[] args) =>
            Target.InvokeGodotClassMethod(new godot_string_name(Method), new NativeVariantPtrArgs(args), out var ret)
                ? new Variant(ret.Obj)
                : throw new InvalidOperationException($"Method '{Method}' not found on {Target}.");
    }

    public static class ProjectSettings
    {
        private static readonly Dictionary<string, Variant> _settings = new()
        {
            ["physics/2d/default_gravity"] = 980.0,
        };

        /// <summary>
        /// Only the default 2D gravity is held, so any other name gives defaultValue, where Godot
        /// reads the project's own settings.
        /// </summary>
        public static Variant GetSetting(string name, Variant defaultValue = default) =>
            _settings.TryGetValue(name, out var v) ? v : defaultValue;
    }

    public static class GD
    {
        public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    }
}

namespace Godot.Collections
{
    public class Array<T> : List<T>
    {
        public Array() { }
        public Array(IEnumerable<T> items) : base(items) { }
    }

    public class Array : List<Variant> { }

    public class Dictionary
    {
        private readonly Dictionary<object, Variant> _items = new();
        public Variant this[Variant key]
        {
            // A missing key gives an empty Variant here, whereas Godot's dictionary indexer throws
            // KeyNotFoundException.
            get => _items.GetValueOrDefault(key.Obj!);
            set => _items[key.Obj!] = value;
        }
    }
}
