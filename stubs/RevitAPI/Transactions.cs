// Stand-in for the Revit API (RevitAPI.dll): Transaction, SubTransaction and failure handling.
namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }

    /// <summary>No failures are produced here, so the accessor is empty.</summary>
    public class FailuresAccessor
    {
        internal FailuresAccessor(Document document) { Document = document; }
        public Document Document { get; }
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>();
        /// <summary>
        /// This does nothing here; in Revit it removes the given warning from the failures of the
        /// transaction being committed.
        /// </summary>
        public void DeleteWarning(FailureMessageAccessor failure) { }
    }

    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor() { }
        /// <summary>
        /// This is fixed at Warning in this stub, while Revit returns the real severity of each
        /// failure message.
        /// </summary>
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal FailureHandlingOptions() { }
        public IFailuresPreprocessor FailuresPreprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            FailuresPreprocessor = preprocessor;
            return this;
        }
    }

    /// <summary>
    /// One open transaction per document (a second Start throws, as in Revit). While it is open
    /// Document.IsModifiable is true; RollBack (or Dispose without Commit) undoes the changes made in it.
    /// Every Start/Commit/RollBack is written to Document.TransactionLog as "Start:name" etc.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;
        private readonly string name;
        private FailureHandlingOptions options = new FailureHandlingOptions();
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
            this.name = name;
        }


        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("The transaction has no name.");
            if (document.OpenTransaction != null) throw new InvalidOperationException("Starting a new transaction is not permitted: another transaction is open in this document.");
            if (document.IsReadOnly) throw new InvalidOperationException("The document is read-only.");
            document.OpenTransaction = this;
            document.UndoLog.Clear();
            document.TransactionLog.Add("Start:" + name);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            RequireOpen();
            var result = options.FailuresPreprocessor?.PreprocessFailures(new FailuresAccessor(document));
            if (result == FailureProcessingResult.ProceedWithRollBack) return RollBack();
            End("Commit:");
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            RequireOpen();
            Undo(document, 0);
            End("RollBack:");
            return status = TransactionStatus.RolledBack;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => this.options = options ?? new FailureHandlingOptions();

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }

        private void RequireOpen()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started or has already ended.");
            if (document.OpenSubTransaction != null) throw new InvalidOperationException("A sub-transaction is still open.");
        }

        private void End(string verb)
        {
            document.OpenTransaction = null;
            document.UndoLog.Clear();
            document.TransactionLog.Add(verb + name);
        }

        internal static void Undo(Document document, int mark)
        {
            for (int i = document.UndoLog.Count - 1; i >= mark; i--) document.UndoLog[i]();
            document.UndoLog.RemoveRange(mark, document.UndoLog.Count - mark);
        }
    }

    /// <summary>Only inside an open Transaction; RollBack undoes just the changes made since its Start.</summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document document;
        private int mark;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { this.document = document ?? throw new ArgumentNullException(nameof(document)); }

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The sub-transaction has already been started.");
            if (document.OpenTransaction == null) throw new InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            if (document.OpenSubTransaction != null) throw new InvalidOperationException("Another sub-transaction is open.");
            document.OpenSubTransaction = this;
            mark = document.UndoLog.Count;
            document.TransactionLog.Add("Start:SubTransaction");
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            RequireOpen();
            document.OpenSubTransaction = null;
            document.TransactionLog.Add("Commit:SubTransaction");
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            RequireOpen();
            Transaction.Undo(document, mark);
            document.OpenSubTransaction = null;
            document.TransactionLog.Add("RollBack:SubTransaction");
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }

        private void RequireOpen()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has not been started or has already ended.");
        }
    }
}
