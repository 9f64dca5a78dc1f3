/*
 * Defers calling the supplied factory until Value is first read, then caches and returns that same
 * result on every later read.
 */
using System;

namespace SharpCompress
{
    public class Lazy<T>
    {
        private readonly Func<T> _lazyFunc;

        private bool _evaluated;
        private T _value;


        public Lazy(Func<T> lazyFunc)
        {
            _lazyFunc = lazyFunc;
        }

        public T Value
        {
            get
            {
                // A separate flag is used instead of a null check, so a null or default result is
                // also cached and not recomputed.
                if (!_evaluated)
                {
                    _value = _lazyFunc();
                    _evaluated = true;
                }

                return _value;
            }
        }
    }
}
