using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace TallaRa.ViewModels.Chat;

/// <summary>
/// Özel konuşma penceresinin listesi. Küçük eklemeler tek tek bildirilir; büyük
/// eklemeler doğrudan iç listeye yazılıp tek bir Reset bildirimiyle duyurulur.
/// </summary>
public sealed class PrivateMessageList : ObservableCollection<PrivateConversationMessage>
{
    /// <summary>Öğeleri sonuna ekleyip kapasiteyi aşan en eskileri başından atar.
    /// Dönüş: kapasite yüzünden atılan ya da hiç eklenmeyen öğe sayısı.</summary>
    internal int Append(IReadOnlyList<PrivateConversationMessage> items, int capacity)
    {
        if (items.Count == 0)
        {
            return 0;
        }

        // This counts items beyond capacity, old or new. Example: capacity 100, Count 90 and 30
        // new items give 20.
        int overflow = Math.Max(0, Count + items.Count - capacity);
        if (items.Count + overflow <= 16)
        {
            // Küçük değişiklikler tek tek bildirilir.
            for (int i = 0; i < overflow && Count > 0; i++)
            {
                RemoveAt(0);
            }

            // If the new items alone exceed capacity, only the newest capacity of them are added.
            for (int i = Math.Max(0, items.Count - capacity); i < items.Count; i++)
            {
                Add(items[i]);
            }

            return overflow;
        }

        // Toplu güncelleme: iç liste doğrudan değiştirilir, ardından tek Reset bildirimi verilir.
        CheckReentrancy();
        // The cast holds because the only constructor, the parameterless one, backs Items with
        // List<T>.
        var state = (List<PrivateConversationMessage>)Items;
        int grown = Math.Min(items.Count, capacity);
        // Example: capacity 100, Count 90 and 30 new items give grown 30, kept 70, removed 20.
        int kept = Math.Max(0, Math.Min(state.Count, capacity - grown));
        int removed = state.Count - kept;

        if (removed > 0)
        {
            state.RemoveRange(0, removed);
        }

        for (int i = items.Count - grown; i < items.Count; i++)
        {
            state.Add(items[i]);
        }

        // Count and Item[] are raised as ObservableCollection raises them itself, so bindings
        // refresh.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        return removed + (items.Count - grown);
    }
}
