// Stands in for UniRx: AsObservable() on an engine AsyncOperation, whose Subscribe callback runs when
// the operation completes (for a scene load: after the scene's Awake, before its Start).
using System;
using UnityEngine;

namespace UniRx
{
    public static class AsyncOperationExtensions
    {
        public static OperationObservable AsObservable(this AsyncOperation operation) => new OperationObservable(operation);
    }

    public sealed class OperationObservable
    {
        readonly AsyncOperation operation;
        internal OperationObservable(AsyncOperation operation) { this.operation = operation; }

        public IDisposable Subscribe(Action<AsyncOperation> onNext)
        {
            var subscription = new Subscription();
            Action<AsyncOperation> call = op => { if (!subscription.disposed) onNext(op); };
            if (operation.isDone) call(operation); else operation.completed += call;
            return subscription;
        }

        sealed class Subscription : IDisposable
        {
            public bool disposed;
            public void Dispose() => disposed = true;
        }
    }
}

// The files name these namespaces and use nothing from them; a namespace exists in an assembly only
// through a type, hence the markers.
namespace UniRx.Async { public static class AsyncNamespace { } }
namespace UniRx.Triggers { public static class TriggersNamespace { } }
