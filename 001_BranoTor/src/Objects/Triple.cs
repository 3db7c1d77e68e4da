using System;

namespace BranoTor.Objects
{
    class Triple
    {
        // Deliberately not generic and not encapsulated; this is just a
        // convenience type for when you need to group together three related
        // values.
        public Object first, second, third;

        public Triple(Object f, Object s, Object t)
        {
            first = f;
            second = s;
            third = t;
        }

        /// <summary>
        /// Shows only first, and throws if first is null.
        /// </summary>
        public override string ToString()
        {
            return first.ToString();
        }
    }
}
