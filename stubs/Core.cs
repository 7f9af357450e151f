// Stand-in for the fitting program's infrastructure (MelneTia.Components.Core):
// the driver worker thread, the reflection helper that creates driver proxies, and the [Proxy] marker.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace MelneTia.Components.Core
{
    /// <summary>A worker thread that runs queued calls one after another, in order.</summary>
    public class InvokeQueueThread
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        private int executedCount;

        public InvokeQueueThread()
        {
            thread = new Thread(() => { foreach (var call in queue.GetConsumingEnumerable()) call(); });
            thread.IsBackground = true;
            thread.Name = "Driver thread";
            thread.Start();
        }

        /// <summary>Number of calls this thread has run.</summary>
        public int ExecutedCount { get { return executedCount; } }

        public void Invoke(Action call)
        {
            Invoke<object>(() => { call(); return null; });
        }

        /// <summary>Runs the call on the worker thread and hands back its result or its exception.</summary>
        public T Invoke<T>(Func<T> call)
        {
            if (Thread.CurrentThread == thread)
            {
                Interlocked.Increment(ref executedCount);
                return call();
            }
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() =>
                {
                    try { result = call(); }
                    catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                    Interlocked.Increment(ref executedCount);
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                error.Throw();
            return result;
        }
    }

    public static class Reflector
    {
        /// <summary>Loads the named type, which must derive from <paramref name="baseType"/>, and calls its constructor matching the arguments.</summary>
        public static object CreateInstance(string typeName, Type baseType, params object[] args)
        {
            var type = Type.GetType(typeName, true);
            if (!baseType.IsAssignableFrom(type))
                throw new InvalidCastException(typeName + " does not derive from " + baseType.FullName + ".");
            try
            {
                return Activator.CreateInstance(type, args);
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>Marks a driver method that the generated proxy runs on the driver thread.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ProxyAttribute : Attribute
    {
    }
}
