/*
 * Tracks failures while a C++ module loads, and runs cleanup handlers when the application domain
 * unloads or the process exits. ModuleLoadExceptionHandlerException carries a nested exception
 * beside the primary one and writes both in ToString and in serialized form. ModuleUninitializer
 * is a single stack-based instance whose AddHandler pushes handlers under a shared lock. Its
 * constructor subscribes SingletonDomainUnload, which takes the same lock and invokes every
 * stacked handler.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace b
{

    [Serializable]
    internal class ModuleLoadException : Exception
    {
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context) {}
        public ModuleLoadException(String message, Exception innerException) : base(message, innerException) {}
        public ModuleLoadException(String message) : base(message) {}
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholders are filled in this order: {0} the exception type, {1} the message, {2} the
        /// primary (inner) exception and {3} the nested exception.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private Exception nestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // Reads back the key that GetObjectData writes, so the two key strings must stay
            // identical.
            NestedException = (Exception) info.GetValue("NestedException", typeof(Exception));
        }
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) :
            base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException
        {
            get => nestedException;
            set => nestedException = value;
        }

        /// <summary>
        /// A null message or exception becomes an empty string, so the start and end markers still
        /// print around empty sections.
        /// </summary>
        public override string ToString() => 
            string.Format(formatString, new object[4]
            {
                GetType(),
                Message == null ? string.Empty : Message,
                InnerException == null ? string.Empty : InnerException.ToString(),
                NestedException == null ? string.Empty : NestedException.ToString()
            });

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored under the key that the serialization constructor reads.
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }
    }


    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Guards the stack so that AddHandler and SingletonDomainUnload, which may run on
        /// different threads, never touch it at the same time.
        /// </summary>
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // Set by Monitor.Enter only once the lock is held, so the finally block releases only
            // a lock that was actually acquired.
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler ahead of time so it can be invoked later inside
                // SingletonDomainUnload's constrained region.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(@lock);
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the instance, so it exists before any caller can reach
            // AddHandler through _ModuleUninitializer.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // The same delegate is subscribed to both DomainUnload and ProcessExit, so either
            // event runs the stacked handlers.
            EventHandler h = SingletonDomainUnload;
            AppDomain.CurrentDomain.DomainUnload += h;
            AppDomain.CurrentDomain.ProcessExit += h;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Enumerating a Stack yields the newest entry first, so handlers run in reverse
                // order of registration; for example, pushing A then B runs B before A.
                IEnumerator enumerator = GetEnumerator();
                try
                {
                    // Each entry is cast to EventHandler, the only type AddHandler pushes, and is
                    // called with the unload event's own source and arguments.
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler) enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    // Disposes the enumerator if it supports IDisposable, as a foreach loop would.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(@lock);
            }
        }
    }
}
