using System.Runtime.CompilerServices;

namespace Alrorex.Tests.Worker;

/// <summary>
/// Test sürecinin veri kökü (ALROREX_DATA_DIR) kendi geçici klasörüdür: WorkerGameHost'un referans önbelleği,
/// istatistikleri ve oyun kayıtları ile testlerin başlattığı worker'ların verisi kullanıcının klasörüne yazılmaz.
/// </summary>
internal static class TestDataRoot
{
    [ModuleInitializer]
    internal static void Use()
    {
        var root = Directory.CreateTempSubdirectory("alrorex-data-").FullName;
        Environment.SetEnvironmentVariable("ALROREX_DATA_DIR", root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
    }
}
