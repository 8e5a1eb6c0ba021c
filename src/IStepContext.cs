/*
 * Wraps the host's positional object array and exposes each slot through a typed member. Each call
 * casts its slot to the expected delegate and invokes it, so the host must fill slots 0 to 8 in
 * exactly this order and shape. A wrong type only surfaces as an InvalidCastException when that
 * member is used.
 */
using System;
using System.Collections.Generic;

namespace PatentRuntime
{
    public sealed class IStepContext
    {
        private readonly object[] bridge;
        public IStepContext(object[] value) { bridge = value; }
        public object NativeContext { get { return bridge[0]; } }
        public string ActionId { get { return (string)bridge[1]; } }
        public object ActionTrigger { get { return bridge[2]; } }

        public object GetVarValue(string key)
        {
            return ((Func<string, object>)bridge[3])(key);
        }

        public void SetVarValue(string key, object value)
        {
            ((Action<string, object>)bridge[4])(key, value);
        }

        public IDictionary<string, object> RunSp(string name, IDictionary<string, object> args)
        {
            return ((Func<string, IDictionary<string, object>, IDictionary<string, object>>)bridge[5])(name, args);
        }

        public void WriteCache(string key, object value, int seconds)
        {
            ((Action<string, object, int>)bridge[6])(key, value, seconds);
        }

        public object RemoveCache(string key)
        {
            return ((Func<string, object>)bridge[7])(key);
        }

        public T ReadCache<T>(string key, T fallback)
        {
            object value = ((Func<string, object, object>)bridge[8])(key, fallback);
            // A returned value that is not a T, including null, yields the fallback instead of a
            // failed cast.
            return value is T ? (T)value : fallback;
        }
    }
}
