// Stand-in for the Godot 4 engine API, written for this project; not Godot's code.
// The few interop names that Godot's source generators write into the scripts' partial classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.NativeInterop
{
    public enum godot_bool : byte { False, True }

    public static class GodotBoolExtensions
    {
        public static godot_bool ToGodotBool(this bool value) => value ? godot_bool.True : godot_bool.False;
    }

    public readonly struct godot_string_name
    {
        internal readonly StringName Name;
        internal godot_string_name(StringName name) { Name = name; }
    }

    public readonly struct godot_variant
    {
        internal readonly object? Obj;
        internal godot_variant(object? obj) { Obj = obj; }
    }

    public readonly struct NativeVariantPtrArgs
    {
        private readonly Variant[] _args;
        internal NativeVariantPtrArgs(Variant[] args) { _args = args; }
        public int Count => _args.Length;
        public godot_variant this[int index] => new(_args[index].Obj);
        internal object?[] Objects => _args.Select(a => a.Obj).ToArray();
    }

    public static class VariantUtils
    {
        public static T ConvertTo<T>(in godot_variant v) => new Variant(v.Obj).As<T>();
        public static godot_variant CreateFrom<T>(in T value) => new(value);
        public static Collections.Array<T> ConvertToArray<T>(in godot_variant v) => ConvertTo<Collections.Array<T>>(v);
        public static godot_variant CreateFromArray<T>(Collections.Array<T> value) => new(value);
        public static T[] ConvertToSystemArrayOfGodotObject<T>(in godot_variant v) where T : GodotObject => ConvertTo<T[]>(v);
        public static godot_variant CreateFromSystemArrayOfGodotObject<T>(T[] value) where T : GodotObject => new(value);
    }

    public static class NativeFuncs
    {
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) { }
    }
}

namespace Godot.Bridge
{
    public class PropertyInfo
    {
        public PropertyInfo(Variant.Type type, StringName name, PropertyHint hint, string hintString,
            PropertyUsageFlags usage, bool exported, StringName? className = null) { }
    }

    public class MethodInfo
    {
        public MethodInfo(StringName name, PropertyInfo returnVal, MethodFlags flags, List<PropertyInfo>? arguments,
            List<Variant>? defaultArguments) { }
    }

    public class GodotSerializationInfo
    {
        private readonly Dictionary<StringName, Variant> _properties = new();
        private readonly Dictionary<StringName, Delegate?> _delegates = new();
        public void AddProperty(StringName name, Variant value) => _properties[name] = value;
        public bool TryGetProperty(StringName name, out Variant value) => _properties.TryGetValue(name, out value);
        public void AddSignalEventDelegate(StringName name, Delegate? eventDelegate) => _delegates[name] = eventDelegate;

        public bool TryGetSignalEventDelegate<T>(StringName name, out T? value) where T : Delegate
        {
            value = _delegates.GetValueOrDefault(name) as T;
            return value != null;
        }
    }

    public static class ManagedCallbacks
    {
        public static void Create(IntPtr outManagedCallbacks) { }
    }

    public static class ScriptManagerBridge
    {
        /// <summary>
        /// In this stub, registers nothing, whereas Godot's bridge looks up the assembly's script
        /// classes for the engine.
        /// </summary>
        public static void LookupScriptsInAssembly(Assembly assembly) { }
    }

    public class GodotDllImportResolver
    {
        public GodotDllImportResolver(IntPtr godotDllHandle) { }
        /// <summary>
        /// Always gives IntPtr.Zero, so no library is resolved; Godot's resolver hands back the
        /// engine's own handle for its native library.
        /// </summary>
        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) => IntPtr.Zero;
    }
}
