// Stand-in for ILRuntime's AppDomain: keeps the CLR redirections and field accessors that the
// generated bindings register, and loads a hotfix assembly with the BCL (no IL interpreter).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using ILRuntime.CLR.Method;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Other;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Enviorment
{
    public unsafe delegate StackObject* CLRRedirectionDelegate(ILIntepreter intp, StackObject* esp, UncheckedList<object> mStack, CLRMethod method, bool isNewObj);
    public delegate object CLRFieldGetterDelegate(ref object target);
    public delegate void CLRFieldSetterDelegate(ref object target, object value);
    public unsafe delegate StackObject* CLRFieldBindingDelegate(ref object target, ILIntepreter intp, StackObject* esp, UncheckedList<object> mStack);

    public class AppDomain
    {
        public Dictionary<MethodBase, CLRRedirectionDelegate> RedirectMap { get; } = new Dictionary<MethodBase, CLRRedirectionDelegate>();
        public Dictionary<FieldInfo, CLRFieldGetterDelegate> FieldGetterMap { get; } = new Dictionary<FieldInfo, CLRFieldGetterDelegate>();
        public Dictionary<FieldInfo, CLRFieldSetterDelegate> FieldSetterMap { get; } = new Dictionary<FieldInfo, CLRFieldSetterDelegate>();
        public Dictionary<FieldInfo, KeyValuePair<CLRFieldBindingDelegate, CLRFieldBindingDelegate>> FieldBindingMap { get; } = new Dictionary<FieldInfo, KeyValuePair<CLRFieldBindingDelegate, CLRFieldBindingDelegate>>();
        public Dictionary<Type, Func<int, object>> CreateArrayInstanceMap { get; } = new Dictionary<Type, Func<int, object>>();

        /// <summary>Types of the loaded hotfix assemblies by full name.</summary>
        public Dictionary<string, IType> LoadedTypes { get; } = new Dictionary<string, IType>();

        // A binding whose member lookup found nothing (null) registers nothing; the first
        // registration of a member wins, as in ILRuntime.
        public void RegisterCLRMethodRedirection(MethodBase mi, CLRRedirectionDelegate func)
        {
            if (mi != null && !RedirectMap.ContainsKey(mi))
                RedirectMap[mi] = func;
        }

        public void RegisterCLRFieldGetter(FieldInfo f, CLRFieldGetterDelegate getter)
        {
            if (f != null && !FieldGetterMap.ContainsKey(f))
                FieldGetterMap[f] = getter;
        }

        public void RegisterCLRFieldSetter(FieldInfo f, CLRFieldSetterDelegate setter)
        {
            if (f != null && !FieldSetterMap.ContainsKey(f))
                FieldSetterMap[f] = setter;
        }

        public void RegisterCLRFieldBinding(FieldInfo f, CLRFieldBindingDelegate copyToStack, CLRFieldBindingDelegate assignFromStack)
        {
            if (f != null && !FieldBindingMap.ContainsKey(f))
                FieldBindingMap[f] = new KeyValuePair<CLRFieldBindingDelegate, CLRFieldBindingDelegate>(copyToStack, assignFromStack);
        }

        public void RegisterCLRCreateArrayInstance(Type t, Func<int, object> createArray)
        {
            if (t != null && !CreateArrayInstanceMap.ContainsKey(t))
                CreateArrayInstanceMap[t] = createArray;
        }

        /// <summary>Loads a hotfix DLL; a stream that is not a valid assembly throws BadImageFormatException.</summary>
        public void LoadAssembly(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;
            var asm = new AssemblyLoadContext("hotfix", true).LoadFromStream(ms);
            foreach (var t in asm.GetTypes())
                LoadedTypes[t.FullName] = new CLRType(t);
        }
    }
}
