using Alrorex.Shared.Game;

namespace TallaRa.ViewModels.Chat;

/// <summary>
/// Chat listesinin art arda okunan anlık görüntülerinden birinin sonucu. Yeni kayıtlar,
/// bellekteki çapanın soneki ile okunan listenin öneki arasındaki örtüşmeden bulunur.
/// </summary>
/// <param name="Step">Okumanın durumu.</param>
/// <param name="Fresh">Step Initial/Continued/Unrelated iken yeni gözlenen kayıtlar.</param>
internal sealed record ChatStreamResult(
    ChatStreamStep Step,
    IReadOnlyList<ChatView> Fresh);

/// <summary>
/// Example: anchor [A,B,C] and list [B,C,D] overlap by 2, so the fresh entries are [D].
/// </summary>
internal sealed class ChatStream
{
    private IReadOnlyList<ChatView> _anchor = [];

    /// <summary>Bellekteki çapa; <see cref="Reset"/> ile temizlenir.</summary>
    public IReadOnlyList<ChatView> Anchor => _anchor;

    public void Reset() => _anchor = [];

    public ChatStreamResult Next(IReadOnlyList<ChatView>? list)
    {
        // An empty read leaves the anchor unchanged.
        if (list is null || list.Count == 0)
        {
            return new ChatStreamResult(ChatStreamStep.Empty, []);
        }

        if (_anchor.Count == 0)
        {
            _anchor = list.ToArray();
            return new ChatStreamResult(ChatStreamStep.Initial, _anchor);
        }

        int forward = Overlap(_anchor, list);
        if (forward > 0)
        {
            // The whole list already sits at the anchor's end. The anchor is kept, so its longer
            // history stays.
            if (forward == list.Count)
            {
                return new ChatStreamResult(ChatStreamStep.Continued, []);
            }

            _anchor = list.ToArray();
            return new ChatStreamResult(ChatStreamStep.Continued, Slice(_anchor, forward));
        }

        // The list's end matches the anchor's start, so this is an older snapshot. Example: anchor
        // [B,C,D] and list [A,B]. The anchor is kept.
        if (Overlap(list, _anchor) > 0)
        {
            return new ChatStreamResult(ChatStreamStep.Stale, []);
        }

        // With no overlap either way, every entry counts as new.
        _anchor = list.ToArray();
        return new ChatStreamResult(ChatStreamStep.Unrelated, _anchor);
    }

    /// <summary>a'nın soneki ile b'nin önekinin örtüştüğü en büyük uzunluk (KMP).</summary>
    internal static int Overlap(IReadOnlyList<ChatView> a, IReadOnlyList<ChatView> b)
    {
        int limit = Math.Min(a.Count, b.Count);
        if (limit == 0)
        {
            return 0;
        }

        EqualityComparer<ChatView> equality = EqualityComparer<ChatView>.Default;
        // failure[k] is the length of the longest proper prefix of b[0..k] that is also its
        // suffix.
        int[] failure = new int[limit];
        for (int k = 1, m = 0; k < limit; k++)
        {
            while (m > 0 && !equality.Equals(b[k], b[m]))
            {
                m = failure[m - 1];
            }

            if (equality.Equals(b[k], b[m]))
            {
                m++;
            }

            failure[k] = m;
        }

        int run = 0;
        // Only the last limit items of a can matter. Example: with 10 items in a and 3 in b, this
        // scans a[7..9].
        for (int i = a.Count - limit; i < a.Count; i++)
        {
            // When run equals limit, it must fall back before b[run] is read, since that index can
            // lie past b's end.
            while (run > 0 && (run == limit || !equality.Equals(a[i], b[run])))
            {
                run = failure[run - 1];
            }

            if (equality.Equals(a[i], b[run]))
            {
                run++;
            }
        }

        return run;
    }

    private static List<ChatView> Slice(IReadOnlyList<ChatView> list, int start)
    {
        var result = new List<ChatView>(list.Count - start);
        for (int i = start; i < list.Count; i++)
        {
            result.Add(list[i]);
        }

        return result;
    }
}
