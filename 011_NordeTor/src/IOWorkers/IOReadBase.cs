using System;
using GalneLor.Online;

namespace NordeTor.IOWorkers
{
    abstract class IOReadBase : AIOBase
    {
        private long currlen;
        unsafe private uint *plen;
        unsafe private byte *currbuf;

        /// <summary>
        /// Stores the read position, a pointer to the length to update, and the current buffer
        /// position for the read in progress.
        /// </summary>
        unsafe private void SetPars(long nstart, uint* nlen, byte* ncurrbuf)
        {
            currlen = nstart;
            plen = nlen;
            currbuf = ncurrbuf;
        }

        public IOReadBase(ValueType pars) : base(pars)
        {

        }
    }
}
