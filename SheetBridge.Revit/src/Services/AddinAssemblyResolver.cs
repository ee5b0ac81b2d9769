/*
 * Loads add-in dependency DLLs from the folder that holds this assembly when the runtime cannot
 * find them, by hooking both the AppDomain AssemblyResolve event and the default
 * AssemblyLoadContext Resolving event. Register records that folder and attaches both handlers,
 * and Unregister detaches them. Both handlers share the skip list and a per-thread set of names
 * being resolved, so a load that raises a nested request for the same name gets null instead of
 * recursing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace SheetBridge.Revit.Services;

internal static class AddinAssemblyResolver
{
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so repeated Register or Unregister calls attach or
    /// detach the handlers at most once.
    /// </summary>
    private static int _registered;

    /// <summary>
    /// The set uses case-insensitive matching, so "revitapi" is skipped just like "RevitAPI".
    /// </summary>
    private static readonly HashSet<string> HostAssembliesToSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "RevitAPI",
        "RevitAPIUI",
        "RevitAPIFoundation",
        "RevitAPIIFC",
        "RevitAPIMacros",
        "AdWindows",
        "UIFramework",
        "PresentationCore",
        "PresentationFramework",
        "WindowsBase",
    };

    private static string _addinDirectory = string.Empty;
    /// <summary>
    /// Each thread has its own set, created on first use by either handler, so resolves running on
    /// separate threads do not block each other.
    /// </summary>
    [ThreadStatic]
    private static HashSet<string>? _inProgress;

    public static void Register()
    {
        if (Interlocked.Exchange(ref _registered, 1) != 0)
            return;

        var loc = typeof(AddinAssemblyResolver).Assembly.Location;
        // An empty Location, which happens for assemblies loaded without a file, falls back to the
        // application base directory.
        _addinDirectory = string.IsNullOrWhiteSpace(loc)
            ? AppContext.BaseDirectory
            : Path.GetDirectoryName(loc) ?? AppContext.BaseDirectory;

        AppDomain.CurrentDomain.AssemblyResolve += OnAppDomainAssemblyResolve;
        AssemblyLoadContext.Default.Resolving += OnAlcResolving;
    }

    public static void Unregister()
    {
        if (Interlocked.Exchange(ref _registered, 0) == 0)
            return;

        AppDomain.CurrentDomain.AssemblyResolve -= OnAppDomainAssemblyResolve;
        AssemblyLoadContext.Default.Resolving -= OnAlcResolving;
    }

    private static bool ShouldSkip(string simpleName)
    {
        if (string.IsNullOrWhiteSpace(simpleName))
            return true;
        // Satellite assemblies such as "Foo.resources" are left to the runtime's own probing.
        if (simpleName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
            return true;
        return HostAssembliesToSkip.Contains(simpleName);
    }

    private static Assembly? OnAppDomainAssemblyResolve(object? sender, ResolveEventArgs args)
    {
        if (string.IsNullOrWhiteSpace(_addinDirectory) || string.IsNullOrWhiteSpace(args.Name))
            return null;

        string name;
        try
        {
            name = new AssemblyName(args.Name).Name!;
        }
        catch
        {
            return null;
        }

        if (ShouldSkip(name))
            return null;

        _inProgress ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Add returns false when this thread is already resolving the name.
        if (!_inProgress.Add(name))
            return null;

        try
        {
            // Only "<name>.dll" directly in the add-in folder is probed, with no subfolders.
            var path = Path.Combine(_addinDirectory, name + ".dll");
            if (!File.Exists(path))
                return null;

            // Prefer an already-loaded instance only when its path matches (another add-in may expose the same simple name).
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (asm.IsDynamic)
                        continue;
                    var asmName = asm.GetName().Name;
                    if (!string.Equals(asmName, name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A loaded assembly with the same name but from another folder is passed over,
                    // and the add-in copy is loaded from its own path.
                    if (string.Equals(asm.Location, path, StringComparison.OrdinalIgnoreCase))
                        return asm;
                }
                catch
                {
                    // ignore individual assembly probe failures
                }
            }

            return Assembly.LoadFrom(path);
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs on every exit path, so the in-progress mark is always cleared.
            _inProgress!.Remove(name);
        }
    }

    private static Assembly? OnAlcResolving(AssemblyLoadContext alc, AssemblyName assemblyName)
    {
        var name = assemblyName.Name;
        if (string.IsNullOrWhiteSpace(_addinDirectory) || ShouldSkip(name!))
            return null;

        _inProgress ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!_inProgress.Add(name!))
            return null;

        try
        {
            var path = Path.Combine(_addinDirectory, name + ".dll");
            if (!File.Exists(path))
                return null;

            // The assembly is loaded into the context that raised the event.
            return alc.LoadFromAssemblyPath(path);
        }
        catch
        {
            return null;
        }
        finally
        {
            _inProgress!.Remove(name!);
        }
    }
}
