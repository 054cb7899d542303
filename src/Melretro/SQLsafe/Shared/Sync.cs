using System;

namespace Melretro.SQLsafe.Shared {
    /// <summary>
    /// A value shared between threads. Value is a field so it can be passed by ref to Interlocked;
    /// SyncRoot is the object to lock for compound updates.
    /// </summary>
    [Serializable]
    public sealed class Sync<T> {
        public T Value;

        public Sync() {
        }

        public Sync(T value) {
            Value = value;
        }

        public object SyncRoot {
            get { return this; }
        }

        public static implicit operator T(Sync<T> sync) {
            return sync.Value;
        }

        public override string ToString() {
            return Value == null ? string.Empty : Value.ToString();
        }
    }
}
