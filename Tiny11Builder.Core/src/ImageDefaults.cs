/*
 * Picks which edition to preselect and returns its position in the list, not its image index. The
 * order is: a restored index if still present, then the first Professional edition or one named
 * "Windows 11 Pro", then image index 1. If none of these exist, or the list is empty, it throws.
 */
namespace Tiny11Builder.Core;

public static class ImageDefaults
{
    public static int SelectPosition(IReadOnlyList<WindowsImage> images, int? restoredIndex = null)
    {
        if (images.Count == 0)
            throw new InvalidDataException("The source contains no Windows editions.");
        // A restored index that no longer exists falls through. For example, with indices 1, 2 and
        // 6 where 6 is Professional, a restored index of 9 returns position 2.
        if (restoredIndex is { } index)
            for (var position = 0; position < images.Count; position++)
                if (images[position].Index == index)
                    return position;
        for (var position = 0; position < images.Count; position++)
            if (images[position].Edition.Equals("Professional", StringComparison.OrdinalIgnoreCase)
                || images[position].Name.Equals("Windows 11 Pro", StringComparison.OrdinalIgnoreCase))
                return position;
        for (var position = 0; position < images.Count; position++)
            if (images[position].Index == 1)
                return position;
        throw new InvalidDataException("Neither Windows 11 Pro nor image index 1 exists in this source.");
    }
}
