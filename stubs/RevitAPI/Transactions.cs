// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System;

namespace Autodesk.Revit.DB;

public enum TransactionStatus { NotStarted, Started, Committed, Assimilated, RolledBack }

/// <summary>
/// What Transaction, TransactionGroup and SubTransaction share: they only record their state (model
/// changes are not undone). Disposing one that is still started rolls it back. The document lists them.
/// </summary>
public abstract class TransactionBase : IDisposable
{
    protected TransactionBase(Document document, string name)
    {
        ArgumentNullException.ThrowIfNull(document);
        Name = name;
        document.Record(this);
    }

    public string Name { get; }
    public TransactionStatus Status { get; private set; }

    public bool HasStarted() => Status == TransactionStatus.Started;

    public TransactionStatus Start()
    {
        if (Status != TransactionStatus.NotStarted)
            throw new InvalidOperationException($"'{Name}' has already been started.");
        return Status = TransactionStatus.Started;
    }

    public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

    protected TransactionStatus End(TransactionStatus status)
    {
        if (Status != TransactionStatus.Started)
            throw new InvalidOperationException($"'{Name}' is not started.");
        return Status = status;
    }

    public void Dispose()
    {
        if (HasStarted()) Status = TransactionStatus.RolledBack;
    }
}

public sealed class Transaction(Document document, string name) : TransactionBase(document, name)
{
    public TransactionStatus Commit() => End(TransactionStatus.Committed);
}

public sealed class TransactionGroup(Document document, string name) : TransactionBase(document, name)
{
    public TransactionStatus Assimilate() => End(TransactionStatus.Assimilated);
}

public sealed class SubTransaction(Document document) : TransactionBase(document, string.Empty)
{
    public TransactionStatus Commit() => End(TransactionStatus.Committed);
}
