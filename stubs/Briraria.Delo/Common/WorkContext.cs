// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// the work context of a thread and its head (the database session): transactions, locks,
// named commands and searches on the data file (see Data/Store.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace Briraria.Delo.Common
{
    /// <summary>Receives the rows a named command or search returns.</summary>
    public delegate void FillCallback(DataTable result);

    public interface IHead
    {
        void BeginDbTran();
        void Commit();
        void Rollback();
        /// <summary>Takes a named lock until the transaction ends.</summary>
        void GetDBLock(string id);
        int Execute(string name, CmdArguments args);
        int Execute(string name, params object[] args);
        void Fill(string name, FillCallback callback, params object[] args);
        object FetchScalar(string name, params object[] args);
        void Search(FillCallback callback, SearchArguments args);
    }

    public class WorkContext
    {
        [ThreadStatic] private static Stack<WorkContext> _stack;

        internal WorkContext(Head head) { _head = head; head.Context = this; }

        private readonly Head _head;
        public IHead Head { get { return _head; } }
        internal Head Db { get { return _head; } }
        internal int UserIsn { get; set; }

        public static WorkContext Current
        {
            get
            {
                if (_stack == null || _stack.Count == 0)
                    throw AppTrace.Err("Контекст работы с БД не открыт (Facade.Open).");
                return _stack.Peek();
            }
        }

        internal static void Push(WorkContext context)
        {
            (_stack ?? (_stack = new Stack<WorkContext>())).Push(context);
        }

        /// <summary>Closes the thread's current context (an open transaction is rolled back); the one opened before it comes back.</summary>
        public static void DropCurrent()
        {
            if (_stack == null || _stack.Count == 0) return;
            _stack.Pop()._head.Close();
        }
    }

    internal sealed class Head : IHead
    {
        [ThreadStatic] private static HashSet<Store> _heldByThread;
        private readonly Store _store;
        private readonly Stack<XDocument> _saved = new Stack<XDocument>();
        private XDocument _work;
        private IDisposable _lock;

        public Head(Store store) { _store = store; }

        public WorkContext Context { get; set; }

        public string FilesDir { get { return _store.FilesDir; } }

        public override string ToString() { return "Head(" + (_work != null ? "transaction" : "read") + ")"; }

        /// <summary>The data this head sees: its transaction's copy, or the last committed data.</summary>
        public XDocument Doc { get { return _work ?? _store.Committed(); } }

        public void BeginDbTran()
        {
            if (_work == null)
            {
                if (_heldByThread == null) _heldByThread = new HashSet<Store>();
                if (_heldByThread.Contains(_store))
                    throw AppTrace.Err("На этом потоке уже открыта транзакция в другом контексте.");
                _store.EnsureExists();
                _lock = _store.Lock();
                _heldByThread.Add(_store);
                try { _work = _store.Read(); }
                catch { Release(); throw; }
            }
            _saved.Push(new XDocument(_work));
        }

        public void Commit()
        {
            if (_work == null) return;
            _saved.Pop();
            if (_saved.Count > 0) return;
            try { _store.Write(_work); }
            finally { Release(); }
        }

        public void Rollback()
        {
            if (_work == null) return;
            _work = _saved.Pop();
            if (_saved.Count == 0) Release();
        }

        internal void Close()
        {
            if (_work != null) Release();
        }

        private void Release()
        {
            _work = null;
            _saved.Clear();
            _heldByThread.Remove(_store);
            _lock.Dispose();
            _lock = null;
        }

        /// <summary>Runs a change in the open transaction, or in one of its own.</summary>
        public T Write<T>(Func<XDocument, T> change)
        {
            BeginDbTran();
            T result;
            try { result = change(_work); }
            catch { Rollback(); throw; }
            Commit();
            return result;
        }

        public void GetDBLock(string id)
        {
            // Every transaction holds the data file's lock, which covers any named lock.
            if (_work == null)
                throw AppTrace.Err("Блокировка {0} запрошена вне транзакции.", id);
        }

        public int Execute(string name, CmdArguments args)
        {
            return Convert.ToInt32(Commands.Run(this, name, args ?? new CmdArguments()) ?? 0);
        }

        public int Execute(string name, params object[] args)
        {
            return Execute(name, CmdArguments.Positional(args));
        }

        public void Fill(string name, FillCallback callback, params object[] args)
        {
            var rows = (IEnumerable<XElement>)Commands.Run(this, name, CmdArguments.Positional(args));
            callback(EntityMeta.ToTable(rows));
        }

        public object FetchScalar(string name, params object[] args)
        {
            return Commands.Run(this, name, CmdArguments.Positional(args));
        }

        public void Search(FillCallback callback, SearchArguments args)
        {
            callback(EntityMeta.ToTable(args.Find(Doc, args.Result)));
        }
    }
}
