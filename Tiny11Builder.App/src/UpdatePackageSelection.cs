using System.Collections.ObjectModel;

namespace Tiny11Builder.App;

/// <summary>The ordered update packages of the next build, shown by the packages list.</summary>
internal sealed class UpdatePackageSelection
{
    public ObservableCollection<string> Items { get; } = [];

    public string[] Paths => [.. Items];

    public void Add(string path) => Items.Add(path);

    public void Replace(IEnumerable<string> paths)
    {
        Items.Clear();
        foreach (string path in paths) Items.Add(path);
    }

    /// <summary>False when the index names no package.</summary>
    public bool Remove(int index)
    {
        if (index < 0 || index >= Items.Count) return false;
        Items.RemoveAt(index);
        return true;
    }

    /// <summary>False when either the index or its destination lies outside the list.</summary>
    public bool Move(int index, int offset)
    {
        int target = index + offset;
        if (index < 0 || index >= Items.Count || target < 0 || target >= Items.Count) return false;
        Items.Move(index, target);
        return true;
    }
}
