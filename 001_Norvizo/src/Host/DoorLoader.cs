using System.Reflection;
using System.Runtime.Loader;
using Norvizo.Sdk;

namespace Norvizo.Host;

/// <summary>
/// Loads every door assembly in the doors folder and creates each IDoorModule in it. Norvizo.Sdk
/// always comes from the board, so the doors' types match; a door's own dependencies load from the
/// doors folder.
/// </summary>
public static class DoorLoader
{
    public static List<IDoorModule> Load(string folder, Action<string> log)
    {
        var doors = new List<IDoorModule>();
        var dir = Path.GetFullPath(folder);
        if (!Directory.Exists(dir))
        {
            return doors;
        }

        // One context serves every door file, so a dependency shipped in the folder loads once and
        // is shared.
        var context = new DoorLoadContext(dir);
        // Sorted by name so doors load in the same order on every start.
        foreach (var file in Directory.EnumerateFiles(dir, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var asm = context.LoadFromAssemblyPath(file);
                Type?[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // Keep the types that did load. Failed ones are null, and the pattern below
                    // skips them.
                    types = ex.Types;
                }

                foreach (var t in types)
                {
                    // Only concrete types with a public parameterless constructor can be created.
                    if (t is { IsAbstract: false, IsInterface: false } && typeof(IDoorModule).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) is not null)
                    {
                        doors.Add((IDoorModule)Activator.CreateInstance(t)!);
                    }
                }
            }
            catch (Exception ex)
            {
                // A bad file is logged and skipped, and the other doors still load.
                log($"Door load {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        return doors.OrderBy(d => d.Manifest.MenuKey).ToList();
    }

    private sealed class DoorLoadContext(string dir) : AssemblyLoadContext("doors")
    {
        protected override Assembly? Load(AssemblyName name)
        {
            if (name.Name == typeof(IDoorModule).Assembly.GetName().Name)
            {
                // Null defers to the default context, so doors get the board's own Sdk types and
                // the cast to IDoorModule holds.
                return null;
            }

            var path = Path.Combine(dir, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
