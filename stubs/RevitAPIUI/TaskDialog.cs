// Stand-in for the Revit API (RevitAPIUI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI;

public enum TaskDialogResult { None, Ok, Cancel, Close, CommandLink1, CommandLink2, CommandLink3, CommandLink4 }

public enum TaskDialogCommandLinkId { CommandLink1, CommandLink2, CommandLink3, CommandLink4 }

[Flags]
public enum TaskDialogCommonButtons
{
    None = 0,
    Ok = 1,
    Close = 2,
    Cancel = 4
}

/// <summary>
/// A dialog without a screen: it writes its texts to standard output, and the command links, if any,
/// numbered 1 to 4; it then reads one line from standard input, and a link's number picks that link.
/// </summary>
public class TaskDialog(string title)
{
    private readonly SortedDictionary<TaskDialogCommandLinkId, string> _links = [];

    public string Title { get; } = title;
    public string MainInstruction { get; set; } = string.Empty;
    public string MainContent { get; set; } = string.Empty;
    public TaskDialogCommonButtons CommonButtons { get; set; }

    public void AddCommandLink(TaskDialogCommandLinkId id, string text) => _links[id] = text;

    /// <summary>Writes the title and the text to standard output.</summary>
    public static TaskDialogResult Show(string title, string text)
    {
        Console.WriteLine(title);
        Console.WriteLine(text);
        return TaskDialogResult.Close;
    }

    /// <summary>The chosen link, or Close for any other line or at the end of input.</summary>
    public TaskDialogResult Show()
    {
        foreach (var line in new[] { Title, MainInstruction, MainContent }.Where(s => !string.IsNullOrEmpty(s)))
            Console.WriteLine(line);
        if (_links.Count == 0) return TaskDialogResult.Close;

        foreach (var (id, text) in _links)
            Console.WriteLine($"{(int)id + 1}. {text}");
        var answer = Console.ReadLine()?.Trim();
        foreach (var id in _links.Keys)
            if (answer == ((int)id + 1).ToString())
                return TaskDialogResult.CommandLink1 + (int)id;
        return TaskDialogResult.Close;
    }
}
