// Stand-in for ILRuntime's interpreter: only its stack. No IL is interpreted here; the stack is
// what CLR redirections and field bindings read their arguments from and write results to.
using System;
using System.Runtime.InteropServices;
using ILRuntime.Other;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Intepreter
{
    public unsafe class ILIntepreter : IDisposable
    {
        const int StackSize = 256;

        public ILRuntime.Runtime.Enviorment.AppDomain AppDomain { get; private set; }
        public StackObject* StackBase { get; private set; }
        public UncheckedList<object> ManagedStack { get; } = new UncheckedList<object>();

        public ILIntepreter(ILRuntime.Runtime.Enviorment.AppDomain domain)
        {
            AppDomain = domain;
            StackBase = (StackObject*)Marshal.AllocHGlobal(sizeof(StackObject) * StackSize);
            new Span<byte>(StackBase, sizeof(StackObject) * StackSize).Clear();
        }

        public void Dispose()
        {
            if (StackBase != null)
                Marshal.FreeHGlobal((IntPtr)StackBase);
            StackBase = null;
        }

        public static StackObject* Minus(StackObject* a, int b)
        {
            return (StackObject*)((long)a - sizeof(StackObject) * b);
        }

        public static StackObject* PushNull(StackObject* esp)
        {
            esp->ObjectType = ObjectTypes.Null;
            esp->Value = -1;
            esp->ValueLow = 0;
            return esp + 1;
        }

        /// <summary>Pushes a value: primitives and enums inline, anything else on the managed stack.</summary>
        public static StackObject* PushObject(StackObject* esp, UncheckedList<object> mStack, object obj, bool isBox = false)
        {
            if (obj == null)
                return PushNull(esp);
            if (!isBox && (obj.GetType().IsPrimitive || obj is Enum))
            {
                switch (obj)
                {
                    case long l:
                        esp->ObjectType = ObjectTypes.Long;
                        *(long*)&esp->Value = l;
                        break;
                    case ulong ul:
                        esp->ObjectType = ObjectTypes.Long;
                        *(ulong*)&esp->Value = ul;
                        break;
                    case float f:
                        esp->ObjectType = ObjectTypes.Float;
                        *(float*)&esp->Value = f;
                        break;
                    case double d:
                        esp->ObjectType = ObjectTypes.Double;
                        *(double*)&esp->Value = d;
                        break;
                    case bool b:
                        esp->ObjectType = ObjectTypes.Integer;
                        esp->Value = b ? 1 : 0;
                        break;
                    default:
                        esp->ObjectType = ObjectTypes.Integer;
                        esp->Value = Convert.ToInt32(obj);
                        break;
                }
                return esp + 1;
            }
            esp->ObjectType = ObjectTypes.Object;
            esp->Value = mStack.Count;
            mStack.Add(obj);
            return esp + 1;
        }

        /// <summary>Releases a slot once its value has been read; the top object leaves the managed stack.</summary>
        public void Free(StackObject* esp)
        {
            if (esp->ObjectType == ObjectTypes.Object)
            {
                int idx = esp->Value;
                if (idx == ManagedStack.Count - 1)
                    ManagedStack.RemoveAt(idx);
                else if (idx >= 0 && idx < ManagedStack.Count)
                    ManagedStack[idx] = null;
            }
            PushNull(esp);
        }
    }
}
