/*
 * Loads stored learned durability values by key and saves them one per call.
 */
namespace Alrorex.GameData;

public interface IDurabilityMemory
{
    IReadOnlyDictionary<string, LearnedDurability> Load();

    void Save(string key, LearnedDurability value);
}
