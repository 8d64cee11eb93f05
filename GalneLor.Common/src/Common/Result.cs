/*
 * Carries a numeric code, a payload object and an optional server exception.
 */
using System;

namespace GalneLor.Common
{
    public class Result
    {
        public int code { get; set; }

        public Object obj { get; set; }

        public ServerException ServerEx { get; set; }

        /// <summary>
        /// Two results are equal when their codes match and their payloads are both null or Equals
        /// each other; ServerEx is ignored.
        /// </summary>
        public override bool Equals(Object _obj)
        {
            if (_obj == null)
                return false;

            Result p = _obj as Result;
            if ((Object)p == null)
            {
                return false;
            }

            if (code == p.code)
            {
                if (obj == null)
                    return obj == p.obj;
                else
                    return obj.Equals(p.obj);
            }
            
            return false;
        }

        public bool Equals(Result p)
        {
            return this.Equals((Object)p);
        }

        /// <summary>
        /// Mirrors Equals: the code hash alone for a null payload, otherwise XORed with the payload
        /// hash, so equal results hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            if (obj == null)
            {
                return code.GetHashCode();
            }
            else
            {
                return code.GetHashCode() ^ obj.GetHashCode();
            }
        }
    }
}
