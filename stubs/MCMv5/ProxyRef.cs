// Small stand-in replacement for the MCM v5 settings library: a value reached through a getter and a setter.
using System;

namespace MCM.Common
{
    public class ProxyRef<T>
    {
        private readonly Func<T> _getter;
        private readonly Action<T> _setter;

        public ProxyRef(Func<T> getter, Action<T> setter)
        {
            _getter = getter ?? throw new ArgumentNullException(nameof(getter));
            _setter = setter;
        }

        public T Value
        {
            get { return _getter(); }
            set { _setter?.Invoke(value); }
        }
    }
}
