using System;
using System.Diagnostics.CodeAnalysis;
using GalneLor.Online;


namespace NordeTor.IOWorkers
{
    partial class IODirectory : AIOBase
    {
        /// <summary>
        /// The worker for directory control requests; its ProcessIO is defined in another part of
        /// this class.
        /// </summary>
        public IODirectory(ValueType pars) : base(pars)
        {

        }
    }
}
