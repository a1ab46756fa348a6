// Stand-in for the Unity player's start, which the example and the tests both play.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Player
    {
        /// <summary>
        /// As Unity does on its main thread: calls every BeforeSceneLoad hook in scripts, then runs
        /// the scene and the work posted to the main thread until the scene ends, rethrowing its
        /// failure.
        /// </summary>
        public static void Run(Assembly scripts, Func<Task> scene)
        {
            var previous = SynchronizationContext.Current;
            var main = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(main);
            try
            {
                foreach (var type in scripts.GetTypes())
                {
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.BeforeSceneLoad)
                        {
                            method.Invoke(null, null);
                        }
                    }
                }

                var task = scene();
                // Wakes the loop once the scene ends, on whatever thread it ends.
                task.ContinueWith(_ => main.Post(_ => { }, null), TaskScheduler.Default);
                while (!task.IsCompleted)
                {
                    main.RunNext();
                }

                task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new();

            public override void Post(SendOrPostCallback callback, object state) => queue.Add((callback, state));

            public void RunNext()
            {
                var (callback, state) = queue.Take();
                callback(state);
            }
        }
    }
}
