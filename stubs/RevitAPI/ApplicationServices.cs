// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model so the add-in builds and runs without Revit.
namespace Autodesk.Revit.ApplicationServices;

/// <summary>The host application as the add-in sees it: only its version number.</summary>
public class Application
{
    public string VersionNumber { get; set; } = string.Empty;
}
