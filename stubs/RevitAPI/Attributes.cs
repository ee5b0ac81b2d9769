// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System;

namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual }

[AttributeUsage(AttributeTargets.Class)]
public sealed class TransactionAttribute(TransactionMode mode) : Attribute
{
    public TransactionMode Mode { get; } = mode;
}
