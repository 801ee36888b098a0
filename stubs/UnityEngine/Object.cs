// Stand-in for Unity's engine (UnityEngine.Object): identity, destroyed-equals-null semantics, Destroy, Instantiate, FindObjectOfType.
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        internal int _instanceId = NewId();
        internal bool _destroyed;
        string _name;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        internal static int NewId() { return Interlocked.Increment(ref _nextId); }

        public override int GetHashCode() { return _instanceId; }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && o == null) return false;
            return Compare(this, o);
        }

        public override string ToString() { return (name ?? "") + " (" + GetType().FullName + ")"; }

        static bool Alive(Object o) { return (object)o != null && !o._destroyed; }

        static bool Compare(Object a, Object b)
        {
            bool an = (object)a == null, bn = (object)b == null;
            if (an && bn) return true;
            if (bn) return !Alive(a);
            if (an) return !Alive(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) { return Compare(a, b); }
        public static bool operator !=(Object a, Object b) { return !Compare(a, b); }
        public static implicit operator bool(Object o) { return Alive(o); }

        // Destroyed at the end of the current (or next) frame, like Unity.
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) EngineLoop.ScheduleDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // Moves the whole root tree for any object in it, without a message; Unity warns when
            // the target is not a root GameObject or a component on one.
            go.transform.root.gameObject._scene = "DontDestroyOnLoad";
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Clone(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Cloner.Clone(original, parent); }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in EngineLoop.FindAll(typeof(T))) return (T)o;
            return null;
        }
    }
}
