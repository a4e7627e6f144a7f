// Stand-in for Windows.Foundation (WinRT): the async operation Ocr.Await waits on. The work
// runs on a pool thread; Completed fires once, also when it is set after the work finished.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
    }

    internal class Operation<TResult> : IAsyncOperation<TResult>
    {
        private readonly object gate = new object();
        private AsyncOperationCompletedHandler<TResult> completed;
        private TResult result;

        public AsyncStatus Status { get; private set; }
        public Exception ErrorCode { get; private set; }

        public Operation(Func<TResult> work)
        {
            Task.Run(delegate
            {
                var status = AsyncStatus.Completed;
                try { result = work(); }
                catch (Exception e) { ErrorCode = e; status = AsyncStatus.Error; }
                AsyncOperationCompletedHandler<TResult> h;
                // One lock for status and handler, so exactly one side fires it.
                lock (gate) { Status = status; h = completed; }
                if (h != null) h(this, status);
            });
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set
            {
                bool done;
                lock (gate) { completed = value; done = Status != AsyncStatus.Started; }
                if (done) value(this, Status);
            }
        }

        public TResult GetResults()
        {
            if (ErrorCode != null) throw ErrorCode;
            return result;
        }
    }
}
