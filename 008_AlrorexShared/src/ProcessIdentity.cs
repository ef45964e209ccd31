using System.ComponentModel;
using System.Diagnostics;

namespace Alrorex.Shared;

/// <summary>
/// Bir işlemi yalnız <see cref="Process.Id"/> ile değil, başlangıç saatiyle birlikte tanımlar;
/// Windows PID'leri yeniden kullanabilir.
/// </summary>
public sealed record ProcessIdentity(int Pid, DateTime StartTimeUtc)
{
    public static ProcessIdentity Current()
    {
        using var process = Process.GetCurrentProcess();
        // The start time is stored in UTC so that comparisons do not depend on the time zone.
        return new ProcessIdentity(process.Id, process.StartTime.ToUniversalTime());
    }

    /// <summary>
    /// Bu kimlikteki işlem hâlâ çalışıyorsa (PID ve başlangıç saati eşleşiyorsa)
    /// <paramref name="process"/> içinde onu döndürür (çağıran dispose eder).
    /// </summary>
    public bool IsAlive(out Process? process)
    {
        process = null;
        try
        {
            var candidate = Process.GetProcessById(Pid);
            // The 1-second tolerance absorbs rounding in the reported start time. A start 0.4 s
            // away still matches, while a reused PID started later does not.
            if (candidate.HasExited || Math.Abs((candidate.StartTime.ToUniversalTime() - StartTimeUtc).TotalSeconds) > 1)
            {
                candidate.Dispose();
                return false;
            }
            process = candidate;
            return true;
        }
        catch (ArgumentException)
        {
            // Thrown when no process has this PID.
            return false;
        }
        catch (InvalidOperationException)
        {
            // Thrown when the process exits before its details are read.
            return false;
        }
        catch (Win32Exception)
        {
            // Thrown when the start time of a process cannot be read, for example one started by
            // another user.
            return false;
        }
    }

    /// <summary>Bu kimlikteki işlem hâlâ çalışıyorsa onu alt işlemleriyle birlikte zorla sonlandırır.</summary>
    public bool TryKill()
    {
        if (!IsAlive(out var process)) return false;
        using (process)
        {
            try { process!.Kill(entireProcessTree: true); return true; }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException) { return false; }
        }
    }
}
