// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Autodesk.Revit.DB;

/// <summary>An in-memory model: elements are added with <see cref="AddElement{T}"/> and get ids from 1000 up.</summary>
public class Document
{
    private readonly List<Element> _elements = [];
    private readonly Dictionary<long, Element> _byId = [];
    private readonly List<TransactionBase> _transactions = [];
    private long _nextId = 1000;

    public Document()
    {
        ProjectInformation = AddElement(new ProjectInfo { Name = "Project Information" });
    }

    public string Title { get; set; } = string.Empty;
    public Guid CreationGUID { get; set; } = Guid.NewGuid();
    public ApplicationServices.Application Application { get; set; } = new();
    public ProjectInfo ProjectInformation { get; }

    /// <summary>Named DWG export setups, as <see cref="BaseExportOptions.GetPredefinedSetupNames"/> lists them.</summary>
    public IDictionary<string, DWGExportOptions> DwgExportSetups { get; } = new Dictionary<string, DWGExportOptions>();

    /// <summary>Every transaction, group and sub-transaction made on this document, in creation order.</summary>
    public IReadOnlyList<TransactionBase> Transactions => _transactions;

    internal IReadOnlyList<Element> Elements => _elements;

    /// <summary>Stores the element, gives it the next id and returns it.</summary>
    public T AddElement<T>(T element) where T : Element
    {
        ArgumentNullException.ThrowIfNull(element);
        if (element.Document is not null)
            throw new InvalidOperationException("The element already belongs to a document.");
        element.Id = new ElementId(_nextId++);
        element.Document = this;
        _elements.Add(element);
        _byId[element.Id.Value] = element;
        return element;
    }

    public Element? GetElement(ElementId? id) =>
        id is not null && _byId.TryGetValue(id.Value, out var element) ? element : null;

    public void Regenerate()
    {
    }

    internal void Record(TransactionBase transaction) => _transactions.Add(transaction);

    /// <summary>Stand-in renderer: writes one placeholder text file "&lt;FileName&gt;.pdf" naming the sheets.</summary>
    public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
    {
        var name = string.IsNullOrWhiteSpace(options.FileName) ? Title : options.FileName;
        return WritePlaceholder(folder, name + ".pdf", viewIds,
            $"Paper format: {options.PaperFormat}", $"Orientation: {options.PaperOrientation}");
    }

    /// <summary>Stand-in renderer: writes one placeholder text file "&lt;name&gt;.dwg" naming the sheets.</summary>
    public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) =>
        WritePlaceholder(folder, name + ".dwg", views,
            "Paper format: none (DWG)", $"File version: {options.FileVersion}");

    private bool WritePlaceholder(string folder, string fileName, IEnumerable<ElementId>? ids, params string[] lines)
    {
        var sheets = new List<ViewSheet>();
        foreach (var id in ids ?? [])
        {
            if (GetElement(id) is not ViewSheet sheet) return false;
            sheets.Add(sheet);
        }
        if (sheets.Count == 0) return false;

        var text = new StringBuilder();
        text.AppendLine("Placeholder written by the Revit API stand-in; it is not a real drawing.");
        foreach (var line in lines) text.AppendLine(line);
        foreach (var sheet in sheets) text.AppendLine($"Sheet: {sheet.SheetNumber} - {sheet.Name}");

        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, fileName), text.ToString());
        return true;
    }
}
