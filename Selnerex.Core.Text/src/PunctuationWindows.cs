/*
 * Splits a run of words into equal-size overlapping windows spread evenly from the start to the
 * end. The Keep ranges tile 0..wordCount with no gaps, and each cut falls midway through the
 * overlap of two neighbouring windows.
 */
namespace Selnerex.Core.Text;

public static class PunctuationWindows
{
    public readonly record struct Window((int Start, int End) Range, (int Start, int End) Keep);

    public static List<Window> Windows(int wordCount, int size = 56, int overlap = 8)
    {
        if (wordCount <= 0) return [];
        size = Math.Max(1, size);
        overlap = Math.Min(Math.Max(0, overlap), size - 1);
        if (wordCount <= size) return [new((0, wordCount), (0, wordCount))];
        var step = size - overlap;
        // For 100 words with size 56 and overlap 8, step is 48 and count is 2, so the starts are 0
        // and 44 and the cut is (44 + 0 + 56) / 2 = 50.
        var count = (wordCount - overlap + step - 1) / step;
        var starts = Enumerable.Range(0, count).Select(k => k * (wordCount - size) / (count - 1)).ToArray();
        var cuts = new List<int> { 0 };
        for (var k = 1; k < count; k++) cuts.Add((starts[k] + starts[k - 1] + size) / 2);
        cuts.Add(wordCount);
        return Enumerable.Range(0, count).Select(k => new Window((starts[k], starts[k] + size), (cuts[k], cuts[k + 1]))).ToList();
    }
}
