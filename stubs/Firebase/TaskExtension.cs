// Stand-in for Firebase's task extensions: the continuation runs on the engine's main thread, here
// the frame loop's scheduler, which is current while the loop runs the caller.
using System;
using System.Threading.Tasks;

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        public static Task ContinueWithOnMainThread(this Task task, Action<Task> continuation)
        {
            return task.ContinueWith(continuation, TaskScheduler.Current);
        }

        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            return task.ContinueWith(continuation, TaskScheduler.Current);
        }
    }
}
