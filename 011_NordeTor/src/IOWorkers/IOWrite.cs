using System;
using System.Diagnostics.CodeAnalysis;
using GalneLor.Online;


namespace NordeTor.IOWorkers
{
    partial class IOWrite : AIOBase
    {
        /// <summary>
        /// The worker for write requests; its ProcessIO is defined in another part of this class.
        /// </summary>
        public IOWrite(ValueType pars) : base(pars)
        {

        }
    }
}
